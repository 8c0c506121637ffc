namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>
/// One implementation of a target database engine. Lets the rest of the app
/// treat SQL Server, MySQL, PostgreSQL, and Oracle as interchangeable backends.
/// </summary>
public interface IDbEngineProvider
{
    /// <summary>
    /// Key that DbEngineProviderFactory.Create matches on, so each kind should have one provider.
    /// </summary>
    DbEngineKind Kind { get; }
    bool IsSupported { get; }
    string DisplayName { get; }
    /// <summary>
    /// Each component reports its own Kind, which should match this provider's Kind.
    /// </summary>
    ISchemaReader Reader { get; }
    IScriptGenerator ScriptGenerator { get; }
    IDeployService DeployService { get; }
    IConnectionTester ConnectionTester { get; }
}
