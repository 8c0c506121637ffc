/*
 * Decides whether an object is skipped during compare by matching its display name against glob
 * patterns parsed from a comma- or semicolon-separated list.
 */
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public static class ObjectIgnoreMatcher
{
    public static IReadOnlyList<string> ParsePatterns(string csv)
    {
        // Duplicates are dropped case-insensitively and the first spelling is kept, so
        // "dbo.*;DBO.*" yields one pattern.
        return (csv ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsIgnored(string displayName, IReadOnlyList<string> patterns)
    {
        // No patterns, or a blank name, means nothing is ignored.
        if (patterns == null || patterns.Count == 0 || string.IsNullOrWhiteSpace(displayName))
            return false;

        var key = NamedObjectModel.GetObjectKey("", displayName);
        var unbracketed = NamedObjectModel.UnquoteIdent(displayName);
        // Each pattern is tried against three forms of the name: the object key, the UnquoteIdent
        // result and the trimmed display name; any single match ignores the object.
        foreach (var pattern in patterns)
        {
            if (GlobMatch(key, pattern)
                || GlobMatch(unbracketed, pattern)
                || GlobMatch(displayName.Trim(), pattern))
                return true;
        }
        return false;
    }

    private static bool GlobMatch(string value, string pattern)
    {
        // Escaping first makes dots and brackets literal, then the escaped * and ? become .* and
        // .; the anchors require a whole-name match, so dbo.tmp_* matches dbo.tmp_orders, in any
        // case, but not xdbo.tmp_orders.
        var regex = "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*", StringComparison.Ordinal)
            .Replace("\\?", ".", StringComparison.Ordinal) + "$";
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
