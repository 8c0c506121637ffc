/*
 * Checks a script before it runs: each GO-separated batch has its comments removed and is searched
 * for data-changing or bulk/external-read keywords, and the first match throws
 * InvalidOperationException. Batches that create or alter a procedure, view, function or trigger
 * are exempt. Foreign-key ON DELETE/ON UPDATE actions are blanked out first, so they don't count.
 */
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// Runtime guard for auto/ scripts: medium/low auto-run files must be DDL for one object, never user-table DML.
/// </summary>
public static class AutoScriptSafety
{
    /// <summary>
    /// Word boundaries keep names like LAST_UPDATE or UPDATED_AT from matching, since underscores
    /// and letters are word characters.
    /// </summary>
    private static readonly Regex Forbidden = new(
        @"\b(INSERT|UPDATE|DELETE|MERGE|TRUNCATE|BULK|OPENROWSET|OPENDATASOURCE)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // An ON DELETE / ON UPDATE referential action of a foreign key is DDL, not DML.
    private static readonly Regex ReferentialAction = new(
        @"\bON\s+(DELETE|UPDATE)\s+(CASCADE|NO\s+ACTION|SET\s+NULL|SET\s+DEFAULT)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex ModuleHead = new(
        @"^\s*(CREATE|ALTER)\s+(OR\s+ALTER\s+)?(PROC|PROCEDURE|VIEW|FUNCTION|TRIGGER)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static void GuardExecutable(string sql)
    {
        var batches = SqlServerDeployService.SplitGoBatches(sql ?? "");
        foreach (var batch in batches)
        {
            var t = StripComments(batch).Trim();
            if (t.Length == 0)
                continue;
            // The module body is not scanned at all. Comments are stripped first so that this
            // start-anchored pattern still matches when the batch opens with a comment.
            if (ModuleHead.IsMatch(t))
                continue;
            if (Forbidden.IsMatch(ReferentialAction.Replace(t, " ")))
                throw new InvalidOperationException(
                    "Auto script contains user-table DML or a disallowed data statement. Refusing to apply.");
        }
    }

    private static string StripComments(string sql)
    {
        // Block comments go first (shortest match, across lines), then each line is cut at its
        // first double dash, so keywords inside comments never trigger the guard.
        var noBlock = Regex.Replace(sql, @"/\*.*?\*/", " ", RegexOptions.Singleline);
        var lines = Regex.Split(noBlock, "\\r?\\n");
        return string.Join(Environment.NewLine, lines.Select(l =>
        {
            var i = l.IndexOf("--", StringComparison.Ordinal);
            return i < 0 ? l : l[..i];
        }));
    }
}
