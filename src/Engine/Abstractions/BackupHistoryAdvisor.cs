/*
 * Turns msdb backup history into per-database summaries for the operator. BackupSetQuery selects
 * the newest 50 backupset rows with the columns that BackupSetRow holds. Evaluate reduces those
 * rows to the newest full, non-COPY_ONLY backup that IsSystemGenerated accepts, and reports it. A
 * non-blank lookup error short-circuits Evaluate, so a failed query is reported as a failure
 * rather than as an empty history. FormatPanel and ConfirmWithoutToolBackupPrompt then combine
 * several reports into display text, and both start with OperatorAlert.
 */
namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>Raw row from msdb.dbo.backupset for one database.</summary>
public sealed class BackupSetRow
{
    public string DatabaseName { get; init; } = "";
    /// <summary>backupset.type — D = full.</summary>
    public string Type { get; init; } = "";
    /// <summary>
    /// Null when the finish time is unknown; Evaluate ignores such rows.
    /// </summary>
    public DateTime? BackupFinishUtc { get; init; }
    public string Name { get; init; } = "";
    public string UserName { get; init; } = "";
    /// <summary>
    /// COPY_ONLY rows never count as the system full backup in Evaluate.
    /// </summary>
    public bool IsCopyOnly { get; init; }
    /// <summary>4608 = Microsoft SQL Server.</summary>
    public int SoftwareVendorId { get; init; }
}

/// <summary>Operator-facing summary for one database.</summary>
public sealed class BackupHistoryReport
{
    public string Database { get; init; } = "";
    public string SummaryLine { get; init; } = "";
    /// <summary>
    /// False only when Evaluate received a non-blank lookupError, and LookupError is set only in
    /// that case.
    /// </summary>
    public bool LookupSucceeded { get; init; }
    public string? LookupError { get; init; }
    /// <summary>True when msdb shows a non-COPY_ONLY full backup not taken by this tool.</summary>
    public bool HasSystemGeneratedFull { get; init; }
    /// <summary>
    /// Set only when HasSystemGeneratedFull is true, and it keeps the row's value without
    /// converting it.
    /// </summary>
    public DateTime? LastSystemGeneratedFullUtc { get; init; }
}

/// <summary>Query reading the most recent msdb backup rows for one database.</summary>
public static class BackupSetQuery
{
    public const string Sql =
        "SELECT TOP (50)\r\n" +
        "    database_name,\r\n" +
        "    type,\r\n" +
        "    backup_finish_date,\r\n" +
        "    name,\r\n" +
        "    user_name,\r\n" +
        "    is_copy_only,\r\n" +
        "    software_vendor_id\r\n" +
        "FROM msdb.dbo.backupset\r\n" +
        "WHERE database_name = @database\r\n" +
        "ORDER BY backup_finish_date DESC;";
}

/// <summary>Classifies msdb backup rows as system-generated vs tool-issued.</summary>
public static class BackupHistoryAdvisor
{
    public const int MicrosoftSqlServerVendorId = 4608;

    public const string OperatorAlert =
        "Take a full backup of each TARGET database before applying schema changes. " +
        "Schema rollback does not restore table data.";

    /// <summary>
    /// The checks run in order. A name with the tool prefix returns false even if the vendor id or
    /// user would match. The vendor id check comes next, then service-account user names. Example:
    /// name "nightly", vendor 0, user "NT SERVICE\agent" gives true.
    /// </summary>
    public static bool IsSystemGenerated(BackupSetRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (LooksLikeToolBackup(row.Name))
            return false;
        if (row.SoftwareVendorId == MicrosoftSqlServerVendorId)
            return true;
        // A null user name becomes empty, and empty matches none of the account patterns.
        var user = row.UserName ?? "";
        return user.StartsWith("NT AUTHORITY\\", StringComparison.OrdinalIgnoreCase)
               || user.StartsWith("NT SERVICE\\", StringComparison.OrdinalIgnoreCase)
               || user.Equals("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase)
               || user.Equals("NT AUTHORITY\\SYSTEM", StringComparison.OrdinalIgnoreCase);
    }

    public static BackupHistoryReport Evaluate(
        string database,
        IReadOnlyList<BackupSetRow> rows,
        string? lookupError)
    {
        var normalizedDb = (database ?? "").Trim();
        // An error that is only whitespace counts as no error, so the rows are evaluated.
        if (!string.IsNullOrWhiteSpace(lookupError))
        {
            return new BackupHistoryReport
            {
                Database = normalizedDb,
                LookupSucceeded = false,
                LookupError = lookupError,
                SummaryLine = $"[{normalizedDb}] backup history unavailable: {lookupError}"
            };
        }

        // A null row list counts as empty. The sort happens here, so the caller's row order does
        // not matter. Only type D rows that are not COPY_ONLY, are system-generated and have a
        // finish time qualify.
        var lastSystemFull = (rows ?? Array.Empty<BackupSetRow>())
            .Where(r => string.Equals(r.Type, "D", StringComparison.OrdinalIgnoreCase)
                      && !r.IsCopyOnly
                      && IsSystemGenerated(r)
                      && r.BackupFinishUtc.HasValue)
            .OrderByDescending(r => r.BackupFinishUtc)
            .FirstOrDefault();

        if (lastSystemFull is null)
        {
            return new BackupHistoryReport
            {
                Database = normalizedDb,
                LookupSucceeded = true,
                HasSystemGeneratedFull = false,
                SummaryLine = $"[{normalizedDb}] msdb.dbo.backupset has no system-generated full backup (type D, not COPY_ONLY)."
            };
        }

        // The time is kept to the minute; seconds are dropped from the summary line.
        var when = lastSystemFull.BackupFinishUtc!.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm") + " UTC";
        return new BackupHistoryReport
        {
            Database = normalizedDb,
            LookupSucceeded = true,
            HasSystemGeneratedFull = true,
            LastSystemGeneratedFullUtc = lastSystemFull.BackupFinishUtc,
            SummaryLine = $"[{normalizedDb}] last system-generated full backup: {when} ({lastSystemFull.Name})."
        };
    }

    public static string FormatPanel(IReadOnlyList<BackupHistoryReport> reports)
    {
        // OperatorAlert is always the first line, even when reports is null or empty.
        var lines = new List<string> { OperatorAlert };
        if (reports is not null)
        {
            foreach (var r in reports)
                lines.Add(r.SummaryLine);
        }
        return string.Join(Environment.NewLine, lines);
    }

    public static string ConfirmWithoutToolBackupPrompt(IReadOnlyList<BackupHistoryReport> reports)
    {
        // A report from a failed lookup also triggers the warning, because HasSystemGeneratedFull
        // is false there. A null or empty list gives no warning.
        var needsWarning = (reports ?? Array.Empty<BackupHistoryReport>())
            .Any(r => !r.HasSystemGeneratedFull);
        var detail = needsWarning
            ? " msdb.dbo.backupset does not show a system-generated full backup for at least one target."
            : "";
        return OperatorAlert + detail + " Continue without running BACKUP DATABASE from this tool?";
    }

    /// <summary>
    /// Case-insensitive prefix test on the same word that DatabaseBackupScriptBuilder.Build writes
    /// at the start of the backup NAME. Without it, this tool's own backups would be counted as
    /// system backups. Null or blank names return false.
    /// </summary>
    private static bool LooksLikeToolBackup(string name) =>
        !string.IsNullOrWhiteSpace(name) &&
        name.StartsWith("VelreRo", StringComparison.OrdinalIgnoreCase);
}
