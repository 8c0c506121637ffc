using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>Turns a CompareDatabaseResult into SQL scripts on disk.</summary>
public interface IScriptGenerator
{
    DbEngineKind Kind { get; }

    /// <summary>Writes output under <paramref name="outDir"/>; <paramref name="generateSql"/> controls whether SQL is generated.</summary>
    ScriptGenerationResult Generate(
        CompareDatabaseResult compareResult,
        string srcInstance,
        string srcDb,
        string tgtInstance,
        string tgtDb,
        string outDir,
        bool generateSql);
}

/// <summary>
/// Manifest lists the scripts written under OutDir.
/// </summary>
public sealed class ScriptGenerationResult
{
    public List<ManifestEntry> Manifest { get; } = [];
    public string OutDir { get; set; } = "";
}
