using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>One verified auto script listed by a trusted plan (path is relative under the run folder).</summary>
public sealed class TrustedDeployFile
{
    /// <summary>
    /// Copied from the manifest entry; nothing in the plan sorts by it.
    /// </summary>
    public int Order { get; set; }
    /// <summary>
    /// Stored with forward slashes; ResolveUnderRoot converts it back and confines it to the run
    /// folder.
    /// </summary>
    public string RelativePath { get; set; } = "";
    /// <summary>
    /// Lowercase hex of the file bytes, 64 characters, compared case-insensitively when applying.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public string Database { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Object { get; set; } = "";
    public string Purpose { get; set; } = "";
}

/// <summary>
/// Manifest written at compare time. Apply trusts this plan and verifies each auto script against
/// its recorded hash.
/// </summary>
public sealed class TrustedDeployPlan
{
    /// <summary>
    /// The plan always sits directly in the run folder root.
    /// </summary>
    public const string FileName = "_trusted_deploy_plan.json";
    /// <summary>
    /// LoadRequired accepts only an exact ordinal match of this string.
    /// </summary>
    public const string CurrentSchema = "VelreRo.TrustedDeployPlan.v1";

    public string SchemaVersion { get; set; } = CurrentSchema;
    public DeployEndpoint Source { get; set; } = new();
    public DeployEndpoint Target { get; set; } = new();
    /// <summary>Target databases covered by the compare.</summary>
    public List<string> TargetDatabases { get; set; } = new();
    /// <summary>Hash of the compare scope options.</summary>
    public string OptionsFingerprint { get; set; } = "";
    /// <summary>
    /// LoadRequired rejects a plan with no files.
    /// </summary>
    public List<TrustedDeployFile> Files { get; set; } = new();

    public static string PlanPath(string runFolder) => Path.Combine(runFolder, FileName);

