namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

/// <summary>One compatibility rule that fired for one source object (or for the database).</summary>
public sealed class CompatibilityHit
{
    /// <summary>
    /// Every string defaults to empty rather than null, so report code can read any field without a
    /// null check.
    /// </summary>
    public string RuleId { get; set; } = "";
    public string Title { get; set; } = "";
    public CompatibilitySeverity Severity { get; set; }
    public string Category { get; set; } = "";
    public string ObjectKind { get; set; } = "";
    public string ObjectName { get; set; } = "";
    public string ObjectKey { get; set; } = "";
    public string Database { get; set; } = "";
    public string WhyItBreaks { get; set; } = "";
    public string DeployGuidance { get; set; } = "";
    public string LegacyExample { get; set; } = "";
    public string ModernExample { get; set; } = "";
    public string SourceLabel { get; set; } = "";
    public string TargetLabel { get; set; } = "";
}
