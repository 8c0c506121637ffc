/*
 * One rollback step: the object it undoes, its guarded SQL and its kind.
 */
namespace VelreRo.SchemaCompare.Services;

public sealed class RollbackStatement
{
    public string Object { get; init; } = "";
    public string Sql { get; init; } = "";
    public RollbackKind Kind { get; init; }
}
