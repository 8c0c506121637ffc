namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

/// <summary>
/// Severity of a detected compatibility issue.
/// </summary>
public enum CompatibilitySeverity
{
    /// <summary>
    /// Blocking is listed first, as the most severe.
    /// </summary>
    Blocking,
    ManualRewrite,
    BehaviorChange,
    Deprecated,
    DiscontinuedOnTarget
}
