/*
 * One planned schema change: its position, its ChangeMode, the object it touches, a category
 * string, and the SQL text to run along with a risk note.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Differences;

public sealed class SchemaChangeRecord
{
    public int Order { get; set; }
    public ChangeMode Mode { get; set; }
    public string ObjectDisplay { get; set; } = "";
    public string ObjectKeySafe { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Sql { get; set; } = "";
    public string RiskNote { get; set; } = "";
}
