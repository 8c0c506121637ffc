/*
 * Checks how the comparer chooses between automatic and manual changes, and what the generated SQL
 * scripts contain. OrdersModel builds a one-table model, and Compare returns changes that carry a
 * category and a mode. A full run through TestProvider writes script files into a run folder.
 * Those files are split into GO batches so the CREATE OR ALTER batch can be inspected.
 * WriteChangeScripts is called directly to see how an Auto and a Manual change to the same object
 * become files.
 */
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Tests;

public class ScriptGenerationTests
{
    /// <summary>One table dbo.Orders whose only column is the given one, as its primary key when asked.</summary>
    private static DatabaseModel OrdersModel(string name, ColumnModel column, bool primaryKey = false)
    {
        var db = TestProvider.Model(name);
        var table = new TableModel { Schema = "dbo", Name = "Orders", CanonicalDefinition = column.TypeNullString };
        table.Columns.Add(column);
        if (primaryKey)
        {
            // The key's CanonicalDefinition and DDL are the same in both models, so only the
            // column type differs; the DDL always names [Id].
            var pk = new IndexModel { Name = "PK_Orders", IndexKeyType = IndexKeyType.PrimaryKey, CanonicalDefinition = "PK",
                CreateDdl = "ALTER TABLE [dbo].[Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY ([Id])" };
            pk.ColumnNames.Add(column.Name);
            table.Indexes.Add(pk);
        }
        db.Tables[table.Key] = table;
        return db;
    }

    [Fact]
    public void Decimal_change_that_loses_integer_digits_is_manual()
    {
        // Precision 10 and scale 4 leave 6 integer digits, against 8 in the target's 10,2. Moving
        // to the source loses 2 integer digits, so the single change is a column_update marked
        // Manual.
        var source = OrdersModel("SalesDev", new ColumnModel { Name = "Amount", DataTypeName = "decimal", Precision = 10, Scale = 4 });
        var target = OrdersModel("SalesProd", new ColumnModel { Name = "Amount", DataTypeName = "decimal", Precision = 10, Scale = 2 });

        var change = Assert.Single(new SchemaComparer().Compare(source, target).Changes);

        Assert.Equal("column_update", change.Category);
        Assert.Equal(ChangeMode.Manual, change.Mode);
    }

    [Fact]
    public void Pk_type_change_is_merged_only_for_selected_and_not_ignored_tables()
    {
        var source = OrdersModel("SalesDev", new ColumnModel { Name = "Id", DataTypeName = "bigint" }, primaryKey: true);
        var target = OrdersModel("SalesProd", new ColumnModel { Name = "Id", DataTypeName = "int" }, primaryKey: true);
        static int Merged(CompareDatabaseResult r) => r.Changes.Count(c => c.Category == "pk_datatype_change");

        // The merged PK-type change appears in a full compare but not when only "Views" is
        // compared, nor when an ignore pattern names dbo.Orders.
        Assert.Equal(1, Merged(new SchemaComparer().Compare(source, target)));
        Assert.Equal(0, Merged(new SchemaComparer().Compare(source, target, new[] { "Views" })));
        var ignoring = new SchemaComparer(ignore: new CompareIgnoreOptions { NamePatterns = new[] { "dbo.Orders" } });
        Assert.Equal(0, Merged(ignoring.Compare(source, target)));
    }

