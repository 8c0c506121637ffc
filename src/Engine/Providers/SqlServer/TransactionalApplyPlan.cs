/*
 * Scans the SQL batches planned for an apply and reports whether they can all run inside one user
 * transaction. Evaluate runs each non-blank batch against three regular expressions: ONLINE index
 * builds, database-level ALTER/CREATE/DROP, and BACKUP/RESTORE. Each match adds a fixed message to
 * a blocker list. CanWrap is true exactly when no batch matched, and the returned blocker messages
 * are deduplicated.
 */
namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

using System.Text.RegularExpressions;

/// <summary>
/// Outcome of checking whether a planned SQL Server apply can run as one user transaction.
/// </summary>
public sealed class TransactionalApplyPlan
{
    public bool CanWrap { get; init; }

    public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Decides whether a planned SQL Server apply can run as one user transaction safely.
/// </summary>
public static class TransactionalApplyPlanner
{
    public static TransactionalApplyPlan Evaluate(IEnumerable<string> batches)
    {
        var blockers = new List<string>();
        // A null sequence is treated as empty, and null or whitespace batches are skipped, so no
        // batches gives CanWrap true.
        foreach (var raw in batches ?? Array.Empty<string>())
        {
            var batch = raw?.Trim() ?? "";
            if (batch.Length == 0)
            {
                continue;
            }

            // The checks run in this order and each batch records at most one blocker. A batch
            // with both ONLINE = ON and ALTER DATABASE reports only the ONLINE message.
            if (OnlineRebuild.IsMatch(batch))
            {
                blockers.Add("ONLINE index create/rebuild cannot run in a user transaction.");
                continue;
            }

            if (AlterOrCreateDatabase.IsMatch(batch))
            {
                blockers.Add("ALTER/CREATE/DROP DATABASE cannot run in a user transaction.");
                continue;
            }

            if (BackupRestore.IsMatch(batch))
            {
                blockers.Add("BACKUP/RESTORE cannot run in a user transaction.");
            }
        }

        return new TransactionalApplyPlan
        {
            CanWrap = blockers.Count == 0,
            Blockers = blockers.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    /// <summary>
    /// ONLINE = ON must appear within 400 characters after REBUILD or CREATE INDEX. The word
    /// boundaries stop matches inside longer identifiers.
    /// </summary>
    private static readonly Regex OnlineRebuild = new(@"\b(REBUILD|CREATE\s+INDEX)\b[\s\S]{0,400}\bONLINE\s*=\s*ON\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AlterOrCreateDatabase = new(@"\b(ALTER|CREATE|DROP)\s+DATABASE\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only BACKUP or RESTORE followed by DATABASE or LOG counts, ignoring case and with any
    /// whitespace between the words.
    /// </summary>
    private static readonly Regex BackupRestore = new(@"\b(BACKUP|RESTORE)\s+(DATABASE|LOG)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