    public static string HashFile(string path) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
    public static string HashText(string content) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content ?? ""))).ToLowerInvariant();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static void Write(string runFolder, TrustedDeployPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Directory.CreateDirectory(runFolder);
        // Overwrites any existing plan in the folder.
        File.WriteAllText(PlanPath(runFolder), JsonSerializer.Serialize(plan, JsonOptions));
    }

    public static TrustedDeployPlan LoadRequired(string runFolder)
    {
        if (string.IsNullOrWhiteSpace(runFolder) || !Directory.Exists(runFolder))
            throw new InvalidOperationException(
                "A compare run folder is required. Re-compare and regenerate scripts.");

        var path = PlanPath(runFolder);
        if (!File.Exists(path))
            throw new InvalidOperationException(
                "Trusted deploy plan is missing. Re-compare to regenerate auto scripts; legacy run folders " +
                "cannot be auto-applied.");

        // Malformed JSON surfaces as the serializer's own exception, while a JSON null reaches the
        // check below.
        var plan = JsonSerializer.Deserialize<TrustedDeployPlan>(File.ReadAllText(path), JsonOptions);
        if (plan == null || plan.Files.Count == 0)
            throw new InvalidOperationException("Trusted deploy plan is empty or corrupt. Re-compare and regenerate scripts.");
        if (!string.Equals(plan.SchemaVersion, CurrentSchema, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Unsupported trusted deploy plan schema '{plan.SchemaVersion}'.");
        return plan;
    }

    public static TrustedDeployPlan Create(
        string runFolder,
        ConnectionInfo source,
        ConnectionInfo target,
        IEnumerable<ManifestEntry> autoEntries,
        IReadOnlyList<string> targetDatabases,
        CompareOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        // Fixed once so every script path is checked against the same absolute root.
        var root = Path.GetFullPath(runFolder);
        var plan = new TrustedDeployPlan
        {
            Source = DeployEndpoint.From(source),
            Target = DeployEndpoint.From(target),
            TargetDatabases = targetDatabases
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            OptionsFingerprint = Fingerprint(options),
        };

        // Only Auto entries are recorded, and an entry whose file is missing is skipped without
        // error. A file outside the run folder makes ToRelativeUnderRoot throw, aborting the whole
        // plan.
        foreach (var e in autoEntries.Where(e => string.Equals(e.Mode, "Auto", StringComparison.OrdinalIgnoreCase)))
        {
            if (string.IsNullOrWhiteSpace(e.FilePath) || !File.Exists(e.FilePath))
                continue;

            var rel = ToRelativeUnderRoot(root, e.FilePath);
            plan.Files.Add(new TrustedDeployFile
            {
                RelativePath = rel.Replace('\\', '/'),
                Sha256 = HashFile(e.FilePath),
                Database = e.Database ?? "",
                FileName = e.FileName ?? Path.GetFileName(e.FilePath),
                Object = e.Object ?? "",
                Purpose = e.Purpose ?? "",
                Order = e.Order
            });
        }

        return plan;
    }

    /// <summary>Build a plan from compare output (primary path). Per-database target from generated files.</summary>
    public static TrustedDeployPlan CreateFromDeploy(
        string runFolder,
        ConnectionInfo source,
        ConnectionInfo target,
        DeployScriptResult deploy,
        IReadOnlyList<string>? targetDatabases = null)
    {
        // Flattens the per-database auto files into Auto manifest entries so Create can apply its
        // usual filtering.
        var entries = new List<ManifestEntry>();
        foreach (var db in deploy.Databases)
        {
            foreach (var af in db.AutoFiles)
            {
                entries.Add(new ManifestEntry
                {
                    Mode = "Auto",
                    Order = af.Order,
                    Database = db.Database,
                    FileName = af.FileName,
                    FilePath = af.FullPath,
                    Object = af.ObjectName,
                    Purpose = af.Purpose,
                });
            }
        }

        // An explicit list wins even when it is empty; otherwise the databases that produced
        // scripts are used. No options are passed on, so OptionsFingerprint ends up empty.
        var targets = targetDatabases ?? deploy.Databases
            .Select(d => d.Database)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .ToList();

        return Create(runFolder, source, target, entries, targets);
    }

    /// <summary>
    /// Check disk bytes against the plan and the confirmation preview, then bind each entry to the
    /// verified script text. Any mismatch fails closed.
    /// </summary>
    public static void BindVerifiedSql(
        TrustedDeployPlan plan,
        string runFolder,
        ConnectionInfo source,
        ConnectionInfo target,
        IList<ManifestEntry> autoManifest,
        IEnumerable<DeployAutoFile>? previewFiles = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Connections and target databases are checked before any file is read.
        AssertIdentity(plan, source, target, autoManifest.Select(m => m.Database));

        var root = Path.GetFullPath(runFolder);
        // Plan entries are looked up by FileName ignoring case; two entries whose names differ
        // only by case make ToDictionary throw.
        var byName = plan.Files.ToDictionary(f => f.FileName, StringComparer.OrdinalIgnoreCase);
        var previewByPath = (previewFiles ?? Array.Empty<DeployAutoFile>())
            .Where(f => !string.IsNullOrWhiteSpace(f.FullPath))
            .GroupBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var m in autoManifest)
        {
            if (!string.Equals(m.Mode, "Auto", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!byName.TryGetValue(m.FileName ?? "", out var trusted))
                throw new InvalidOperationException(
                    $"[{m.FileName}] is not in the trusted deploy plan. Re-compare and regenerate.");

            // The path comes from the plan, not from the manifest entry, so a manifest path cannot
            // redirect which file is read.
            var path = ResolveUnderRoot(root, trusted.RelativePath);
            if (!File.Exists(path))
                throw new InvalidOperationException($"Trusted script is missing: {trusted.RelativePath}");

            var diskHash = HashFile(path);
            if (!string.Equals(diskHash, trusted.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"[{m.FileName}] changed after compare. Hashes do not match. Re-compare to apply.");

            // The bytes are read again after hashing, and the BOM is stripped before the text is
            // used.
            var bytes = File.ReadAllBytes(path);
            var onDiskSql = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

            // The text shown for confirmation must be the same script that is on disk.
            if (previewByPath.TryGetValue(m.FilePath ?? path, out var preview)
                && !string.IsNullOrEmpty(preview.Content)
                && !string.Equals(HashText(preview.Content.TrimStart('\uFEFF')), HashText(onDiskSql),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"[{m.FileName}] confirmation preview differs from disk. Refusing to apply.");

            // The on-disk text goes through this check before anything is bound.
            AutoScriptSafety.GuardExecutable(onDiskSql);
            // Entries are bound in place as the loop goes, so a failure on a later entry leaves
            // earlier ones already carrying VerifiedSql.
            m.FilePath = path;
            m.VerifiedSql = onDiskSql;
        }
    }

    public static void AssertIdentity(
        TrustedDeployPlan plan,
        ConnectionInfo source,
        ConnectionInfo target,
        IEnumerable<string> applyDatabases)
    {
        if (!plan.Source.Matches(source))
            throw new InvalidOperationException(
                "Source connection does not match the compared source. Re-compare before Auto Deploy.");
        // The target uses MatchesServer rather than Matches; which databases are allowed is
        // checked separately against the set below.
        if (!plan.Target.MatchesServer(target))
            throw new InvalidOperationException(
                "Target instance does not match the compared target. Re-compare before Auto Deploy.");

        var allowed = new HashSet<string>(plan.TargetDatabases, StringComparer.OrdinalIgnoreCase);
        // If the plan lists no databases, the endpoint's own database is the fallback. If that is
        // blank too, the set stays empty and every database passes.
        if (allowed.Count == 0 && !string.IsNullOrWhiteSpace(plan.Target.Database))
            allowed.Add(plan.Target.Database);

        // Blank names are ignored, and the rest are trimmed and compared case-insensitively.
        foreach (var db in applyDatabases.Where(d => !string.IsNullOrWhiteSpace(d)))
        {
            if (allowed.Count > 0 && !allowed.Contains(db.Trim()))
                throw new InvalidOperationException(
                    $"Database [{db}] was not in the compared target set. Re-compare before Auto Deploy.");
        }
    }

    public static string ResolveUnderRoot(string runFolder, string relativePath)
    {
        // Any "..", even inside a name such as "a..b.sql", and any rooted path are refused before
        // resolving.
        if (string.IsNullOrWhiteSpace(relativePath)
            || relativePath.Contains("..", StringComparison.Ordinal)
            || Path.IsPathRooted(relativePath))
            throw new InvalidOperationException("Trusted plan contains a path outside the run folder.");

        // The trailing separator stops a sibling such as "C:\runs\r10" from passing as inside
        // "C:\runs\r1"; "scripts/01.sql" resolves to "C:\runs\r1\scripts\01.sql".
        var root = Path.GetFullPath(runFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(runFolder, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Trusted plan contains a path outside the run folder.");
        return full;
    }

    /// <summary>Confirmation handoff: source/target must match the compared database-set result.</summary>
    public static bool ConnectionsMatchCompared(CompareResult result, ConnectionInfo source, ConnectionInfo target)
    {
        // A null result or either endpoint missing counts as a mismatch rather than an error.
        if (result?.SourceEndpoint == null || result.TargetEndpoint == null)
            return false;
        if (!result.SourceEndpoint.Matches(source))
            return false;
        if (!result.TargetEndpoint.MatchesServer(target))
            return false;
        return true;
    }

    internal static string Fingerprint(CompareOptions? options)
    {
        // No options gives an empty fingerprint, and null or empty IncludeObjectTypes both become
        // "".
        if (options == null)
            return "";
        var types = options.IncludeObjectTypes == null || options.IncludeObjectTypes.Count == 0
            ? ""
            : string.Join(",", options.IncludeObjectTypes);
        // The values are joined with "|" in a fixed order, with booleans written as True or False.
        // Object types keep their enumeration order, so the same set listed in another order
        // hashes differently.
        return HashText(string.Join("|",
            options.IncludeDrops,
            options.ExcludeSchemas ?? "",
            options.ExcludeNamePatterns ?? "",
            options.IncludeSecurityPrincipals,
            types));
    }

    private static string ToRelativeUnderRoot(string rootFull, string filePath)
    {
        var full = Path.GetFullPath(filePath);
        var root = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Script '{filePath}' is not under the run folder.");
        // Returns the part after the root prefix, for example "scripts\01.sql"; Create then turns
        // backslashes into forward slashes.
        return full.Substring(root.Length);
    }
}