    [Fact]
    public async Task Module_scripts_keep_the_whole_body_with_the_create_first_in_its_batch()
    {
        var provider = new TestProvider();
        var source = TestProvider.Source();
        // Recalc turns ANSI_WARNINGS off inside its body, and Cleanup drops a temp table.
        TestProvider.Add(source.Procedures, "Recalc", "CREATE PROCEDURE [dbo].[Recalc] AS\nBEGIN\n    SET ANSI_WARNINGS OFF;\n    SELECT 1 AS Done;\nEND");
        TestProvider.Add(source.Procedures, "Cleanup", "CREATE PROCEDURE [dbo].[Cleanup] AS\nDROP TABLE #work;");
        source.Tables["dbo.Orders"].Triggers.Add(new TriggerModel
        {
            Name = "trOrders",
            CreateDdl = "CREATE TRIGGER [dbo].[trOrders] ON [dbo].[Orders] AFTER INSERT AS\nBEGIN\nEXEC dbo.GetOrders;\nSELECT 2 AS Logged;\nEND"
        });
        provider.Databases["SalesDev"] = source;
        provider.Databases["SalesProd"] = TestProvider.Target();

        var result = await provider.RunAsync(CompareMode.OneToOne, new[] { "SalesProd" }, null, new CompareOptions { OutputPath = TestProvider.NewFolder() });

        Assert.True(result.Success, result.Error + result.Log);
        // Script expects exactly one file matching the wildcard in the run folder; Single throws
        // on none or several.
        string Script(string pattern) => File.ReadAllText(Directory.GetFiles(result.RunFolder!, pattern).Single());
        // Takes the single batch that holds CREATE OR ALTER and drops comment lines, so the
        // assertions see only the statement.
        string CreateBatch(string script) => string.Join("\n", SqlServerDeployService.SplitGoBatches(script)
            .Single(b => b.Contains("CREATE OR ALTER")).Split('\n').Where(l => !l.TrimStart().StartsWith("--"))).Trim();
        // Recalc goes to an auto file, and its body keeps the SELECT after the SET ANSI_WARNINGS
        // OFF.
        Assert.Contains("SELECT 1 AS Done;", CreateBatch(Script("auto_*Recalc*")));
        // Cleanup goes to a manual file with no BEGIN TRY wrapper, and its CREATE OR ALTER opens
        // its batch, as T-SQL requires for a procedure.
        var cleanup = Script("manual_*Cleanup*");
        Assert.DoesNotContain("BEGIN TRY", cleanup);
        Assert.StartsWith("CREATE OR ALTER PROCEDURE [dbo].[Cleanup]", CreateBatch(cleanup));
        // The trigger keeps the EXEC inside its body and still ends with END.
        var trigger = CreateBatch(Script("auto_*Orders__trigger*"));
        Assert.Contains("EXEC dbo.GetOrders;", trigger);
        Assert.EndsWith("END", trigger);
    }

    [Fact]
    public void Auto_group_forced_to_manual_keeps_its_own_file_beside_the_manual_group()
    {
        var folder = TestProvider.NewFolder();
        SchemaChangeRecord Trigger(ChangeMode mode, string name, string body) => new()
        {
            Mode = mode, ObjectDisplay = "[dbo].[Orders]", ObjectKeySafe = "dbo.Orders", Category = "trigger",
            Summary = $"Create/alter trigger [{name}]", Sql = $"CREATE OR ALTER TRIGGER [dbo].[{name}] ON [dbo].[Orders] AFTER INSERT AS\n{body}"
        };

        // Both triggers belong to dbo.Orders with category trigger: trWork is Auto and drops a
        // temp table, trLegacy is Manual.
        var manifest = SqlServerScriptGenerator.WriteChangeScripts(new[]
        {
            Trigger(ChangeMode.Auto, "trWork", "DROP TABLE #work;"),
            Trigger(ChangeMode.Manual, "trLegacy", "SELECT 1;")
        }, "dev", "SalesDev", "prod", "SalesProd", folder);

        // Every manifest entry is Manual, yet there are two files, each holding one trigger, so
        // the forced group is not merged into the manual one.
        Assert.All(manifest, m => Assert.Equal("Manual", m.Mode));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
        Assert.Contains(manifest, m => File.ReadAllText(m.FilePath).Contains("[trWork]"));
        Assert.Contains(manifest, m => File.ReadAllText(m.FilePath).Contains("[trLegacy]"));
    }
}
