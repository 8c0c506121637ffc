/*
 * Checks how compare targets are picked from the mode, the source name, the target names and a
 * list file. It also checks when a pre-deploy snapshot is needed, and that a connection test
 * against an unreachable port throws SqlException. Resolve returns Targets and ListPath as a
 * tuple, which the tests read either by member or by deconstruction.
 */
using Microsoft.Data.SqlClient;
using VelreRo.SchemaCompare.Engine;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Tests;

public class ConnectionAndTargetsTests
{
    [Fact]
    public void One_to_one_takes_the_first_name_or_the_source_name()
    {
        // In one-to-one mode blank names are skipped and only the first real name is kept, so "Qa"
        // is dropped and the list file is ignored.
        Assert.Equal(new[] { "Prod" }, CompareTargetResolver.Resolve(CompareMode.OneToOne, "Dev", new[] { " ", "Prod", "Qa" }, "list.txt").Targets);
        // With no names given, the source name "Dev" becomes the only target and ListPath is null.
        var (targets, listPath) = CompareTargetResolver.Resolve(CompareMode.OneToOne, "Dev", null, "list.txt");
        Assert.Equal(new[] { "Dev" }, targets);
        Assert.Null(listPath);
    }

    [Fact]
    public void One_to_many_prefers_the_list_file_over_the_names()
    {
        // In one-to-many mode a list path wins over the names and comes back trimmed.
        Assert.Equal("list.txt", CompareTargetResolver.Resolve(CompareMode.OneToMany, "Dev", new[] { "Prod" }, " list.txt ").ListPath);
        // An empty list path falls back to the names, in their given order, and ListPath is null.
        var (targets, listPath) = CompareTargetResolver.Resolve(CompareMode.OneToMany, "Dev", new[] { "Prod", "Qa" }, "");
        Assert.Equal(new[] { "Prod", "Qa" }, targets);
        Assert.Null(listPath);
    }

    [Fact]
    public void Snapshot_is_skipped_only_for_new_tables_and_schemas()
    {
        // Entries that only create schemas or tables need no snapshot; adding a single "view"
        // entry makes Required true.
        var created = new[] { new ManifestEntry { Purpose = "schema" }, new ManifestEntry { Purpose = "table_create" } };
        Assert.False(PreDeployTargetSnapshot.Required(created));
        Assert.True(PreDeployTargetSnapshot.Required(created.Append(new ManifestEntry { Purpose = "view" }).ToList()));
    }

    [Fact]
    public async Task Test_against_a_closed_port_fails_with_SqlException()
    {
        // Loopback port 1 with a one-second timeout makes the attempt fail fast.
        var info = new ConnectionInfo { Instance = "127.0.0.1", Port = 1, Auth = AuthMode.Sql, UserName = "sa", Password = "x", Database = "master", ConnectionTimeout = 1 };

        await Assert.ThrowsAsync<SqlException>(() => new SqlServerConnectionTester().TestAsync(info, CancellationToken.None));
    }
}
