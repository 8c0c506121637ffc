/*
 * Persists one JSON file per deploy apply attempt under
 * HistoryDirectory\{project}\{instance}_{database}, then reads those files back for listing and
 * rollback selection. Save clears passwords through StripSecrets, normalizes the project name,
 * stamps the time, picks a file name not already taken and can copy the file into the run folder's
 * history subfolder. Load and the two List methods read files back, drop any that fail to parse,
 * clear passwords again and sort newest first. IsEligibleRollback filters those lists, and
 * EnsureTrustedHistoryPath limits which paths are accepted as history files.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>Persisted record of one deploy apply attempt (target of record for rollback scripts).</summary>
public sealed class DeployHistoryRecord
{
    /// <summary>
    /// Written into SchemaVersion of every new record, and restored by Save when a record arrives
    /// with a blank version.
    /// </summary>
    public const string CurrentSchema = "VelreRo.DeployHistory.v1";

    public string SchemaVersion { get; set; } = CurrentSchema;
    public string ProjectName { get; set; } = DeployHistoryStore.DefaultProjectName;
    /// <summary>
    /// When left at default, Save fills it with the current UTC time; it also drives the file name
    /// stamp and the newest-first sort.
    /// </summary>
    public DateTime RecordedUtc { get; set; }
    public string? RunFolder { get; set; }
    public string SourceInstance { get; set; } = "";
    public string SourceDatabase { get; set; } = "";
    public string TargetInstance { get; set; } = "";
    public string TargetDatabase { get; set; } = "";
    /// <summary>DeployOutcome.ApplyStatus (Applied, RolledBack, NothingToApply, …).</summary>
    public string ApplyStatus { get; set; } = "";
    public int AppliedCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// Hold connection copies whose Password is empty; StripSecrets replaces both on every Save and
    /// Load.
    /// </summary>
    public ConnectionInfo Target { get; set; } = new();
    public ConnectionInfo Source { get; set; } = new();
    public List<DeployHistoryAction> Actions { get; set; } = [];
    /// <summary>
    /// Save sets this before serializing, so the JSON contains its own path; Load overwrites it
    /// with the path actually read.
    /// </summary>
    public string? FilePath { get; set; }
}

/// <summary>Write/list/load deploy history JSON files.</summary>
public static class DeployHistoryStore
{
    public const string DefaultProjectName = "Default";

    /// <summary>
    /// When set, replaces the ApplicationData location for every read, write and path check in this
    /// class.
    /// </summary>
    public static string? HistoryDirOverride { get; set; }

    private static string DefaultHistoryDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VelreRo", "SchemaCompare", "history");

    public static string HistoryDirectory => HistoryDirOverride ?? DefaultHistoryDir;

    /// <summary>
    /// Blank input, "Default Profile" and "Default" (any case) all map to "Default"; otherwise
    /// characters rejected by Path.GetInvalidFileNameChars become '_', so "Team/A" becomes
    /// "Team_A", and a result that is still blank falls back to "Default".
    /// </summary>
    public static string NormalizeProjectName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return DefaultProjectName;
        var t = name.Trim();
        if (t.Equals("Default Profile", StringComparison.OrdinalIgnoreCase)
            || t.Equals(DefaultProjectName, StringComparison.OrdinalIgnoreCase))
            return DefaultProjectName;
        var safe = SanitizeSegment(t);
        return string.IsNullOrWhiteSpace(safe) ? DefaultProjectName : safe;
    }

    public static string Save(DeployHistoryRecord record, string? runFolder)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Runs before TargetDirectory because it fills a blank TargetInstance and TargetDatabase
        // from the Target connection, and those decide the folder.
        StripSecrets(record);
        record.ProjectName = NormalizeProjectName(record.ProjectName);
        if (record.RecordedUtc == default) record.RecordedUtc = DateTime.UtcNow;
        if (string.IsNullOrWhiteSpace(record.SchemaVersion)) record.SchemaVersion = DeployHistoryRecord.CurrentSchema;

        var dir = TargetDirectory(record.ProjectName, record.TargetInstance, record.TargetDatabase);
        Directory.CreateDirectory(dir);

        // The stamp has one-second resolution, so two saves within the same second for the same
        // target share a name and UniquePath adds a suffix.
        var stamp = record.RecordedUtc.ToUniversalTime().ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var fileName = $"deploy_{stamp}.json";
        var path = UniquePath(dir, fileName);
        record.FilePath = path;

        var json = JsonSerializer.Serialize(record, JsonOptions);
        File.WriteAllText(path, json);

        // The copy is secondary: a failure is logged and the already written primary path is still
        // returned.
        if (!string.IsNullOrWhiteSpace(runFolder))
        {
            try
            {
                var runHistory = Path.Combine(runFolder, "history");
                Directory.CreateDirectory(runHistory);
                File.Copy(path, Path.Combine(runHistory, Path.GetFileName(path)), overwrite: true);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Copy deploy history into run folder");
            }
        }

        return path;
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, unreadable JSON or a JSON null, so callers
    /// get no partial record and no exception.
    /// </summary>
    public static DeployHistoryRecord? Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            var record = JsonSerializer.Deserialize<DeployHistoryRecord>(json, JsonOptions);
            if (record is null) return null;
            StripSecrets(record);
            record.FilePath = path;
            return record;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads only the single folder for this project and target, skipping files that Load rejects.
    /// </summary>
    public static IReadOnlyList<DeployHistoryRecord> ListForTarget(string projectName, string instance, string database)
    {
        var dir = TargetDirectory(NormalizeProjectName(projectName), instance, database);
        if (!Directory.Exists(dir))
            return [];

        var list = Directory.GetFiles(dir, "deploy_*.json")
            .Select(Load)
            .Where(r => r is not null)
            .Select(r => r!)
            .ToList();
        list.Sort((a, b) => b.RecordedUtc.CompareTo(a.RecordedUtc));
        return list;
    }

    /// <summary>All deploy history under a project, newest first.</summary>
    public static IReadOnlyList<DeployHistoryRecord> ListForProject(string projectName)
    {
        var proj = NormalizeProjectName(projectName);
        var root = Path.Combine(HistoryDirectory, proj);
        if (!Directory.Exists(root))
            return [];

        // Searches every target subfolder under the project, unlike ListForTarget.
        var list = Directory.GetFiles(root, "deploy_*.json", SearchOption.AllDirectories)
            .Select(Load)
            .Where(r => r is not null)
            .Select(r => r!)
            .ToList();
        list.Sort((a, b) => b.RecordedUtc.CompareTo(a.RecordedUtc));
        return list;
    }

    public static bool HasEligibleRollback(string projectName) =>
        ListEligibleForRollback(projectName).Count > 0;

    /// <summary>Newest-first list of deploys that may be rolled back.</summary>
    public static IReadOnlyList<DeployHistoryRecord> ListEligibleForRollback(string projectName) =>
        ListForProject(projectName).Where(IsEligibleRollback).ToList();

    /// <summary>
    /// A record qualifies only with status Applied or PartialFailure (any case), AppliedCount above
    /// zero and at least one action marked Applied; any other status, including RolledBack or
    /// Failed, returns false.
    /// </summary>
    public static bool IsEligibleRollback(DeployHistoryRecord? record)
    {
        if (record is null) return false;
        if (record.AppliedCount <= 0) return false;
        var status = record.ApplyStatus ?? "";
        if (status.Equals("RolledBack", StringComparison.OrdinalIgnoreCase)) return false;
        if (status.Equals("NothingToApply", StringComparison.OrdinalIgnoreCase)) return false;
        if (status.Equals("BackupFailed", StringComparison.OrdinalIgnoreCase)) return false;
        if (status.Equals("TransactionUnavailable", StringComparison.OrdinalIgnoreCase)) return false;
        if (status.Equals("Failed", StringComparison.OrdinalIgnoreCase)) return false;
        if (!status.Equals("Applied", StringComparison.OrdinalIgnoreCase)
            && !status.Equals("PartialFailure", StringComparison.OrdinalIgnoreCase)) return false;
        return record.Actions.Any(a => a.Applied);
    }

    /// <summary>Reject paths outside the app history tree.</summary>
    public static void EnsureTrustedHistoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("History file path is required.");

        var full = Path.GetFullPath(path);
        var root = Path.GetFullPath(HistoryDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending the separator keeps a sibling folder such as "...\history2" from matching the
        // root by prefix; the comparison ignores case.
        if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return;

        // Allow run-folder copies: …\{run}\history\deploy_*.json
        var fileName = Path.GetFileName(full);
        // This second rule checks names only: a deploy_*.json file whose immediate folder is named
        // "history", the layout Save uses for run-folder copies.
        var parent = Path.GetFileName(Path.GetDirectoryName(full) ?? "");
        if (fileName.StartsWith("deploy_", StringComparison.OrdinalIgnoreCase)
            && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            && parent.Equals("history", StringComparison.OrdinalIgnoreCase))
            return;

        throw new InvalidOperationException(
            "History file must be under the VelreRo history directory (or a run folder history\\ copy).");
    }

    public static string TargetDirectory(string projectName, string instance, string database)
    {
        var proj = NormalizeProjectName(projectName);
        var tgt = SanitizeSegment(instance) + "_" + SanitizeSegment(database);
        // Each segment is "unknown" when blank, so this fallback is reached only when sanitizing
        // leaves nothing but underscores, e.g. instance "/" and database "/" give "___", which
        // becomes "unknown_target".
        if (string.IsNullOrWhiteSpace(tgt.Replace("_", "", StringComparison.Ordinal)))
            tgt = "unknown_target";
        return Path.Combine(HistoryDirectory, proj, tgt);
    }

    private static void StripSecrets(DeployHistoryRecord record)
    {
        // Source keeps its own database, while Target takes TargetDatabase when that is set, so
        // the record's explicit database wins over the connection's.
        record.Source = DeployHistoryComposer.ClonePublic(record.Source ?? new ConnectionInfo(), null);
        record.Target = DeployHistoryComposer.ClonePublic(record.Target ?? new ConnectionInfo(), string.IsNullOrWhiteSpace(record.TargetDatabase)
            ? null
            : record.TargetDatabase);
        if (string.IsNullOrWhiteSpace(record.TargetInstance))
            record.TargetInstance = record.Target.Instance;
        if (string.IsNullOrWhiteSpace(record.TargetDatabase))
            record.TargetDatabase = record.Target.Database;
    }

    /// <summary>
    /// Tries the plain name, then stem_2 through stem_999, and after that a stem with a random GUID
    /// suffix, so an existing file is not overwritten.
    /// </summary>
    private static string UniquePath(string dir, string fileName)
    {
        var combined = Path.Combine(dir, fileName);
        if (!File.Exists(combined)) return combined;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}_{i}.json");
            if (!File.Exists(candidate)) return candidate;
        }

        return Path.Combine(dir, $"{stem}_{Guid.NewGuid():N}.json");
    }

    private static string SanitizeSegment(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        var invalid = Path.GetInvalidFileNameChars();
        // Trims both before and after replacement so leading or trailing spaces do not survive
        // into a path segment.
        var cleaned = new string(value.Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "unknown" : cleaned;
    }

    /// <summary>
    /// Null properties such as an absent RunFolder or Error are left out of the written JSON; the
    /// same options are used to read files back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
