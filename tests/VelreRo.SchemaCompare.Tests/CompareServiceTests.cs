using VelreRo.SchemaCompare.Engine;
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Tests;

/// <summary>
/// Compare, apply and rollback run end to end against TestProvider, with SalesDev always as the
/// source.
/// </summary>
public class CompareServiceTests
{
    /// <summary>
    /// SalesDev gets the source schema, and each named target gets TestProvider.Target's schema.
    /// </summary>
    private static TestProvider Provider(params string[] targets)
    {
        var provider = new TestProvider();
        provider.Databases["SalesDev"] = TestProvider.Source();
        foreach (var t in targets)
            provider.Databases[t] = TestProvider.Target(t);
        return provider;
    }

    [Fact]
    public async Task Compare_writes_scripts_manifest_plan_and_reports()
    {
        var provider = Provider("SalesProd");
        var output = TestProvider.NewFolder();

        var result = await provider.RunAsync(CompareMode.OneToOne, new[] { "SalesProd" }, null, new CompareOptions { OutputPath = output });

        Assert.True(result.Success, result.Error + result.Log);
        var files = Directory.GetFiles(result.RunFolder!).Select(Path.GetFileName).ToList();
        Assert.Equal(4, files.Count(f => f!.StartsWith("auto_")));
        Assert.Contains("_manifest.csv", files);
        Assert.Contains("_trusted_deploy_plan.json", files);
        Assert.Contains("_compatibility.md", files);
        Assert.Equal(2, files.Count(f => f!.EndsWith(".html")));
        var summary = Assert.Single(result.Summaries);
        // The four differences all script automatically. The run catalog splits them into three
        // added and one changed.
        Assert.Equal(4, summary.DifferenceCount);
        Assert.Equal(4, summary.AutoScripts);
        Assert.Equal(0, summary.ManualScripts);

        var listed = Assert.Single(RunCatalog.ListRuns(output));
        Assert.Equal(3, listed.AddedCount);
        Assert.Equal(1, listed.ChangedCount);
    }

    [Fact]
    public async Task Deleting_a_run_removes_only_schema_sync_folders()
    {
        var output = TestProvider.NewFolder();
        var result = await Provider("SalesProd").RunAsync(CompareMode.OneToOne, new[] { "SalesProd" }, null, new CompareOptions { OutputPath = output });
        var other = Directory.CreateDirectory(Path.Combine(output, "Keep")).FullName;

        // A folder not named as a schema-sync run throws and stays in place. A missing run folder
        // returns false instead.
        Assert.Throws<InvalidOperationException>(() => RunCatalog.DeleteRun(other));
        Assert.True(Directory.Exists(other));
        Assert.False(RunCatalog.DeleteRun(Path.Combine(output, "SchemaSync_missing")));
        Assert.True(RunCatalog.DeleteRun(result.RunFolder!));
        Assert.False(Directory.Exists(result.RunFolder));
        Assert.Empty(RunCatalog.ListRuns(output));
    }

    /// <summary>
    /// Text, JSON and YAML lists give the same two targets. The text form skips comment lines, and
    /// YAML reads only DestinationDatabases.
    /// </summary>
    [Theory]
    [InlineData("targets.txt", "SalesProd\n# comment\nSalesQa\n")]
    [InlineData("targets.json", "[\"SalesProd\", \"SalesQa\"]")]
    [InlineData("targets.yml", "DestinationDatabases:\n  - SalesProd\n  - SalesQa\nOther:\n  - SalesDev\n")]
    public async Task Destination_list_gives_one_subfolder_per_target(string fileName, string content)
    {
        var provider = Provider("SalesProd", "SalesQa");
        var output = TestProvider.NewFolder();
        var list = Path.Combine(output, fileName);
        File.WriteAllText(list, content);

        // The list file wins over the explicit target array, so "Ignored" is never compared.
        var result = await provider.RunAsync(CompareMode.OneToMany, new[] { "Ignored" }, list, new CompareOptions { OutputPath = output });

        Assert.True(result.Success, result.Error + result.Log);
        Assert.Equal(new[] { "SalesProd", "SalesQa" }, result.TargetDatabasesCompared);
        Assert.True(Directory.Exists(Path.Combine(result.RunFolder!, "SalesProd")));
        Assert.True(Directory.Exists(Path.Combine(result.RunFolder!, "SalesQa")));
        Assert.True(File.Exists(Path.Combine(result.RunFolder!, "_README_MULTI_DB_INDEX.txt")));
    }

