namespace VelreRo.SchemaCompare.Engine.Providers.Oracle;

using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;

public sealed class OracleEngineProvider : IDbEngineProvider
{
    private const string Message = "Oracle schema compare is planned for a future release.";
    public DbEngineKind Kind => DbEngineKind.Oracle;
    public bool IsSupported => false;
    public string DisplayName => "Oracle";
    /// <summary>
    /// All four service accessors throw NotSupportedException with the shared message as soon as
    /// they are read.
    /// </summary>
    public ISchemaReader Reader => throw new NotSupportedException(Message);
    public IScriptGenerator ScriptGenerator => throw new NotSupportedException(Message);
    public IDeployService DeployService => throw new NotSupportedException(Message);
    public IConnectionTester ConnectionTester => throw new NotSupportedException(Message);
}
