namespace VelreRo.SchemaCompare.Engine;

/// <summary>
/// Database engines the compare/sync flow can target.
/// </summary>
public enum DbEngineKind
{
    /// <summary>
    /// Values match DbEngineProviderFactory providers one to one.
    /// </summary>
    SqlServer,
    PostgreSql,
    Oracle,
    MySql,
}
