/*
 * Splits T-SQL into comment, string, keyword and plain-text tokens for coloring in reports. ToHtml
 * wraps the encoded tokens in spans, while KeywordColorHex maps the same token kinds to colors for
 * output that needs them.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Engine.Reporting;

internal readonly record struct SqlToken(string Text, SqlTokenKind Kind);

/// <summary>
/// Report-only T-SQL tokenizer for custom HTML / PDF
/// (blue keywords, maroon strings, green comments).
/// Does not change diff or deploy SQL.
/// </summary>
internal static class ComparisonReportSqlHighlight
{
    /// <summary>
    /// Matching ignores case, so "select" and "SELECT" both color as keywords.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADD", "ALTER", "AND", "AS", "ASC", "BEGIN", "BIGINT", "BIT", "BY",
        "CASCADE", "CHAR", "CHECK", "CLUSTERED", "CONSTRAINT", "CREATE", "DATETIME", "DATETIME2",
        "DECIMAL", "DEFAULT", "DELETE", "DESC", "DROP", "ELSE", "END", "EXEC", "EXECUTE", "EXISTS",
        "FOREIGN", "FROM", "FUNCTION", "GO", "GRANT", "GROUP", "HAVING", "IDENTITY", "IF", "INCLUDE",
        "INDEX", "INNER", "INSERT", "INT", "INTO", "IS", "JOIN", "KEY", "LEFT", "LIKE", "MAX",
        "NONCLUSTERED", "NOT", "NULL", "NVARCHAR", "ON", "OR", "ORDER", "OUTER", "PRIMARY",
        "PROC", "PROCEDURE", "REFERENCES", "RETURN", "RETURNS", "RIGHT", "SCHEMA", "SELECT", "SET",
        "TABLE", "THEN", "TRIGGER", "UNIQUE", "UPDATE", "VALUES", "VARCHAR", "VIEW", "WHEN", "WHERE", "WITH",
    };

    private static readonly Regex Lexer = new(
        @"('([^']|'')*')|(--[^\n]*)|(/\*[\s\S]*?\*/)|(\[([^\]]|\]\])*\])|([A-Za-z_][\w]*)|(\s+)|.",
        RegexOptions.Compiled);

    public static IReadOnlyList<SqlToken> Tokenize(string sql)
    {
        var source = sql ?? "";
        var tokens = new List<SqlToken>();

        foreach (Match match in Lexer.Matches(source))
        {
            var value = match.Value;
            // A token starting with "--" can only come from the line-comment alternative, because
            // that alternative is tried before the single-character one.
            if (value.StartsWith("--", StringComparison.Ordinal) ||
                value.StartsWith("/*", StringComparison.Ordinal))
            {
                tokens.Add(new SqlToken(value, SqlTokenKind.Comment));
            }
            else if (value.StartsWith('\''))
            {
                tokens.Add(new SqlToken(value, SqlTokenKind.String));
            }
            else if (Keywords.Contains(value))
            {
                tokens.Add(new SqlToken(value, SqlTokenKind.Keyword));
            }
            else
            {
                // Bracketed identifiers such as [SELECT] land here because the brackets keep them
                // out of the keyword set.
                tokens.Add(new SqlToken(value, SqlTokenKind.Text));
            }
        }

        return tokens;
    }

    public static string ToHtml(string sql, string extraClass)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<pre class=\"sql ").Append(extraClass).Append("\">");
        foreach (var token in Tokenize(sql))
        {
            // Token text is HTML-encoded before any span markup is added around it.
            var escaped = WebUtility.HtmlEncode(token.Text);
            sb.Append(token.Kind switch
            {
                SqlTokenKind.Keyword => "<span class=\"kw\">" + escaped + "</span>",
                SqlTokenKind.String => "<span class=\"str\">" + escaped + "</span>",
                SqlTokenKind.Comment => "<span class=\"com\">" + escaped + "</span>",
                _ => escaped,
            });
        }

        sb.Append("</pre>");
        return sb.ToString();
    }

    /// <summary>Hex color without # for a token kind.</summary>
    public static string KeywordColorHex(SqlTokenKind kind, bool source) =>
        kind switch
        {
            SqlTokenKind.Keyword => "0033CC",
            SqlTokenKind.String => "A31515",
            SqlTokenKind.Comment => "008000",
            _ => source ? "9A3412" : "1E3A8A",
        };
}
