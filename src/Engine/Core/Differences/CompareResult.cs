/*
 * Plain containers for comparison output: a CompareDatabaseResult pairs one database name with its
 * SchemaDifference rows, which are string-only status records, and its list of SchemaChangeRecord
 * items.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Differences;

public sealed class SchemaDifference
{
    public string Database { get; set; } = "";
    public string ObjectType { get; set; } = "";
    public string ObjectName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Details { get; set; } = "";
}

public sealed class CompareDatabaseResult
{
    public string Database { get; set; } = "";
    public List<SchemaDifference> Differences { get; } = new();
    public List<SchemaChangeRecord> Changes { get; } = new();
}
