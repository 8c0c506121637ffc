/*
 * Shared formatting helpers for the reports: they decide when a row's SQL is shown, select the
 * source and target SQL text, and build the generated-time and source/target labels.
 */
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>Formatting helpers shared by the reports.</summary>
public static class ComparisonReportPresentation
{
    public const string ProductName = "VelreRo";
    public const string ProductLine = "VelreRo Schema Compare";

    /// <summary>
    /// SQL is shown for any non-blank status other than exactly "Match"; matched rows and rows
    /// without a status get empty SQL on both sides.
    /// </summary>
    public static bool ShowSqlDefinition(string status) =>
        !string.IsNullOrWhiteSpace(status)
        && !string.Equals(status, "Match", StringComparison.Ordinal);

    public static string SourceSql(ComparisonReportRow row) =>
        ShowSqlDefinition(row.Status) ? (row.SourceValue ?? "") : "";

    public static string TargetSql(ComparisonReportRow row) =>
        ShowSqlDefinition(row.Status) ? (row.TargetValue ?? "") : "";

    public static string GeneratedLabel(DateTime generatedUtc)
    {
        // An Unspecified time is taken to be UTC already, while Local or Utc values are converted;
        // the result is then shown both in the machine's local zone and in UTC.
        var utc = generatedUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(generatedUtc, DateTimeKind.Utc)
            : generatedUtc.ToUniversalTime();
        var local = utc.ToLocalTime();
        return $"Generated {local:yyyy-MM-dd HH:mm:ss} (local)  ·  {utc:yyyy-MM-dd HH:mm:ss} UTC";
    }

    public static string PairLabel(ComparisonReport report) =>
        $"Source: {report.SourceLabel} / {report.SourceDatabase}   →   Target: {report.TargetLabel} / {report.TargetDatabase}";
}
