/*
 * Five difference categories; Add is the default value.
 */
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Models;

public enum DiffKind
{
    Add,
    Update,
    Extra,
    Ignored,
    Other,
}
