/*
 * Registers SQL Server as a supported engine and exposes one instance each of its schema reader,
 * script generator, deploy service and connection tester, created once per provider.
 */
using VelreRo.SchemaCompare.Engine.Abstractions;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

public sealed class SqlServerEngineProvider : IDbEngineProvider
{
    public DbEngineKind Kind => DbEngineKind.SqlServer;
    public bool IsSupported => true;
    public string DisplayName => "SQL Server";
    public ISchemaReader Reader { get; } = new SqlServerSmoReader();
    public IScriptGenerator ScriptGenerator { get; } = new SqlServerScriptGenerator();
    public IDeployService DeployService { get; } = new SqlServerDeployService();
    public IConnectionTester ConnectionTester { get; } = new SqlServerConnectionTester();
}
