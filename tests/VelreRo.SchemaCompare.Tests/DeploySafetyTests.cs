using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Tests;

/// <summary>
/// Every one of these stops before a connection is opened: the target names a closed local port,
/// so a connection attempt would fail with another status.
/// </summary>
public class DeploySafetyTests
{
    private static readonly ConnectionInfo ClosedPort = new() { Instance = "127.0.0.1", Port = 1, Auth = AuthMode.Windows, ConnectionTimeout = 1 };

    private static ManifestEntry Entry(string fileName, string? sql) =>
        new() { Mode = "Auto", Order = 1, FileName = fileName, VerifiedSql = sql };

    [Theory]
    [InlineData(null, "Verified SQL missing")]
    [InlineData("DELETE FROM dbo.Orders;", "user-table DML")]
    public async Task Unverified_or_unsafe_script_fails_before_connecting(string? sql, string error)
    {
        var outcome = await new SqlServerDeployService().ApplyAutoScriptsAsync(
            ClosedPort, "SalesProd", new[] { Entry("auto_1.sql", sql) }, null, CancellationToken.None);

        Assert.Equal("Failed", outcome.ApplyStatus);
        Assert.Contains(error, Assert.Single(outcome.FailedScripts).Error);
    }

    [Fact]
    public async Task Transaction_over_alter_database_is_refused_before_connecting()
    {
        var outcome = await new SqlServerDeployService().ApplyAutoScriptsAsync(
            ClosedPort, "SalesProd", new[] { Entry("auto_1.sql", "ALTER DATABASE CURRENT SET RECOVERY FULL;") },
            null, CancellationToken.None, wrapInTransaction: true);

        Assert.Equal("TransactionUnavailable", outcome.ApplyStatus);
        Assert.Contains("ALTER/CREATE/DROP DATABASE cannot run in a user transaction", Assert.Single(outcome.FailedScripts).Error);
    }
}
