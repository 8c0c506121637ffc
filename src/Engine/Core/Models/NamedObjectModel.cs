/*
 * Shared base for named schema objects, turning schema and name pairs into a bracket-free
 * comparison key and a bracket-quoted display name. Both GetObjectKey and GetDisplayName first
 * check whether the name is already qualified, as in "[dbo].[Orders]" or "dbo.Orders". If it is,
 * they split it and ignore the schema argument; otherwise they combine schema and name.
 * UnquoteIdent and QuoteIdent are inverses for single identifiers, and TrySplitQualified relies on
 * IndexOfUnescapedCloser to step over escaped "]]".
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

public abstract class NamedObjectModel
{
    public string Name { get; set; } = "";
    public string Schema { get; set; } = "";
    public string CanonicalDefinition { get; set; } = "";
    public string CreateDdl { get; set; } = "";
    public Dictionary<string, string> DialectExtras { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Diff/index key: schema.unquoted_name.</summary>
    public string Key => GetObjectKey(Schema, Name);

    /// <summary>Human display: [schema].[name] with bracket escaping.</summary>
    public string DisplayName => GetDisplayName(Schema, Name);

    /// <summary>
    /// Canonical diff key. Handles pre-qualified <paramref name="name"/> with empty <paramref name="schema"/>.
    /// </summary>
    public static string GetObjectKey(string schema, string name)
    {
        var n = (name ?? "").Trim();
        // For example, ("", "[dbo].[Orders]") splits into dbo and Orders and gives "dbo.Orders",
        // while ("dbo", "Orders") is not qualified and goes to the lines below.
        if (LooksQualified(n) && TrySplitQualified(n, out var s, out var local))
        {
            return $"{UnquoteIdent(s)}.{UnquoteIdent(local)}";
        }

        var nm = UnquoteIdent(name);
        var sch = UnquoteIdent(schema);
        // An empty schema yields the bare name, e.g. ("", "Orders") gives "Orders".
        return string.IsNullOrEmpty(sch) ? nm : $"{sch}.{nm}";
    }

    /// <summary>SQL Server display name without double-wrapping already-qualified inputs.</summary>
    public static string GetDisplayName(string schema, string name)
    {
        var n = (name ?? "").Trim();
        if (LooksQualified(n))
        {
            if (TrySplitQualified(n, out var s, out var local))
            {
                return $"{QuoteIdent(s)}.{QuoteIdent(local)}";
            }

            // A name that looks qualified but cannot be split is returned unchanged, e.g. "dbo."
            // passes LooksQualified but TrySplitQualified rejects it because the dot is the last
            // character.
            return n;
        }

        var nm = UnquoteIdent(name);
        var sch = UnquoteIdent(schema);
        return string.IsNullOrEmpty(sch) ? QuoteIdent(nm) : $"{QuoteIdent(sch)}.{QuoteIdent(nm)}";
    }

    public static string UnquoteIdent(string? ident)
    {
        if (string.IsNullOrEmpty(ident))
        {
            return "";
        }

        var s = ident.Trim();
        // Only a fully bracketed identifier is unwrapped, turning "[a]]b]" into "a]b". Input
        // without brackets only has its whitespace trimmed.
        if (s.Length >= 2 && s[0] == '[' && s[^1] == ']')
        {
            return s[1..^1].Replace("]]", "]", StringComparison.Ordinal);
        }

        return s;
    }

    public static string QuoteIdent(string? ident)
    {
        // Unquoting first makes this idempotent: "a]b" and "[a]]b]" both become "[a]]b]".
        var u = UnquoteIdent(ident);
        return "[" + u.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>
    /// A name that starts with '[' and has no "].[" counts as a single identifier, so "[a.b]" is
    /// never split on its inner dot.
    /// </summary>
    private static bool LooksQualified(string s) =>
        s.Contains("].[", StringComparison.Ordinal) || (s.Contains('.', StringComparison.Ordinal) && !s.StartsWith('[') && s.IndexOf('.') > 0);

    private static bool TrySplitQualified(string display, out string schema, out string name)
    {
        schema = "";
        name = "";
        var s = display.Trim();
        if (s.StartsWith('[') && s.Contains("].[", StringComparison.Ordinal))
        {
            // For "[a]]b].[c]" the scan skips the escaped pair and stops at index 5, giving schema
            // "a]b" and name "c".
            var j = IndexOfUnescapedCloser(s, 1);
            if (j > 1 && j + 2 < s.Length && s[j + 1] == '.' && s[j + 2] == '[')
            {
                schema = s[1..j].Replace("]]", "]", StringComparison.Ordinal);
                var rest = s[(j + 3)..];
                if (rest.EndsWith(']') && rest.Length >= 1)
                {
                    name = rest[..^1].Replace("]]", "]", StringComparison.Ordinal);
                    return !string.IsNullOrWhiteSpace(schema) && !string.IsNullOrWhiteSpace(name);
                }
            }
        }

        var dot = s.IndexOf('.');
        // The unbracketed form splits at the first dot only, so "a.b.c" gives schema "a" and name
        // "b.c". Any '[' disables this path.
        if (dot > 0 && dot < s.Length - 1 && !s.Contains('[', StringComparison.Ordinal))
        {
            schema = s[..dot].Trim();
            name = s[(dot + 1)..].Trim();
            return !string.IsNullOrWhiteSpace(schema) && !string.IsNullOrWhiteSpace(name);
        }

        return false;
    }

    private static int IndexOfUnescapedCloser(string s, int start)
    {
        for (var i = start; i < s.Length; i++)
        {
            if (s[i] != ']')
            {
                continue;
            }

            // A doubled "]]" is an escaped bracket inside the name, so both characters are
            // skipped. -1 means no closing bracket was found.
            if (i + 1 < s.Length && s[i + 1] == ']')
            {
                i++;
                continue;
            }

            return i;
        }

        return -1;
    }
}
