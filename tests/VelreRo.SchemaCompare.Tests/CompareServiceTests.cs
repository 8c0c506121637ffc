using VelreRo.SchemaCompare.Engine;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Tests;

public class CompareServiceTests
{
    [Fact]
    public async Task Compare_writes_scripts_manifest_plan_and_reports()
    {
        var provider = new TestProvider();
        provider.Databases["SalesDev"] = TestProvider.Source();
        provider.Databases["SalesProd"] = TestProvider.Target();
        var output = TestProvider.NewFolder();

        var result = await new CompareService(provider).RunAsync(
            TestProvider.Connection("SalesDev"), TestProvider.Connection("SalesProd"), CompareMode.OneToOne,
            new[] { "SalesProd" }, null, new CompareOptions { OutputPath = output }, null, CancellationToken.None);

        Assert.True(result.Success, result.Error + result.Log);
        var run = result.RunFolder!;
        var files = Directory.GetFiles(run).Select(Path.GetFileName).ToList();
        Assert.Equal(4, files.Count(f => f!.StartsWith("auto_")));
        Assert.Contains("_manifest.csv", files);
        Assert.Contains("_trusted_deploy_plan.json", files);
        Assert.Contains("_compatibility.md", files);
        Assert.Equal(2, files.Count(f => f!.EndsWith(".html")));
        var summary = Assert.Single(result.Summaries);
        Assert.Equal(4, summary.DifferenceCount);
        Assert.Equal(4, summary.AutoScripts);

        var listed = Assert.Single(RunCatalog.ListRuns(output));
        Assert.Equal(3, listed.AddedCount);
        Assert.Equal(1, listed.ChangedCount);
    }
}
