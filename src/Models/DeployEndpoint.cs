/*
 * Records the server and database a deploy points at, taken from a ConnectionInfo, and later
 * checks whether another ConnectionInfo points at the same place; both parts compare without
 * regard to case, and a non-blank database override, trimmed, replaces the connection's own
 * database.
 */
namespace VelreRo.SchemaCompare.Models;

/// <summary>Server and database pair that identifies a deploy endpoint.</summary>
public sealed class DeployEndpoint
{
    public string DataSource { get; set; } = "";
    public string Database { get; set; } = "";

    public static DeployEndpoint From(ConnectionInfo info, string? databaseOverride = null)
    {
        return new DeployEndpoint
        {
            DataSource = info.BuildDataSource() ?? "",
            Database = string.IsNullOrWhiteSpace(databaseOverride) ? info.Database ?? "" : databaseOverride.Trim()
        };
    }

    /// <summary>
    /// Compares against BuildDataSource, so the port counts: Instance "db01" with Port 1444 yields
    /// "db01,1444", which does not match a stored "db01".
    /// </summary>
    public bool MatchesServer(ConnectionInfo info) =>
        string.Equals(DataSource, info.BuildDataSource(), StringComparison.OrdinalIgnoreCase);

    public bool Matches(ConnectionInfo info, string? databaseOverride = null)
    {
        var db = string.IsNullOrWhiteSpace(databaseOverride) ? info.Database : databaseOverride.Trim();
        return MatchesServer(info) && string.Equals(Database, db ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
