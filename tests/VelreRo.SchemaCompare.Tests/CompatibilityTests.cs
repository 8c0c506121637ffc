/*
 * Builds small in-memory database models and checks the version-compatibility scanner and advisor
 * against them. Model sets a server version and, when a level is given, a CompatibilityLevel
 * database setting. WithTable adds a one-column table whose type is the one under test. The
 * scanner takes a source and a target model and returns hits that carry a rule id, object name,
 * severity and target label. The advisor takes such hits and changes the mode of the matching
 * changes in a compare result.
 */
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Compatibility;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Tests;

public class CompatibilityTests
{
    private static DatabaseModel Model(string version, int level = 0)
    {
        var db = TestProvider.Model("Sales");
        db.ServerVersion = version;
        // The default level 0 adds no CompatibilityLevel setting, so only the server version is
        // set; level 160, for example, stores "Version160".
        if (level > 0)
            db.DatabaseSettings["CompatibilityLevel"] = new DatabaseSettingModel { Name = "CompatibilityLevel", CanonicalDefinition = "Version" + level };
        return db;
    }

    private static DatabaseModel WithTable(DatabaseModel db, string name, string type)
    {
        // The type name goes into both the DDL text and the column model, so the test holds
        // whichever of the two a rule reads.
        var table = new TableModel { Schema = "dbo", Name = name, CreateDdl = $"CREATE TABLE [dbo].[{name}]([Doc] [{type}] NULL)" };
        table.Columns.Add(new ColumnModel { Name = "Doc", DataTypeName = type });
        db.Tables[table.Key] = table;
        return db;
    }

    [Theory]
    [InlineData("16.0.1000.6", true)]
    [InlineData("17.0.1000.7", false)]
    public void Json_column_blocks_a_target_older_than_2025(string targetVersion, bool fires)
    {
        // The source is a 17.x server at level 170 with a json column; across the cases only the
        // target version changes, and the target level is 160 in both.
        var source = WithTable(Model("17.0.1000.7", 170), "Docs", "json");

        var hits = VersionCompatibilityScanner.Scan(source, Model(targetVersion, 160));

        // A hit counts only if both the rule id and the bracketed object name match, so a hit from
        // another rule or object cannot satisfy the true case.
        Assert.Equal(fires, hits.Any(h => h.RuleId == "ss-json-native-type-2025" && h.ObjectName == "[dbo].[Docs]"));
    }

    [Fact]
    public void Source_level_above_the_target_engine_is_reported_once_for_the_database()
    {
        // Source level 160 against a target whose version starts with 15: exactly one hit of this
        // rule is expected, filed under "(database)" rather than any object, with the target's
        // major version in its label.
        var hits = VersionCompatibilityScanner.Scan(Model("16.0.1000.6", 160), Model("15.0.2000.5", 150));

        var hit = Assert.Single(hits, h => h.RuleId == "ss-compat-level-not-supported");
        Assert.Equal("(database)", hit.ObjectName);
        Assert.Contains("engine 15", hit.TargetLabel);
    }

    [Fact]
    public void Deprecated_type_is_reported_whatever_the_versions()
    {
        // Source and target have the same version and level, so Assert.Single below means the
        // ntext column is the only thing reported.
        var source = WithTable(Model("16.0.1000.6", 160), "Notes", "ntext");

        var hits = VersionCompatibilityScanner.Scan(source, Model("16.0.1000.6", 160));

        Assert.Equal(CompatibilitySeverity.Deprecated, Assert.Single(hits).Severity);
    }

    [Fact]
    public void Advisor_turns_only_the_named_objects_changes_manual()
    {
        var result = new CompareDatabaseResult();
        result.Changes.Add(SchemaComparer.NewChange("[dbo].[Docs]", "dbo.Docs", "table_create", ChangeMode.Auto, "Create", "CREATE TABLE ..."));
        result.Changes.Add(SchemaComparer.NewChange("[dbo].[Other]", "dbo.Other", "table_create", ChangeMode.Auto, "Create", "CREATE TABLE ..."));
        // The hit names the object in different letter case, so matching it to "[dbo].[Docs]" must
        // ignore case.
        var hit = new CompatibilityHit { RuleId = "ss-json-native-type-2025", Title = "json", ObjectName = "[DBO].[docs]" };

        VersionCompatibilityAdvisor.Apply(result, new[] { hit });

        // Only the change whose object matches the hit becomes Manual and carries the rule id in
        // its risk note; the other stays Auto.
        Assert.Equal(ChangeMode.Manual, result.Changes[0].Mode);
        Assert.Contains("ss-json-native-type-2025", result.Changes[0].RiskNote);
        Assert.Equal(ChangeMode.Auto, result.Changes[1].Mode);
    }
}
