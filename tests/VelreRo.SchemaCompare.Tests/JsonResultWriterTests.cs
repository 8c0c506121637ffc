/*
 * Writes a result holding one Ignored and one MissingInTarget difference, then checks that the
 * JSON counts the ignored one under ignoredCount and not under materialDifferenceCount.
 */
using System.Text.Json;
using VelreRo.SchemaCompare.Engine.Reporting;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Tests;

public class JsonResultWriterTests
{
    [Fact]
    public void Ignored_differences_are_not_material()
    {
        var result = new CompareResult
        {
            Success = true,
            AllDifferences =
            {
                new DifferenceItem { ObjectName = "[dbo].[A]", Status = "Ignored" },
                new DifferenceItem { ObjectName = "[dbo].[B]", Status = ComparisonMatchStatus.MissingInTarget }
            }
        };
        // The GUID folder does not exist yet, so the read below passes only if Write creates the
        // directory.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "result.json");

        JsonResultWriter.Write(result, path);

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        Assert.Equal(1, doc.RootElement.GetProperty("materialDifferenceCount").GetInt32());
        Assert.Equal(1, doc.RootElement.GetProperty("ignoredCount").GetInt32());
    }
}
