/*
 * Applies an auto-rollback for one deploy history record. It resolves the target database and
 * builds a RollbackPlan. Each statement is written with a header as a numbered .sql file into a
 * fresh temp folder and listed in a manifest that IDeployService.ApplyAutoScriptsAsync runs. The
 * temp folder is deleted afterwards whether the apply succeeds, fails or is cancelled.
 */
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Services;

/// <summary>Executes a rollback plan on a target database via <see cref="IDeployService.ApplyAutoScriptsAsync"/>.</summary>
public sealed class RollbackService
{
    public async Task<DeployOutcome> ApplyAsync(IDeployService deploy, Models.ConnectionInfo target, string? database, DeployHistoryRecord record, IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(deploy);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(record);
        // An explicit database overrides the one recorded in history.
        string db = string.IsNullOrWhiteSpace(database) ? record.TargetDatabase : database;
        if (string.IsNullOrWhiteSpace(db))
            throw new InvalidOperationException("Target database is required for rollback.");
        // Build throws if the guard rejects any script, before any file is written.
        RollbackPlan plan = RollbackPlan.Build(record);
        // An empty plan returns NothingToApply without calling the deploy service.
        if (plan.Statements.Count == 0)
        {
            progress?.Report("Nothing to auto-rollback (no eligible schema DDL in this history file).");
            return new DeployOutcome { ApplyStatus = "NothingToApply" };
        }
        // The GUID, formatted as 32 hex digits, gives each call its own folder.
        string temp = Path.Combine(Path.GetTempPath(), "VelreRoRollback_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            List<ManifestEntry> manifest = new();
            int order = 0;
            foreach (RollbackStatement stmt in plan.Statements)
            {
                ct.ThrowIfCancellationRequested();
                order++;
                // Order 3 for object [dbo].[MyView] gives rollback_003_dbo.MyView.sql; the zero
                // padding keeps files sorted up to 999.
                string fileName = $"rollback_{order:000}_{Sanitize(stmt.Object)}.sql";
                string path = Path.Combine(temp, fileName);
                await File.WriteAllTextAsync(path, WrapFile(record, stmt.Sql), ct).ConfigureAwait(false);
                // The same wrapped text is both written to the file and passed as VerifiedSql.
                manifest.Add(new ManifestEntry
                {
                    Mode = "Auto",
                    Order = order,
                    Database = db,
                    FileName = fileName,
                    FilePath = path,
                    Object = stmt.Object,
                    Purpose = "rollback",
                    VerifiedSql = WrapFile(record, stmt.Sql),
                });
            }
            progress?.Report($"Applying {manifest.Count} rollback batch(es) on [{db}] (schema DDL only)...");
            // Manual actions are only reported; none of them reaches the manifest.
            if (plan.ManualCount > 0)
                progress?.Report($"  {plan.ManualCount} action(s) require manual review and will not be auto-applied.");
            // Only the guarded rollback statements run, in plan order.
            return await deploy.ApplyAutoScriptsAsync(target, db, manifest, progress, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Delete errors are swallowed so they cannot replace the apply result or its
            // exception.
            try { Directory.Delete(temp, recursive: true); } catch { /* best effort */ }
        }
    }

    private static string Sanitize(string obj)
    {
        string s = (obj ?? "object").Replace("[", "", StringComparison.Ordinal).Replace("]", "", StringComparison.Ordinal);
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // A name that was only brackets, such as [], falls back to object.
        return string.IsNullOrWhiteSpace(s) ? "object" : s;
    }

    private static string WrapFile(DeployHistoryRecord record, string body)
    {
        // The header is made only of comment lines; the body is trimmed and ends with one newline.
        return
            "-- =============================================================================" + Environment.NewLine +
            "-- VelreRo Schema Compare — rollback (schema DDL only)" + Environment.NewLine +
            "-- Project: " + record.ProjectName + Environment.NewLine +
            "-- Target: " + record.TargetInstance + " / " + record.TargetDatabase + Environment.NewLine +
            "-- History: " + record.FilePath + Environment.NewLine +
            "-- Contains schema DDL only. No table data is read or modified." + Environment.NewLine +
            "-- =============================================================================" + Environment.NewLine +
            body.Trim() + Environment.NewLine;
    }
}