    [Fact]
    public async Task Empty_destination_list_fails_the_run()
    {
        var output = TestProvider.NewFolder();
        var list = Path.Combine(output, "targets.txt");
        // A whitespace-only list counts as empty and fails the result rather than throwing.
        File.WriteAllText(list, "  \n");

        var result = await Provider("SalesProd").RunAsync(CompareMode.OneToMany, null, list, new CompareOptions { OutputPath = output });

        Assert.False(result.Success);
        Assert.Contains("Target database list file is empty", result.Error);
    }

    [Fact]
    public async Task Apply_during_compare_hands_verified_scripts_in_order_and_records_history()
    {
        var provider = Provider("SalesProd");
        var options = new CompareOptions { OutputPath = TestProvider.NewFolder(), Apply = true, BackupBeforeDeploy = true, BackupDirectory = "/var/backups" };

        var result = await provider.RunAsync(CompareMode.OneToOne, new[] { "SalesProd" }, null, options);

        Assert.True(result.Success, result.Error + result.Log);
        var (database, scripts) = Assert.Single(provider.Applied);
        Assert.Equal("SalesProd", database);
        // Scripts must reach the provider sorted by Order, each VerifiedSql equal to the file on
        // disk.
        Assert.Equal(scripts.OrderBy(s => s.Order).Select(s => s.FileName), scripts.Select(s => s.FileName));
        Assert.All(scripts, s => Assert.Equal(File.ReadAllText(s.FilePath), s.VerifiedSql));
        Assert.Equal("Applied", result.Summaries[0].ApplyStatus);
        Assert.True(File.Exists(Path.Combine(result.RunFolder!, "_deploy_report.csv")));
        Assert.Single(Directory.GetFiles(Path.Combine(result.RunFolder!, "history"), "deploy_*.json"));
    }

    [Fact]
    public async Task Failed_backup_blocks_apply()
    {
        var provider = Provider("SalesProd");
        // A failed backup applies nothing and shows up as one failed script carrying the backup
        // error.
        provider.BackupResult = DatabaseBackupResult.Fail("disk full");
        var options = new CompareOptions { OutputPath = TestProvider.NewFolder(), Apply = true, BackupBeforeDeploy = true, BackupDirectory = "/var/backups" };

        var result = await provider.RunAsync(CompareMode.OneToOne, new[] { "SalesProd" }, null, options);

        Assert.Empty(provider.Applied);
        var summary = Assert.Single(result.Summaries);
        Assert.Equal("BackupFailed", summary.ApplyStatus);
        Assert.Equal("disk full", Assert.Single(summary.FailedScripts).Error);
    }

