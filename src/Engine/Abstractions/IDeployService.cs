using VelreRo.SchemaCompare.Engine.Core.Differences;
using ConnectionInfo = VelreRo.SchemaCompare.Models.ConnectionInfo;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>Apply pre-generated auto-run / create scripts to a target database (engine-specific).</summary>
public interface IDeployService
{
    DbEngineKind Kind { get; }

    /// <summary>Runs the auto-run scripts of the manifest against the target database.</summary>
    Task<DeployOutcome> ApplyAutoScriptsAsync(
        ConnectionInfo target,
        string database,
        IReadOnlyList<ManifestEntry> autoManifest,
        IProgress<string>? progress,
        CancellationToken ct,
        bool wrapInTransaction = false,
        bool allowNonTransactionalApply = false);

    /// <summary>Takes a disk backup of the target database.</summary>
    Task<DatabaseBackupResult> BackupDatabaseAsync(
        ConnectionInfo target,
        string database,
        DatabaseBackupRequest request,
        IProgress<string>? progress,
        CancellationToken ct);

    /// <summary>Reads recent msdb backup rows for the target database.</summary>
    Task<IReadOnlyList<BackupSetRow>> ListBackupSetsAsync(
        ConnectionInfo target,
        string database,
        CancellationToken ct);
}
