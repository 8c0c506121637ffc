/*
 * Key role of an index; None is the default value.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

public enum IndexKeyType
{
    None,
    PrimaryKey,
    UniqueKey
}
