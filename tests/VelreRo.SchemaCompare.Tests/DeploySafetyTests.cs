/*
 * Checks the deploy service's refusals and the dependency planner's blocking rule without a live
 * server. ApplyAutoScriptsAsync gets manifest entries whose verified SQL is missing, deletes rows
 * from a user table, or alters a database under a requested transaction. Each test then reads the
 * outcome's ApplyStatus and the error of its single failed script. GuardExecutable is called
 * directly to tell foreign-key referential clauses apart from real DML. DependencyResolver.Expand
 * is checked to carry a manual blocker up a chain of views.
 */
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Tests;

/// <summary>
/// Every one of these stops before a connection is opened: the target names a closed local port,
/// so a connection attempt would fail with another status.
/// </summary>
public class DeploySafetyTests
{
    /// <summary>
    /// Windows authentication, so the connection info needs no credentials.
    /// </summary>
    private static readonly ConnectionInfo ClosedPort = new() { Instance = "127.0.0.1", Port = 1, Auth = AuthMode.Windows, ConnectionTimeout = 1 };

    /// <summary>
    /// Every entry is Auto with order 1; only the file name and the verified SQL vary.
    /// </summary>
    private static ManifestEntry Entry(string fileName, string? sql) =>
        new() { Mode = "Auto", Order = 1, FileName = fileName, VerifiedSql = sql };

    [Theory]
    [InlineData(null, "Verified SQL missing")]
    [InlineData("DELETE FROM dbo.Orders;", "user-table DML")]
    public async Task Unverified_or_unsafe_script_fails_before_connecting(string? sql, string error)
    {
        var outcome = await new SqlServerDeployService().ApplyAutoScriptsAsync(
            ClosedPort, "SalesProd", new[] { Entry("auto_1.sql", sql) }, null, CancellationToken.None);

        // A missing or unsafe script yields status "Failed" and exactly one failed script whose
        // error contains the expected phrase.
        Assert.Equal("Failed", outcome.ApplyStatus);
        Assert.Contains(error, Assert.Single(outcome.FailedScripts).Error);
    }

    [Fact]
    public async Task Transaction_over_alter_database_is_refused_before_connecting()
    {
        var outcome = await new SqlServerDeployService().ApplyAutoScriptsAsync(
            ClosedPort, "SalesProd", new[] { Entry("auto_1.sql", "ALTER DATABASE CURRENT SET RECOVERY FULL;") },
            null, CancellationToken.None, wrapInTransaction: true);

        // This refusal has its own status, TransactionUnavailable, rather than Failed.
        Assert.Equal("TransactionUnavailable", outcome.ApplyStatus);
        Assert.Contains("ALTER/CREATE/DROP DATABASE cannot run in a user transaction", Assert.Single(outcome.FailedScripts).Error);
    }

    [Fact]
    public void Referential_actions_of_a_foreign_key_are_not_taken_for_dml()
    {
        // The ON DELETE and ON UPDATE clauses contain DML keywords, yet this must not throw, while
        // the plain UPDATE below must throw InvalidOperationException.
        AutoScriptSafety.GuardExecutable("ALTER TABLE [dbo].[Lines] ADD CONSTRAINT [FK_Lines_Orders] FOREIGN KEY ([OrderId])\n" +
            "REFERENCES [dbo].[Orders] ([Id]) ON DELETE CASCADE ON UPDATE NO ACTION;");
        Assert.Throws<InvalidOperationException>(() => AutoScriptSafety.GuardExecutable("UPDATE dbo.Orders SET Id = 1;"));
    }

    [Fact]
    public void File_after_a_blocked_predecessor_is_blocked_too()
    {
        var db = new DeployDatabaseScript { Database = "SalesProd" };
        // dbo.Base exists only as a manual file, so nothing that reads it can run automatically.
        db.ManualFiles.Add(new DeployManualFile { FileName = "manual_SalesProd__dbo.Base__type.sql", ObjectName = "[dbo].[Base]", Purpose = "type" });
        DeployAutoFile View(string name, string reads) => new()
        {
            FileName = $"auto_SalesProd__dbo.{name}__view.sql", FullPath = name, ObjectName = $"[dbo].[{name}]", Purpose = "view", Order = 120,
            Content = $"CREATE OR ALTER VIEW [dbo].[{name}] AS SELECT * FROM [dbo].[{reads}]"
        };
        // The chain is vTop reading vMid, which reads the manual Base.
        db.AutoFiles.Add(View("vMid", "Base"));
        db.AutoFiles.Add(View("vTop", "vMid"));
        var deploy = new DeployScriptResult();
        deploy.Databases.Add(db);

        // Only vTop is requested, and includeDependencies pulls in vMid; vMid is blocked by Base
        // and vTop by vMid, so nothing runs and both land in BlockedManual.
        var plan = DependencyResolver.Expand(null, deploy, new[] { "vTop" }, includeDependencies: true);

        Assert.Empty(plan.WillRun);
        Assert.Contains(plan.BlockedManual, i => i.ObjectName == "[dbo].[vTop]");
        Assert.Contains(plan.BlockedManual, i => i.ObjectName == "[dbo].[vMid]");
    }
}