    [Fact]
    public async Task Confirmed_apply_runs_only_the_selected_destination()
    {
        var provider = Provider("SalesProd", "SalesQa");
        var options = new CompareOptions { OutputPath = TestProvider.NewFolder() };
        var result = await provider.RunAsync(CompareMode.OneToMany, new[] { "SalesProd", "SalesQa" }, null, options);
        Assert.True(result.Success, result.Error + result.Log);

        var deploy = DeployScriptBuilder.Build(result.RunFolder!);
        var qaFiles = deploy.Databases.Single(d => d.Database == "SalesQa").AutoFiles.Select(f => f.FullPath);
        // Although the target connection names SalesProd, only SalesQa's files are passed, so
        // SalesProd reports Skipped.
        await new CompareService(provider).ApplyConfirmedAsync(TestProvider.Connection("SalesDev"), TestProvider.Connection("SalesProd"),
            result, deploy.FilterAutoFiles(qaFiles), options, null, CancellationToken.None);

        var (database, scripts) = Assert.Single(provider.Applied);
        Assert.Equal("SalesQa", database);
        Assert.Equal(4, scripts.Count);
        Assert.Equal("Skipped", result.Summaries.Single(s => s.TargetDatabase == "SalesProd").ApplyStatus);
        Assert.Equal("Applied", result.Summaries.Single(s => s.TargetDatabase == "SalesQa").ApplyStatus);
    }

    [Fact]
    public async Task Confirmed_apply_of_a_list_run_records_objects_for_rollback()
    {
        var provider = Provider("SalesProd", "SalesQa");
        var output = TestProvider.NewFolder();
        var list = Path.Combine(output, "targets.txt");
        File.WriteAllText(list, "SalesProd\nSalesQa\n");
        // A fresh project name keeps history from other runs out of ListForTarget.
        var options = new CompareOptions { OutputPath = output, ProjectName = Guid.NewGuid().ToString("N") };
        var result = await provider.RunAsync(CompareMode.OneToMany, null, list, options);
        Assert.True(result.Success, result.Error + result.Log);

        var deploy = DeployScriptBuilder.Build(result.RunFolder!);
        var autoFiles = deploy.Databases.SelectMany(d => d.AutoFiles).ToList();
        Assert.Equal(8, autoFiles.Count);
        // Each auto file must carry Purpose and ObjectName. The rollback check below finds its
        // statement by object.
        Assert.All(autoFiles, f => Assert.False(string.IsNullOrEmpty(f.Purpose) || string.IsNullOrEmpty(f.ObjectName), f.FileName));

        await new CompareService(provider).ApplyConfirmedAsync(TestProvider.Connection("SalesDev"), TestProvider.Connection("SalesProd"),
            result, deploy, options, null, CancellationToken.None);

        var record = Assert.Single(DeployHistoryStore.ListForTarget(options.ProjectName, "testsrv", "SalesQa"));
        var statement = Assert.Single(RollbackPlan.Build(record).Statements, s => s.Object == "[dbo].[vOrders]");
        Assert.Contains("DROP VIEW [dbo].[vOrders]", statement.Sql);
    }

    [Fact]
    public async Task Confirmed_apply_refuses_a_script_edited_after_compare()
    {
        var provider = Provider("SalesProd");
        var options = new CompareOptions { OutputPath = TestProvider.NewFolder() };
        var result = await provider.RunAsync(CompareMode.OneToOne, new[] { "SalesProd" }, null, options);
        var script = Directory.GetFiles(result.RunFolder!, "auto_*view.sql").First();
        // Even a comment-only edit changes the hash, and apply must refuse before any script runs.
        File.AppendAllText(script, "\r\n-- edited\r\n");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new CompareService(provider).ApplyConfirmedAsync(
            TestProvider.Connection("SalesDev"), TestProvider.Connection("SalesProd"), result,
            DeployScriptBuilder.Build(result.RunFolder!), options, null, CancellationToken.None));

