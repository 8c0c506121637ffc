using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using ConnectionInfo = VelreRo.SchemaCompare.Models.ConnectionInfo;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

/// <summary>Opens SMO servers over the connection string that ConnectionInfo builds.</summary>
internal static class SmoConnectionFactory
{
    public static Server Connect(ConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        var connection = new ServerConnection(new SqlConnection(info.BuildConnectionString()));
        // Connecting here makes a bad connection string or an unreachable server throw now, before
        // any Server is handed out.
        connection.Connect();
        return new Server(connection);
    }
}
