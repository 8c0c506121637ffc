/*
 * Serializes a CompareResult into an indented camelCase JSON file for CI. Write fills a private
 * DTO from the result's counts, paths, compatibility hits and differences, so the shape of the
 * file is fixed by the DTO classes below rather than by the model. Null strings are dropped from
 * the output, while both lists are always present, even when empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>
/// Machine-readable compare result for CI.
/// </summary>
public static class JsonResultWriter
{
    public static string Write(CompareResult result, string path)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Material and ignored entries are split by DiffKind, while DifferenceCount holds both.
        // For example, 7 differences with 2 Ignored give 7, 5 and 2.
        var material = result.AllDifferences.Count(d => d.Kind != DiffKind.Ignored);
        var ignored = result.AllDifferences.Count(d => d.Kind == DiffKind.Ignored);

        var dto = new CompareJsonDto
        {
            Success = result.Success,
            Error = result.Error,
            DifferenceCount = result.AllDifferences.Count,
            MaterialDifferenceCount = material,
            IgnoredCount = ignored,
            RunFolder = result.RunFolder,
            ReportPath = result.ReportPath,
            ManifestPath = result.ManifestPath
        };

        // Without a comparison report, both counts are written as 0 rather than left out.
        dto.MatchedCount = result.ComparisonReport?.Summary.MatchedCount ?? 0;
        dto.MismatchedCount = result.ComparisonReport?.Summary.MismatchedCount ?? 0;
        dto.CompatibilityCount = result.CompatibilityHits.Count;
        // Severity is written as the enum member name, and ObjectKind is exported under the
        // objectType key.
        dto.Compatibility = result.CompatibilityHits.Select(h => new CompareJsonCompatibility
        {
            RuleId = h.RuleId,
            Title = h.Title,
            Severity = h.Severity.ToString(),
            ObjectType = h.ObjectKind,
            ObjectName = h.ObjectName
        }).ToList();

        // Only database, type, name, status and risk are exported for each difference. Details are
        // left out of the JSON.
        dto.Differences = result.AllDifferences.Select(d => new CompareJsonDifference
        {
            Database = d.Database,
            ObjectType = d.ObjectType,
            ObjectName = d.ObjectName,
            Status = d.Status,
            Risk = d.Risk
        }).ToList();

        // The folder is taken from the full path, so a bare file name writes to the current
        // directory, just as the HTML writer does.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // WhenWritingNull omits a null Error and null path fields. CamelCase produces keys such as
        // materialDifferenceCount.
        var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        // File.WriteAllText without an encoding writes UTF-8 with no byte-order mark.
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// These property names, after camelCase, become the JSON keys, so renaming one changes what CI
    /// readers see.
    /// </summary>
    private sealed class CompareJsonDto
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int DifferenceCount { get; set; }
        public int MaterialDifferenceCount { get; set; }
        public int IgnoredCount { get; set; }
        public string? RunFolder { get; set; }
        public string? ReportPath { get; set; }
        public string? ManifestPath { get; set; }
        public int MatchedCount { get; set; }
        public int MismatchedCount { get; set; }
        public int CompatibilityCount { get; set; }
        public List<CompareJsonCompatibility> Compatibility { get; set; } = new();
        public List<CompareJsonDifference> Differences { get; set; } = new();
    }

    private sealed class CompareJsonCompatibility
    {
        public string RuleId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Severity { get; set; } = "";
        public string ObjectType { get; set; } = "";
        public string ObjectName { get; set; } = "";
    }

    private sealed class CompareJsonDifference
    {
        public string Database { get; set; } = "";
        public string ObjectType { get; set; } = "";
        public string ObjectName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Risk { get; set; } = "";
    }
}