        Assert.Contains("Hashes do not match", ex.Message);
        Assert.Empty(provider.Applied);
    }

    [Fact]
    public async Task Rollback_of_a_created_view_drops_it()
    {
        var provider = new TestProvider();
        var record = new DeployHistoryRecord { TargetDatabase = "SalesProd" };
        // ExistedOnTarget is unset, so the view counts as created by the deploy and rollback drops
        // it.
        record.Actions.Add(new DeployHistoryAction { Order = 1, Object = "[dbo].[vOrders]", Purpose = "view", Applied = true });

        var outcome = await new CompareService(provider).ApplyRollbackAsync(TestProvider.Connection("SalesProd"), "", record, null, CancellationToken.None);

        Assert.Equal("Applied", outcome.ApplyStatus);
        var (database, scripts) = Assert.Single(provider.Applied);
        Assert.Equal("SalesProd", database);
        Assert.Contains("DROP VIEW [dbo].[vOrders]", Assert.Single(scripts).VerifiedSql);
    }

    [Fact]
    public async Task Rollback_restores_a_commented_module_first_in_its_batch_and_drops_a_database_trigger()
    {
        var provider = new TestProvider();
        var record = new DeployHistoryRecord { TargetDatabase = "SalesProd" };
        record.Actions.Add(new DeployHistoryAction { Order = 1, Object = "[dbo].[vTotals]", Purpose = "view", Applied = true, ExistedOnTarget = true,
            PriorCreateDdl = "-- Totals for the dashboard\nCREATE VIEW [dbo].[vTotals] AS SELECT 1 AS Total" });
        record.Actions.Add(new DeployHistoryAction { Order = 2, Object = "[trAudit]", Purpose = "db_trigger", Applied = true });

        var outcome = await new CompareService(provider).ApplyRollbackAsync(TestProvider.Connection("SalesProd"), "", record, null, CancellationToken.None);

        Assert.Equal("Applied", outcome.ApplyStatus);
        var scripts = Assert.Single(provider.Applied).Scripts;
        // The trigger, deployed second, is undone first, and its drop is guarded by a sys.triggers
        // lookup.
        Assert.Contains("DROP TRIGGER [trAudit] ON DATABASE", scripts[0].VerifiedSql);
        Assert.Contains("sys.triggers WHERE name = N'trAudit'", scripts[0].VerifiedSql);
        var restore = SqlServerDeployService.SplitGoBatches(scripts[1].VerifiedSql!).Single(b => b.Contains("vTotals"));
        // Comment lines are stripped first, so the prior DDL's leading comment may stay, but
        // CREATE must become CREATE OR ALTER.
        Assert.StartsWith("CREATE OR ALTER VIEW [dbo].[vTotals]", string.Join("\n", restore.Split('\n').Where(l => !l.TrimStart().StartsWith("--"))).Trim());
    }

    [Fact]
    public async Task Rollback_with_only_manual_actions_has_nothing_to_apply()
    {
        var provider = new TestProvider();
        var record = new DeployHistoryRecord { TargetDatabase = "SalesProd" };
        // table_create counts as a manual action, so no script is produced.
        record.Actions.Add(new DeployHistoryAction { Order = 1, Object = "[dbo].[Orders]", Purpose = "table_create", Applied = true });

        var outcome = await new CompareService(provider).ApplyRollbackAsync(TestProvider.Connection("SalesProd"), "SalesProd", record, null, CancellationToken.None);

        Assert.Equal("NothingToApply", outcome.ApplyStatus);
        Assert.Empty(provider.Applied);
    }

    [Fact]
    public async Task Backup_history_gives_one_report_per_database_even_when_a_lookup_fails()
    {
        var provider = new TestProvider
        {
            BackupSets = db => db == "Broken"
                ? throw new InvalidOperationException("msdb unreachable")
                : new[] { new BackupSetRow { DatabaseName = db, Type = "D", BackupFinishUtc = DateTime.UtcNow.AddHours(-1), SoftwareVendorId = 4608 } }
        };

        var reports = await new CompareService(provider).GetBackupHistoryAsync(
            TestProvider.Connection("master"), new[] { " Sales", "sales", "", "Broken" }, CancellationToken.None);

        Assert.Equal(2, reports.Count);
        Assert.Equal("Sales", reports[0].Database);
        Assert.True(reports[0].HasSystemGeneratedFull);
        Assert.False(reports[1].LookupSucceeded);
        Assert.Equal("msdb unreachable", reports[1].LookupError);
    }
}
