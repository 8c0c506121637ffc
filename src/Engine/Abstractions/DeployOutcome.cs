using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>
/// Result of applying auto-run scripts to a target DB. Engine-agnostic so the same outcome shape
/// is returned regardless of the underlying database.
/// </summary>
public sealed class DeployOutcome
{
    /// <summary>
    /// Counts scripts that succeeded; failures are recorded separately in FailedScripts.
    /// </summary>
    public int AppliedCount { get; set; }
    public List<DeployFailureRecord> FailedScripts { get; } = [];
    public string ApplyStatus { get; set; } = "";
}

/// <summary>One script that failed during apply, with its error.</summary>
public sealed class DeployFailureRecord
{
    public string FileName { get; set; } = "";
    public string Error { get; set; } = "";
}
