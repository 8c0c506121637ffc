/*
 * Exposes SQL Server connection checks through IConnectionTester: Kind reports the SqlServer
 * engine, and each method passes the connection info and cancellation token unchanged to the
 * matching SqlConnectionService call and returns its task.
 */
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;
using VelreRo.SchemaCompare.Engine.Abstractions;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer
{
    public sealed class SqlServerConnectionTester : IConnectionTester
    {
        public DbEngineKind Kind => DbEngineKind.SqlServer;

        public Task TestAsync(ConnectionInfo info, CancellationToken ct)
            => SqlConnectionService.TestAsync(info, ct);

        public Task<ConnectionProbe> ProbeAsync(ConnectionInfo info, CancellationToken ct)
            => SqlConnectionService.ProbeAsync(info, ct);

        /// <summary>
        /// Returns whatever ListUserDatabasesAsync yields, under the interface's method name.
        /// </summary>
        public Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionInfo info, CancellationToken ct)
            => SqlConnectionService.ListUserDatabasesAsync(info, ct);
    }
}
