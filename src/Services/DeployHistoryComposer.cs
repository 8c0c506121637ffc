/*
 * Turns a finished deploy into a DeployHistoryRecord with one action per Auto-mode manifest entry,
 * each carrying the target's prior definition and a generated rollback script. Connection details
 * pass through ClonePublic, which empties the password; DeployHistoryStore reuses it when saving
 * and loading.
 */
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>Build <see cref="DeployHistoryRecord"/> from a completed deploy.</summary>
public static class DeployHistoryComposer
{
    public static DeployHistoryRecord Compose(
        string projectName,
        ConnectionInfo source,
        ConnectionInfo target,
        string? database,
        string runFolder,
        DatabaseModel targetModel,
        IReadOnlyList<ManifestEntry> autoManifest,
        DeployOutcome outcome,
        DateTime recordedUtc)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(autoManifest);
        ArgumentNullException.ThrowIfNull(outcome);

        // A blank database argument falls back to the target connection's database; the result
        // goes to both TargetDatabase and the Target copy.
        var db = string.IsNullOrWhiteSpace(database) ? target.Database : database;
        // Keyed case-insensitively by file name; when several failures share a name, the first
        // error is kept.
        var failByFile = outcome.FailedScripts
            .GroupBy(f => f.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Error ?? "", StringComparer.OrdinalIgnoreCase);

        var record = new DeployHistoryRecord
        {
            ProjectName = DeployHistoryStore.NormalizeProjectName(projectName),
            RecordedUtc = recordedUtc.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(recordedUtc, DateTimeKind.Utc)
                : recordedUtc.ToUniversalTime(),
            RunFolder = runFolder,
            SourceInstance = source.Instance ?? "",
            SourceDatabase = source.Database ?? "",
            TargetInstance = target.Instance ?? "",
            TargetDatabase = db ?? "",
            ApplyStatus = outcome.ApplyStatus ?? "",
            AppliedCount = outcome.AppliedCount,
            FailedCount = outcome.FailedScripts.Count,
            Source = ClonePublic(source),
            Target = ClonePublic(target, db)
        };

        // Only entries whose Mode is "Auto" become actions, sorted by Order and then by file name
        // so ties come out in a stable order.
        foreach (var entry in autoManifest
                     .Where(m => string.Equals(m.Mode, "Auto", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(m => m.Order)
                     .ThenBy(m => m.FileName, StringComparer.OrdinalIgnoreCase))
        {
            var hit = TargetDefinitionLookup.Find(targetModel, entry.Object, entry.Purpose);
            // The prior CREATE DDL is passed only when the object existed on the target, so the
            // builder gets null for objects that are new.
            var rollback = RollbackScriptBuilder.Build(entry.Purpose, entry.Object, hit.Exists ? hit.CreateDdl : null);

            string? err = null;
            // A blank file name cannot match a failure, so such entries count as not failed.
            var failed = !string.IsNullOrWhiteSpace(entry.FileName) && failByFile.TryGetValue(entry.FileName, out err);
            // If the batch rolled back or nothing committed, nothing persisted.
            var inFailedBatch = string.Equals(outcome.ApplyStatus, "RolledBack", StringComparison.OrdinalIgnoreCase)
                || string.Equals(outcome.ApplyStatus, "TransactionUnavailable", StringComparison.OrdinalIgnoreCase)
                || outcome.AppliedCount <= 0;
            // For example, status Applied with AppliedCount 3 and this file absent from
            // FailedScripts gives true, while status RolledBack gives false for every action.
            var applied = !inFailedBatch && !failed;

            record.Actions.Add(new DeployHistoryAction
            {
                Order = entry.Order,
                FileName = entry.FileName ?? "",
                Object = entry.Object ?? "",
                Purpose = entry.Purpose ?? "",
                Applied = applied,
                Error = failed ? err : null,
                ExistedOnTarget = hit.Exists,
                PriorCreateDdl = hit.Exists ? hit.CreateDdl : null,
                CanAutoRollback = rollback.CanAutoRollback,
                RollbackKind = rollback.Kind,
                RollbackSql = rollback.CanAutoRollback ? rollback.Sql : null,
                RollbackNote = rollback.Note,
            });
        }

        return record;
    }

    /// <summary>
    /// Password is always written as empty, and a non-blank databaseOverride replaces the
    /// connection's database.
    /// </summary>
    internal static ConnectionInfo ClonePublic(ConnectionInfo info, string? databaseOverride = null) =>
        new()
        {
            Instance = info.Instance ?? "",
            Port = info.Port,
            Auth = info.Auth,
            UserName = info.UserName ?? "",
            Password = "",
            Database = string.IsNullOrWhiteSpace(databaseOverride) ? (info.Database ?? "") : databaseOverride,
            TrustServerCertificate = info.TrustServerCertificate,
        };
}
