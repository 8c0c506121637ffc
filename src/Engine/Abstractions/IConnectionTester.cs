using VelreRo.SchemaCompare.Engine.Core.Models;
using ConnectionInfo = VelreRo.SchemaCompare.Models.ConnectionInfo;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>Engine-specific connection verification.</summary>
public interface IConnectionTester
{
    /// <summary>
    /// Engine this tester serves, matched against its provider's Kind.
    /// </summary>
    DbEngineKind Kind { get; }

    /// <summary>Throws if the database cannot be reached with the supplied credentials/endpoint.</summary>
    Task TestAsync(ConnectionInfo info, CancellationToken ct);

    /// <summary>Probes reachability of the endpoint.</summary>
    Task<VelreRo.SchemaCompare.Services.ConnectionProbe> ProbeAsync(ConnectionInfo info, CancellationToken ct);

    /// <summary>Lists the databases on the server.</summary>
    Task<IReadOnlyList<string>> ListDatabasesAsync(ConnectionInfo info, CancellationToken ct);
}
