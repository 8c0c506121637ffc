using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// A past run under an output root (a folder named <c>SchemaSync_*</c>).
/// Counts/instances/apply status are parsed from plain-text deliverables (HTML report, CSVs, folder name);
/// no SQL execution.
/// </summary>
public sealed class CompareRunEntry
{
    public string FolderPath { get; init; } = "";
    public string FolderName { get; init; } = "";
    /// <summary>
    /// Taken from the folder-name stamp, or from the folder creation time when the stamp cannot be
    /// read.
    /// </summary>
    public DateTime? RunTimeLocal { get; init; }
    public string SourceInstance { get; init; } = "";
    public string TargetInstance { get; init; } = "";
    public string Targets { get; init; } = "";
    public int AddedCount { get; init; }
    public int ChangedCount { get; init; }
    /// <summary>
    /// The report's "Extra on target" count.
    /// </summary>
    public int RemovedCount { get; init; }
    /// <summary>
    /// Either one status value or several distinct ones joined with '/'.
    /// </summary>
    public string ApplyStatus { get; init; } = "Not applied";
    public string VerifyStatus { get; init; } = "";
    public string? ReportPath { get; init; }
    /// <summary>
    /// Parsed from the folder name only; null when the name does not match the pattern.
    /// </summary>
    public ConnectionInfo? SourceConnection { get; init; }
    public ConnectionInfo? TargetConnection { get; init; }
}
