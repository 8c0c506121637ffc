/*
 * Test double that serves as engine provider, schema reader and deploy service at once, so
 * CompareService runs against models built in memory. RunAsync starts a CompareService over this
 * provider with fixed SalesDev and SalesProd connections. Read answers from Databases, and
 * ApplyAutoScriptsAsync only records its input in Applied. Tests fill Databases, for example with
 * Source and Target, before calling RunAsync, and may set BackupResult and BackupSets to steer the
 * backup calls.
 */
using VelreRo.SchemaCompare.Engine;
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Tests;

/// <summary>
/// Provider for CompareService: models built in the test stand for the databases, the real SQL
/// Server script generator writes the scripts, and the deploy service records what it is handed.
/// </summary>
internal sealed class TestProvider : IDbEngineProvider, ISchemaReader, IDeployService
{
    /// <summary>
    /// Keys ignore case, so a lookup for "salesdev" finds a model stored as "SalesDev".
    /// </summary>
    public Dictionary<string, DatabaseModel> Databases { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each apply call adds the database name and a copy of the manifest taken with ToList, so
    /// later changes to the caller's list leave the record unchanged.
    /// </summary>
    public List<(string Database, List<ManifestEntry> Scripts)> Applied { get; } = new();
    /// <summary>
    /// When this is null, backups report success with the request's DiskPath.
    /// </summary>
    public DatabaseBackupResult? BackupResult { get; set; }
    /// <summary>
    /// By default every database has no backup sets; tests replace the delegate to return rows per
    /// database name.
    /// </summary>
    public Func<string, IReadOnlyList<BackupSetRow>> BackupSets { get; set; } = _ => Array.Empty<BackupSetRow>();

    public DbEngineKind Kind => DbEngineKind.SqlServer;
    public bool IsSupported => true;
    public string DisplayName => "test";
    public ISchemaReader Reader => this;
    public IScriptGenerator ScriptGenerator { get; } = new SqlServerScriptGenerator();
    public IDeployService DeployService => this;
    /// <summary>
    /// Throws on access, so any code path that tests connections fails here.
    /// </summary>
    public IConnectionTester ConnectionTester => throw new NotSupportedException();

    /// <summary>
    /// The source and target names are fixed, so Databases needs entries under SalesDev and
    /// SalesProd, in any casing.
    /// </summary>
    public Task<CompareResult> RunAsync(CompareMode mode, IReadOnlyList<string>? targets, string? listFile, CompareOptions options) =>
        new CompareService(this).RunAsync(Connection("SalesDev"), Connection("SalesProd"), mode, targets, listFile,
            options, null, CancellationToken.None);

    /// <summary>
    /// The connection, schema exclusions, type filters and progress are ignored; the stored
    /// instance itself is returned, and an unknown name throws.
    /// </summary>
    public DatabaseModel Read(ConnectionInfo info, string database, IReadOnlyList<string> excludeSchemas,
        IReadOnlyList<string> includeObjectTypes, IProgress<string>? progress, CancellationToken ct) =>
        Databases.TryGetValue(database, out var model) ? model : throw new InvalidOperationException($"Database '{database}' not found.");

    public void Refresh(ConnectionInfo info, string database) { }

    public Task<DeployOutcome> ApplyAutoScriptsAsync(ConnectionInfo target, string database,
        IReadOnlyList<ManifestEntry> autoManifest, IProgress<string>? progress, CancellationToken ct,
        bool wrapInTransaction = false, bool allowNonTransactionalApply = false)
    {
        // Both transaction flags are ignored; AppliedCount always equals the manifest count.
        Applied.Add((database, autoManifest.ToList()));
        return Task.FromResult(new DeployOutcome { AppliedCount = autoManifest.Count, ApplyStatus = "Applied" });
    }

    public Task<DatabaseBackupResult> BackupDatabaseAsync(ConnectionInfo target, string database,
        DatabaseBackupRequest request, IProgress<string>? progress, CancellationToken ct) =>
        Task.FromResult(BackupResult ?? DatabaseBackupResult.Ok(request.DiskPath));

    public Task<IReadOnlyList<BackupSetRow>> ListBackupSetsAsync(ConnectionInfo target, string database, CancellationToken ct) =>
        Task.FromResult(BackupSets(database));

    /// <summary>
    /// Runs once, before the type is first used, so deploy history goes to a fresh temporary
    /// folder.
    /// </summary>
    static TestProvider() => DeployHistoryStore.HistoryDirOverride = NewFolder();

    /// <summary>
    /// The GUID in "N" format has 32 hex digits and no hyphens, so each call gets its own subfolder
    /// under vr-tests.
    /// </summary>
    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vr-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static ConnectionInfo Connection(string database) =>
        new() { Instance = "testsrv", Database = database, Auth = AuthMode.Windows };

    /// <summary>Source: a table, a view and a procedure, and a view that the target holds in another form.</summary>
    public static DatabaseModel Source(string name = "SalesDev")
    {
        var db = Model(name);
        var table = new TableModel
        {
            Schema = "dbo",
            Name = "Orders",
            CanonicalDefinition = "CREATE TABLE [dbo].[Orders]([Id] [int] NOT NULL)",
            CreateDdl = "CREATE TABLE [dbo].[Orders]([Id] [int] NOT NULL)",
            CreateDdlWithoutFks = "CREATE TABLE [dbo].[Orders]([Id] [int] NOT NULL)"
        };
        table.Columns.Add(new ColumnModel { Name = "Id", DataTypeName = "int" });
        // Stored under the model's own Key, the same way Add stores routines.
        db.Tables[table.Key] = table;
        Add(db.Views, "vOrders", "CREATE VIEW [dbo].[vOrders] AS SELECT Id FROM dbo.Orders");
        // Differs from the target only in the selected value, 2 here and 1 there, so vTotals
        // exists on both sides with different definitions.
        Add(db.Views, "vTotals", "CREATE VIEW [dbo].[vTotals] AS SELECT 2 AS Total");
        Add(db.Procedures, "GetOrders", "CREATE PROCEDURE [dbo].[GetOrders] AS SELECT Id FROM dbo.Orders");
        return db;
    }

    /// <summary>Target: only the changed view.</summary>
    public static DatabaseModel Target(string name = "SalesProd")
    {
        var db = Model(name);
        Add(db.Views, "vTotals", "CREATE VIEW [dbo].[vTotals] AS SELECT 1 AS Total");
        return db;
    }

    public static DatabaseModel Model(string name) => new()
    {
        Name = name,
        ServerName = "testsrv",
        ServerVersion = "16.0.1000.6",
        EngineKind = DbEngineKind.SqlServer
    };

    public static void Add(Dictionary<string, RoutineModel> into, string name, string ddl)
    {
        var m = new RoutineModel { Schema = "dbo", Name = name, CanonicalDefinition = ddl, CreateDdl = ddl };
        // The indexer replaces an existing entry with the same Key instead of throwing.
        into[m.Key] = m;
    }
}
