/*
 * Turns a deploy history record into an ordered list of schema-only rollback statements. Applied
 * actions go in deploy order to RollbackScriptBuilder, and each script it can auto-apply is
 * checked by GuardSchemaOnly and kept. The kept list is then reversed so the last deployed object
 * is undone first. Actions the builder marks manual, and actions that were never applied, are only
 * counted. GuardSchemaOnly splits SQL into GO-separated batches and checks the first meaningful
 * keyword of each against a forbidden list and an allowed list.
 */
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Services;

public sealed class RollbackPlan
{
    public IReadOnlyList<RollbackStatement> Statements { get; init; } = Array.Empty<RollbackStatement>();
    public int ManualCount { get; init; }
    public int SkippedFailedCount { get; init; }

    /// <summary>
    /// Builds rollback DDL in reverse <see cref="DeployHistoryAction.Order"/> for actions that were applied.
    /// Failed actions are skipped. Never generates table data operations.
    /// </summary>
    public static RollbackPlan Build(DeployHistoryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        int manual = 0, skipped = 0;
        var forward = new List<(DeployHistoryAction action, string sql, RollbackKind kind)>();
        foreach (DeployHistoryAction a in record.Actions.OrderBy(x => x.Order))
        {
            // Unapplied actions add to SkippedFailedCount and yield no statement.
            if (!a.Applied) { skipped++; continue; }
            // Prior DDL is passed only for objects that existed before deploy; for new objects the
            // builder gets null and falls through to its guarded DROP mapping.
            string? createDdl = a.ExistedOnTarget ? a.PriorCreateDdl : null;
            var script = RollbackScriptBuilder.Build(a.Purpose, a.Object, createDdl);
            if (!script.CanAutoRollback || string.IsNullOrWhiteSpace(script.Sql))
            {
                manual++;
                continue;
            }
            // A rejected script throws here, so Build returns no plan at all rather than a partial
            // one.
            GuardSchemaOnly(script.Sql);
            forward.Add((a, script.Sql, script.Kind));
        }
        // Actions with Order 1, 2, 3 produce statements for 3, 2, 1.
        forward.Reverse(); // undo in reverse deploy order
        var statements = forward.Select(f => new RollbackStatement
        {
            Object = f.action.Object,
            Sql = f.sql,
            Kind = f.kind,
        }).ToList();
        return new RollbackPlan { Statements = statements, ManualCount = manual, SkippedFailedCount = skipped };
    }

    /// <summary>
    /// Throws if generated SQL looks like table-data DML. Leading <c>INSERT</c>/<c>UPDATE</c>/<c>DELETE</c>/<c>MERGE</c>/<c>TRUNCATE</c>/<c>BULK</c>
    /// (after comment stripping) is rejected; other recognized leading keywords must be schema DDL verbs.
    /// </summary>
    public static void GuardSchemaOnly(string sql)
    {
        foreach (string batch in SplitBatches(sql))
        {
            string? lead = LeadingKeyword(batch);
            // An empty lead means the batch has no line that is neither a comment nor SET, or its
            // first such line starts with an unrecognized word; either way the batch is not
            // checked further.
            if (string.IsNullOrEmpty(lead)) continue;
            if (IsForbiddenLead(lead))
                throw new InvalidOperationException("Rollback SQL contains user-table DML or a disallowed leading statement. Refusing to apply.");
            // SELECT, EXEC and EXECUTE are recognized but in neither list, so they throw here.
            if (!IsAllowedLead(lead))
                throw new InvalidOperationException($"Rollback SQL leading keyword '{lead}' is not an allowed schema DDL verb.");
        }
    }

    private static IEnumerable<string> SplitBatches(string sql)
    {
        var lines = System.Text.RegularExpressions.Regex.Split(sql ?? "", @"\r?\n");
        System.Text.StringBuilder sb = new();
        foreach (string line in lines)
        {
            // Only a line holding GO alone ends a batch, and the GO line itself is dropped.
            if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\s*GO\s*$", RegexOptions.IgnoreCase))
            {
                yield return sb.ToString();
                sb.Clear();
            }
            else
            {
                // A newline is added only after existing text, so leading blank lines vanish and
                // empty input yields no batch.
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(line);
            }
        }

        if (sb.Length > 0) yield return sb.ToString();
    }

    private static string? LeadingKeyword(string batch)
    {
        string cleaned = System.Text.RegularExpressions.Regex.Replace(batch, @"/\*.*?\*/", " ", RegexOptions.Singleline);
        foreach (string raw in System.Text.RegularExpressions.Regex.Split(cleaned, @"\r?\n"))
        {
            string trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("--", StringComparison.Ordinal)) continue;
            // SET lines are skipped, so the header batch from RollbackScriptBuilder.Wrap has an
            // empty lead.
            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^SET\s+", RegexOptions.IgnoreCase)) continue;
            var match = System.Text.RegularExpressions.Regex.Match(
                trimmed,
                @"^(CREATE|ALTER|DROP|IF|BEGIN|END|EXEC|EXECUTE|INSERT|UPDATE|DELETE|MERGE|TRUNCATE|SELECT|BULK|OPENROWSET|OPENDATASOURCE)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) return "";
            return match.Groups[1].Value.ToUpperInvariant();
        }

        return "";
    }

    private static bool IsForbiddenLead(string lead) => lead is "INSERT" or "UPDATE" or "DELETE" or "MERGE"
        or "TRUNCATE" or "BULK" or "OPENROWSET" or "OPENDATASOURCE";

    private static bool IsAllowedLead(string lead) => lead is "CREATE" or "ALTER" or "DROP" or "IF" or "BEGIN" or "END";
}
