using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Engine;

/// <summary>Whether the target must be read before apply so that deploy history can record prior definitions.</summary>
public static class PreDeployTargetSnapshot
{
    /// <summary>New tables and schemas have no prior definition that rollback restores.</summary>
    private static readonly HashSet<string> CreatesOnly = new(StringComparer.OrdinalIgnoreCase) { "table_create", "schema" };

    public static bool Required(IReadOnlyList<ManifestEntry> autoFiles) =>
        autoFiles.Any(m => !CreatesOnly.Contains(m.Purpose ?? ""));
}
