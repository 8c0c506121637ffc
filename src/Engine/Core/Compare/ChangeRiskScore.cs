/*
 * Init-only holder pairing a change risk level with Reason and CabCopy text, both defaulting to
 * empty.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public sealed class ChangeRiskScore
{
    public ChangeRiskLevel Level { get; init; }
    public string Reason { get; init; } = "";
    public string CabCopy { get; init; } = "";
}
