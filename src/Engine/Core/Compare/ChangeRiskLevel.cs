/*
 * Three-level risk rating with values ordered Low, Medium, High.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public enum ChangeRiskLevel
{
    Low,
    Medium,
    High
}
