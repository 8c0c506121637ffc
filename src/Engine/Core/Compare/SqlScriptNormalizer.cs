/*
 * Normalizes SQL text so that two definitions differing only in comments, blank lines, spacing, GO
 * separators, some SET lines or storage placement clauses compare equal. RemoveSqlComments is the
 * base pass. NormalizeSqlScriptText runs it, then drops GO and SET lines and collapses spaces.
 * NormalizeSchemaDefinition and StripFilegroupClauses are separate helpers for schema and table
 * text.
 */
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

/// <summary>Whitespace/comment pre-pass used for compare-time normalization of SQL text.</summary>
public static class SqlScriptNormalizer
{
    /// <summary>
    /// Singleline lets a block comment span lines, and the lazy match ends at the first closing
    /// marker.
    /// </summary>
    private static readonly Regex BlockCommentRegex = new(@"/\*.*?\*/", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex WholeLineCommentRegex = new(@"^\s*--", RegexOptions.Compiled);
    private static readonly Regex BlankLineRegex = new(@"^\s*$", RegexOptions.Compiled);
    private static readonly Regex GoBatchRegex = new(@"^\s*GO\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Only bracketed targets such as ON [PRIMARY] match; an unbracketed name after ON is left in
    /// place.
    /// </summary>
    private static readonly Regex FilegroupOnClauseRegex = new(@"\s+ON\s+\[[^\]]+\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex TextImageOnClauseRegex = new(@"\s+TEXTIMAGE_ON\s+\[[^\]]+\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex FileStreamOnClauseRegex = new(@"\s+FILESTREAM_ON\s+\[[^\]]+\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Only these three SET options are dropped; other SET lines survive normalization.
    /// </summary>
    private static readonly Regex SetOptionRegex = new(@"^\s*SET\s+(ANSI_NULLS|QUOTED_IDENTIFIER|ANSI_PADDING)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex WhitespaceCollapseRegex = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Strips block comments, whole-line comments, trailing line comments, blank lines and
    /// trailing whitespace. <c>--</c> inside single-quoted strings is kept.
    /// </summary>
    public static string RemoveSqlComments(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var stripped = BlockCommentRegex.Replace(text, "");
        var sb = new List<string>();
        foreach (var line in Regex.Split(stripped, "\\r?\\n"))
        {
            var cleanLine = line.TrimEnd();
            if (WholeLineCommentRegex.IsMatch(cleanLine))
                continue;
            var output = new System.Text.StringBuilder();
            var inString = false;
            // A character scan tracks single-quoted strings so that "--" inside a literal is not
            // treated as a comment.
            for (var i = 0; i < cleanLine.Length; i++)
            {
                var current = cleanLine[i];
                if (current == '\'' && !inString)
                {
                    inString = true;
                    output.Append(current);
                    continue;
                }
                if (current == '\'' && inString)
                {
                    // A doubled quote inside a string is an escaped quote, so the string stays
                    // open. Example: 'it''s -- x' is kept whole.
                    if (i + 1 < cleanLine.Length && cleanLine[i + 1] == '\'')
                    {
                        output.Append("''");
                        i++;
                        continue;
                    }
                    inString = false;
                    output.Append(current);
                    continue;
                }
                // A "--" outside a string cuts off the rest of the line.
                if (!inString && current == '-' && i + 1 < cleanLine.Length && cleanLine[i + 1] == '-')
                    break;
                output.Append(current);
            }
            var normalized = output.ToString().TrimEnd();
            // Lines that end up empty after stripping are dropped entirely.
            if (!BlankLineRegex.IsMatch(normalized))
                sb.Add(normalized);
        }
        // Output always uses "\n" line breaks, whatever the input used.
        return string.Join("\n", sb);
    }

    /// <summary>
    /// Strips comments, drops GO batch separators and SET option lines, and collapses whitespace
    /// runs within each line to a single space.
    /// </summary>
    public static string NormalizeSqlScriptText(string? text)
    {
        var sanitized = RemoveSqlComments(text);
        var normalized = Regex.Split(sanitized, "\\r?\\n")
            .Select(line => line.TrimEnd())
            .Where(line => !BlankLineRegex.IsMatch(line) && !GoBatchRegex.IsMatch(line) && !SetOptionRegex.IsMatch(line))
            .Select(line => WhitespaceCollapseRegex.Replace(line, " ").Trim())
            .ToList();
        // The final Trim means leading or trailing blank content never affects the comparison.
        return string.Join("\n", normalized).Trim();
    }

    public static string NormalizeSchemaDefinition(string? schemaName)
    {
        var normalized = (schemaName ?? "").Trim();
        // A bracketed name is unwrapped and its "]]" escapes are undone, then the name is
        // requoted. Example: "[a]]b]" becomes "a]b", which gives "CREATE SCHEMA [a]]b]"; "sales"
        // gives "CREATE SCHEMA [sales]".
        if (normalized.Length >= 2 && normalized.StartsWith("[", StringComparison.Ordinal) && normalized.EndsWith("]", StringComparison.Ordinal))
            normalized = normalized[1..^1].Replace("]]", "]", StringComparison.Ordinal);
        if (string.IsNullOrEmpty(normalized))
            return "";
        return "CREATE SCHEMA [" + normalized.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    public static string StripFilegroupClauses(string? sql)
    {
        if (string.IsNullOrEmpty(sql))
            return "";
        var sanitized = FileStreamOnClauseRegex.Replace(sql, "");
        sanitized = TextImageOnClauseRegex.Replace(sanitized, "");
        sanitized = FilegroupOnClauseRegex.Replace(sanitized, "");
        // The whitespace collapse also turns multi-line SQL into a single line.
        return WhitespaceCollapseRegex.Replace(sanitized, " ").Trim();
    }
}
