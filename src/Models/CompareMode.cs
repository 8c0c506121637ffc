/*
 * Two compare modes; OneToOne is the default value.
 */
namespace VelreRo.SchemaCompare.Models;

public enum CompareMode
{
    OneToOne,
    OneToMany,
}
