/*
 * Two change modes; Auto is the default value.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Differences;

public enum ChangeMode
{
    Auto,
    Manual
}
