/*
 * Three diff operations; Equal is the default value.
 */
namespace VelreRo.SchemaCompare.Services;

public enum DiffOperation
{
    Equal,
    Delete,
    Insert,
}
