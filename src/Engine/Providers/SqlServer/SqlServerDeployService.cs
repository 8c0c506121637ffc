/*
 * Runs SQL Server deployment work against a target connection: backups issued from master, a
 * listing of recent backup history read from msdb, and ordered execution of verified auto scripts
 * on the target database. The apply path filters and sorts manifest entries, and it stops before
 * running anything if an entry lacks verified SQL or fails the safety guard. It can then check
 * whether the GO-split batches could share one transaction, and runs each entry's batches on a
 * single connection. Failures collect in a DeployOutcome, while progress lines, including "##GUI:"
 * markers, go to the optional progress sink. SplitGoBatches serves both the transaction check and
 * the execution step.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

public sealed class SqlServerDeployService : IDeployService
{
    /// <summary>
    /// Timeout for each batch during apply; the timeout error message quotes the same value, so the
    /// two stay in step.
    /// </summary>
    public const int ApplyCommandTimeoutSeconds = 90;

    public DbEngineKind Kind => DbEngineKind.SqlServer;

    public async Task<DatabaseBackupResult> BackupDatabaseAsync(
        ConnectionInfo target,
        string database,
        DatabaseBackupRequest request,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(request);
        // An empty or whitespace database argument falls back to the database named in the
        // request.
        string db = string.IsNullOrWhiteSpace(database) ? request.Database : database;
        try
        {
            string backupSql = DatabaseBackupScriptBuilder.Build(db, request.Directory, request.UtcTimestamp, request.CopyOnly);
            progress?.Report("  BACKUP DATABASE " + NamedObjectModel.QuoteIdent(db) + " ...");
            string connStr = target.BuildConnectionString("master");
            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = backupSql;
            // Zero disables the client-side timeout, so a long backup is not cut off.
            cmd.CommandTimeout = 0;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // Success returns the request's disk path; nothing about the file is read back from
            // the server.
            return DatabaseBackupResult.Ok(request.DiskPath);
        }
        catch (Exception ex)
        {
            // Line breaks in the server message collapse to single spaces, so the error fits on
            // one progress line.
            string msg = Regex.Replace(ex.Message, @"[\r\n]+", " ").Trim();
            AppLogger.Error(ex, "BACKUP DATABASE [" + db + "]");
            progress?.Report("  BACKUP FAILED: " + msg);
            return DatabaseBackupResult.Fail(msg);
        }
    }

    public async Task<IReadOnlyList<BackupSetRow>> ListBackupSetsAsync(ConnectionInfo target, string database, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Null becomes empty, and a blank name returns an empty list without opening a connection.
        string db = (database ?? "").Trim();
        if (string.IsNullOrWhiteSpace(db))
            return Array.Empty<BackupSetRow>();

        string connStr = target.BuildConnectionString("msdb");
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Returns the 50 most recent backup sets for the database, newest first by finish time.
        cmd.CommandText = @"SELECT TOP (50)
    database_name,
    type,
    backup_finish_date,
    name,
    user_name,
    is_copy_only,
    software_vendor_id
FROM msdb.dbo.backupset
WHERE database_name = @database
ORDER BY backup_finish_date DESC;";
        cmd.CommandTimeout = 30;
        // The name is passed as a 128-character nvarchar parameter instead of being concatenated
        // into the query text.
        cmd.Parameters.Add("@database", SqlDbType.NVarChar, 128).Value = db;

        var list = new List<BackupSetRow>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            DateTime? finishUtc = null;
            if (!r.IsDBNull(2))
            {
                // ToUniversalTime treats an Unspecified value as local to the machine running this
                // code and converts it with that machine's time zone.
                var local = DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Unspecified);
                finishUtc = local.ToUniversalTime();
            }

            list.Add(new BackupSetRow
            {
                DatabaseName = r.IsDBNull(0) ? "" : r.GetString(0),
                Type = r.IsDBNull(1) ? "" : r.GetString(1).Trim(),
                BackupFinishUtc = finishUtc,
                Name = r.IsDBNull(3) ? "" : r.GetString(3),
                UserName = r.IsDBNull(4) ? "" : r.GetString(4),
                IsCopyOnly = !r.IsDBNull(5) && r.GetBoolean(5),
                SoftwareVendorId = r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6))
            });
        }

        return list;
    }

    public async Task<DeployOutcome> ApplyAutoScriptsAsync(
        ConnectionInfo target,
        string database,
        IReadOnlyList<ManifestEntry> autoManifest,
        IProgress<string>? progress,
        CancellationToken ct,
        bool wrapInTransaction = false,
        bool allowNonTransactionalApply = false)
    {
        var outcome = new DeployOutcome();
        // Only entries whose Mode is "Auto" in any case run, sorted by Order, with a
        // case-insensitive file name as the tie-breaker for equal orders.
        var ordered = autoManifest
            .Where(m => string.Equals(m.Mode, "Auto", StringComparison.OrdinalIgnoreCase))
            .OrderBy(m => m.Order).ThenBy(m => m.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // If no entries remain after filtering, the method returns "NothingToApply" without
        // opening a connection.
        if (ordered.Count == 0) { outcome.ApplyStatus = "NothingToApply"; return outcome; }

        // This check pass covers every entry before any SQL runs, so one bad entry stops the whole
        // apply with nothing executed.
        foreach (var m in ordered)
        {
            if (string.IsNullOrWhiteSpace(m.VerifiedSql))
            {
                outcome.FailedScripts.Add(new DeployFailureRecord { FileName = m.FileName, Error = "Verified SQL missing; refusing to read untrusted disk." });
                outcome.ApplyStatus = "Failed";
                // The GUI result marker carries database, status, applied count and failed count,
                // separated by pipes.
                progress?.Report($"##GUI:APPLYRESULT|{database}|{outcome.ApplyStatus}|0|{outcome.FailedScripts.Count}");
                return outcome;
            }
            // GuardExecutable rejects a script by throwing, and its message becomes the failure
            // record.
            try { AutoScriptSafety.GuardExecutable(m.VerifiedSql); }
            catch (Exception guardEx)
            {
                outcome.FailedScripts.Add(new DeployFailureRecord { FileName = m.FileName, Error = guardEx.Message });
                outcome.ApplyStatus = "Failed";
                progress?.Report($"##GUI:APPLYRESULT|{database}|{outcome.ApplyStatus}|0|{outcome.FailedScripts.Count}");
                return outcome;
            }
        }

        // Batches from all entries are gathered only so the planner can judge whether they could
        // share one transaction; execution later splits each entry again.
        var execBatches = new List<string>();
        foreach (var m in ordered)
            execBatches.AddRange(SplitGoBatches(m.VerifiedSql ?? ""));

        bool useTx = wrapInTransaction;
        if (useTx)
        {
            var txPlan = TransactionalApplyPlanner.Evaluate(execBatches);
            if (!txPlan.CanWrap)
            {
                var why = txPlan.Blockers.Count == 0
                    ? "one or more batches cannot run in a user transaction"
                    : string.Join(" ", txPlan.Blockers);
                // Without the operator's explicit permission, a requested transaction that cannot
                // be provided stops the apply before connecting, with status
                // TransactionUnavailable.
                if (!allowNonTransactionalApply)
                {
                    outcome.ApplyStatus = "TransactionUnavailable";
                    outcome.FailedScripts.Add(new DeployFailureRecord { FileName = "(transaction)", Error = "Transactional apply was requested but cannot be provided: " + why + " Re-run without --transaction, or pass --allow-non-transactional after review." });
                    progress?.Report("  Transactional apply refused: " + why);
                    progress?.Report($"##GUI:APPLYRESULT|{database}|{outcome.ApplyStatus}|0|{outcome.FailedScripts.Count}");
                    return outcome;
                }

                // With that permission, the apply continues without a transaction.
                useTx = false;
                progress?.Report("  Transactional apply skipped (operator allowed non-transactional): " + why + ".");
            }
        }

        string connStr = target.BuildConnectionString(database);
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // These session settings are set once before any script and apply to every later command
        // on this connection.
        await using (var init = conn.CreateCommand())
        {
            init.CommandText = "SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON;";
            init.CommandTimeout = 30;
            await init.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        SqlTransaction? tx = null;
        if (useTx)
        {
            // One transaction spans every entry; each batch command below is enlisted in it.
            tx = (SqlTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
            progress?.Report($"  Wrapping {ordered.Count} auto script(s) in a transaction for [{database}].");
        }

        int total = ordered.Count, applyIdx = 0;
        // Holds objects whose table_create script failed, compared case-insensitively, so that
        // later constraints, trigger or index scripts for the same object are skipped.
        var failedObjects = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in ordered)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"##GUI:PHASE|{database}|apply|{++applyIdx}|{total}");
            progress?.Report($"  Applying [{entry.FileName}] ({applyIdx}/{total}) ...");
            // For example, if the table_create for dbo.Orders failed earlier, its index entry is
            // recorded as failed with a "Skipped" message and never executed.
            bool skipFollowOn = failedObjects.Contains(entry.Object) &&
                (entry.Purpose is "constraints" or "trigger" or "index");
            if (skipFollowOn)
            {
                string skipError = "Skipped: table_create failed for " + entry.Object;
                outcome.FailedScripts.Add(new DeployFailureRecord { FileName = entry.FileName, Error = skipError });
                progress?.Report("  SKIPPED [" + entry.FileName + "]: " + skipError);
                continue;
            }
            try
            {
                string exec = entry.VerifiedSql;
                if (string.IsNullOrWhiteSpace(exec))
                    throw new InvalidOperationException("Verified SQL missing for [" + entry.FileName + "].");
                // Blank batches, such as the empty string produced by a leading GO, are dropped
                // before execution.
                var batches = SplitGoBatches(exec).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
                int bi = 0;
                foreach (var batch in batches)
                {
                    bi++;
                    if (batches.Count > 1)
                        progress?.Report($"    batch {bi}/{batches.Count} of [{entry.FileName}] ...");
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = batch;
                    cmd.CommandTimeout = ApplyCommandTimeoutSeconds;
                    // While a local transaction is open on the connection, SqlClient requires each
                    // command to be enlisted in it.
                    if (tx is not null) cmd.Transaction = tx;
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // Counts entries, not batches; an entry counts only once all of its batches have
                // succeeded.
                outcome.AppliedCount++;
            }
            catch (Exception ex)
            {
                string err = Regex.Replace(ex.Message, @"[\r\n]+", " ").Trim();
                // SqlException number -2 is the client-side timeout, and the message text check
                // catches the same case.
                if (ex is SqlException sqlEx && (sqlEx.Number == -2 ||
                    err.Contains("Timeout expired", StringComparison.OrdinalIgnoreCase)))
                {
                    err = $"Timed out after {ApplyCommandTimeoutSeconds}s applying [{entry.FileName}]. " +
                          "The target may have a blocking session; Auto Deploy no longer waits forever.";
                }
                AppLogger.Error(ex, $"Apply script [{entry.FileName}] on [{database}]");
                outcome.FailedScripts.Add(new DeployFailureRecord { FileName = entry.FileName, Error = err });
                progress?.Report("  FAILED [" + entry.FileName + "]: " + err);
                // In transactional mode the first failure rolls back everything, resets the
                // applied count to 0 and returns RolledBack, so later entries are never attempted;
                // a rollback error is logged, not rethrown.
                if (tx is not null)
                {
                    try { await tx.RollbackAsync(ct).ConfigureAwait(false); }
                    catch (Exception rbEx) { AppLogger.Error(rbEx, "Rollback transaction [" + database + "]"); }
                    tx.Dispose(); tx = null;
                    outcome.AppliedCount = 0;
                    outcome.ApplyStatus = "RolledBack";
                    progress?.Report("  Transaction rolled back for [" + database + "]. No auto scripts were committed.");
                    progress?.Report($"##GUI:APPLYRESULT|{database}|{outcome.ApplyStatus}|0|{outcome.FailedScripts.Count}");
                    return outcome;
                }
                // A failed table_create is remembered only in non-transactional mode, where the
                // loop moves on to the remaining entries.
                if (string.Equals(entry.Purpose, "table_create", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Object))
                    failedObjects.Add(entry.Object);
            }
        }

        if (tx is not null)
        {
            // Reaching this commit means every entry succeeded, because any failure under a
            // transaction returned earlier.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            tx.Dispose(); tx = null;
        }
        // No failures gives Applied; failures with at least one applied entry give PartialFailure;
        // otherwise the status is Failed. For example, 3 applied and 1 failed gives
        // PartialFailure.
        outcome.ApplyStatus = outcome.FailedScripts.Count == 0 ? "Applied" :
            (outcome.AppliedCount > 0 ? "PartialFailure" : "Failed");
        progress?.Report($"##GUI:APPLYRESULT|{database}|{outcome.ApplyStatus}|{outcome.AppliedCount}|{outcome.FailedScripts.Count}");
        return outcome;
    }

    /// <summary>
    /// Splits on lines that hold only GO in any case, with surrounding whitespace allowed; the GO
    /// lines are dropped and the other lines are rejoined with the platform newline. "A\nGO\nB"
    /// yields "A" and "B". A line such as "GO 5" is not a separator and stays in the batch. A
    /// leading GO or two GO lines in a row produce an empty batch.
    /// </summary>
    public static IEnumerable<string> SplitGoBatches(string script)
    {
        var batches = new List<string>(); var sb = new StringBuilder();
        foreach (var line in Regex.Split(script ?? "", @"\r?\n"))
        {
            if (Regex.IsMatch(line, @"^\s*GO\s*$", RegexOptions.IgnoreCase)) { batches.Add(sb.ToString()); sb.Clear(); }
            else { if (sb.Length > 0) sb.AppendLine(); sb.Append(line); }
        }
        // Text after the last GO becomes the final batch; an empty remainder is not added, so a
        // trailing GO adds no empty batch.
        if (sb.Length > 0) batches.Add(sb.ToString());
        return batches;
    }
}
