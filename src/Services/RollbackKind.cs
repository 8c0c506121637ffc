namespace VelreRo.SchemaCompare.Services;

/// <summary>How rollback SQL for a script was derived.</summary>
public enum RollbackKind
{
    /// <summary>No rollback SQL.</summary>
    None,
    RestoreDefinition,
    /// <summary>
    /// DropCreated undoes a created object by dropping it.
    /// </summary>
    DropCreated,
    Manual
}
