/*
 * Builds a T-SQL BACKUP DATABASE statement that writes to a disk file on the SQL Server host.
 * DatabaseBackupRequest.Create trims its inputs and pins the timestamp to UTC. Its DiskPath and
 * the script from DatabaseBackupScriptBuilder.Build both go through CombineDiskPath, so for the
 * same inputs the reported path matches the path in the script, apart from quote doubling.
 * DatabaseBackupResult carries either the path or an error.
 */
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

public sealed class DatabaseBackupRequest
{
    public string Database { get; init; } = "";
    /// <summary>SQL Server disk path on the target instance (directory, e.g. @"C:\SqlBackups").</summary>
    public string Directory { get; init; } = "";
    /// <summary>
    /// Defaults to true. COPY_ONLY backups are skipped by BackupHistoryAdvisor.Evaluate, so they
    /// never count as a system full backup.
    /// </summary>
    public bool CopyOnly { get; init; } = true;
    /// <summary>Timestamp used for the generated file name (UTC).</summary>
    public DateTime UtcTimestamp { get; init; }

    /// <summary>
    /// Throws InvalidOperationException when Directory or Database is blank, because
    /// CombineDiskPath validates both.
    /// </summary>
    public string DiskPath => DatabaseBackupScriptBuilder.CombineDiskPath(Directory, Database, UtcTimestamp);

    /// <summary>
    /// An Unspecified kind is relabeled as UTC without shifting the clock value; Local values are
    /// converted to UTC.
    /// </summary>
    public static DatabaseBackupRequest Create(string database, string directory, bool copyOnly, DateTime utc) =>
        new()
        {
            Database = database?.Trim() ?? "",
            Directory = directory?.Trim() ?? "",
            CopyOnly = copyOnly,
            UtcTimestamp = utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc.ToUniversalTime()
        };
}

public sealed class DatabaseBackupResult
{
    public bool Succeeded { get; init; }
    public string? DiskPath { get; init; }
    public string? Error { get; init; }

    public static DatabaseBackupResult Ok(string diskPath) => new() { Succeeded = true, DiskPath = diskPath };

    public static DatabaseBackupResult Fail(string error) => new() { Succeeded = false, Error = error };
}

public static class DatabaseBackupScriptBuilder
{
    /// <summary>
    /// The database name and directory are validated before any text is built. The database goes
    /// through QuoteIdent as an identifier, and the path is embedded in an N'' literal.
    /// </summary>
    public static string Build(string database, string directory, DateTime utc, bool copyOnly)
    {
        var db = (database ?? "").Trim();
        if (string.IsNullOrWhiteSpace(db))
            throw new InvalidOperationException("Backup requires a target database name.");

        var dir = (directory ?? "").Trim();
        ValidateDirectory(dir);
        // Single quotes are doubled so the path stays inside the literal. Example: a directory
        // "a'b" becomes "a''b" in the script.
        var diskPath = CombineDiskPath(dir, db, utc).Replace("'", "''", StringComparison.Ordinal);
        // INIT overwrites existing backup sets in the target file, and STATS = 10 reports progress
        // every 10 percent.
        var copyClause = copyOnly ? "COPY_ONLY, INIT, STATS = 10" : "INIT, STATS = 10";
        return
            "BACKUP DATABASE " + NamedObjectModel.QuoteIdent(db) + Environment.NewLine +
            "TO DISK = N'" + diskPath + "'" + Environment.NewLine +
            "WITH " + copyClause + ", NAME = N'VelreRo schema-compare pre-deploy';";
    }

    public static string CombineDiskPath(string directory, string database, DateTime utc)
    {
        // Trailing separators are removed so joining does not produce a doubled separator.
        var dir = (directory ?? "").Trim().TrimEnd('\\', '/');
        ValidateDirectory(dir);
        var db = (database ?? "").Trim();
        if (string.IsNullOrWhiteSpace(db))
            throw new InvalidOperationException("Backup requires a target database name.");

        // Gives for example Sales_20240101_093000_VelreRo.bak, so backups taken in the same
        // second overwrite each other under INIT.
        var stamp = utc.ToUniversalTime().ToString("yyyyMMdd_HHmmss");
        var fileName = SanitizeFileToken(db) + "_" + stamp + "_VelreRo.bak";
        if (dir.Contains(':', StringComparison.Ordinal) || dir.StartsWith("\\\\", StringComparison.Ordinal))
            return dir + "\\" + fileName;
        return System.IO.Path.Combine(dir, fileName);
    }

    private static void ValidateDirectory(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
            throw new InvalidOperationException("Backup requires a disk directory on the SQL Server host (--backup-dir).");
        // Newlines are rejected because the path is placed on a single line of the generated
        // script.
        if (dir.Contains('\r', StringComparison.Ordinal) || dir.Contains('\n', StringComparison.Ordinal))
            throw new InvalidOperationException("Backup directory must not contain newlines.");
    }

    private static string SanitizeFileToken(string database)
    {
        // Every character other than a letter, digit, '-' or '_' becomes '_', and leading and
        // trailing underscores are trimmed. Example: "my db.x" becomes "my_db_x", and "$$$" trims
        // to empty and falls back to "db".
        var safe = new string(database.Select(c =>
            char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray()).Trim('_');
        return string.IsNullOrEmpty(safe) ? "db" : safe;
    }
}
