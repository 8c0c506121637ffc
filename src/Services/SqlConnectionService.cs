using Microsoft.Data.SqlClient;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>Connection checks and server look-ups over SqlClient; errors are SqlClient's own.</summary>
public static class SqlConnectionService
{
    public static async Task TestAsync(ConnectionInfo info, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Connects to info.Database itself, unlike ListUserDatabasesAsync, which uses the default
        // connection string.
        await using var conn = new SqlConnection(info.BuildConnectionString(info.Database));
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1;";
        await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }

    public static async Task<ConnectionProbe> ProbeAsync(ConnectionInfo info, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        await using var conn = new SqlConnection(info.BuildConnectionString(info.Database));
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT @@VERSION, CAST(SERVERPROPERTY('EngineEdition') AS int);";
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // The SELECT has no FROM, so exactly one row comes back.
        await r.ReadAsync(ct).ConfigureAwait(false);
        var version = r.IsDBNull(0) ? "" : r.GetString(0);
        // Engine editions 5 (SQL Database) and 8 (Managed Instance) are Azure SQL.
        var isAzure = !r.IsDBNull(1) && r.GetInt32(1) is 5 or 8;
        var (engineMajor, productYear) = SqlVersionInspector.ParseEngine(version, isAzure);
        return new ConnectionProbe
        {
            VersionText = version,
            IsAzureSql = isAzure,
            EngineMajor = engineMajor,
            ProductYear = productYear
        };
    }

    /// <summary>Online user databases (system databases left out), sorted by name.</summary>
    public static async Task<IReadOnlyList<string>> ListUserDatabasesAsync(ConnectionInfo info, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(info);
        await using var conn = new SqlConnection(info.BuildConnectionString());
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // database_id 1 to 4 are master, tempdb, model and msdb. Offline, restoring and recovering
        // databases are also left out.
        cmd.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = N'ONLINE' ORDER BY name;";
        var list = new List<string>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            list.Add(r.GetString(0));
        return list;
    }
}
