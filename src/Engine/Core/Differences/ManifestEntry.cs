/*
 * Flat record for one generated script file: where it sits in order and phase, which database and
 * object it targets, where the file is written, and how many changes it holds.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Differences;

public sealed class ManifestEntry
{
    public int Order { get; set; }
    public string Phase { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Database { get; set; } = "";
    public string RelativeFolder { get; set; } = "";
    public string Object { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int ChangeCount { get; set; }
    public string? VerifiedSql { get; set; }
    public bool RequiresReview { get; set; }
    /// <summary>
    /// Blockers and Prerequisites are getter-only lists created with the entry, so they are never
    /// null and are filled by adding items rather than by assignment.
    /// </summary>
    public List<string> Blockers { get; } = new();
    public List<string> Prerequisites { get; } = new();
}
