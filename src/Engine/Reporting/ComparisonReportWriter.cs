using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>Writes a comparison report in the chosen format.</summary>
public static class ComparisonReportWriter
{
    /// <summary>
    /// The Docx and Excel writers return the path they were given. An undefined enum value throws
    /// instead of writing nothing.
    /// </summary>
    public static string Write(ComparisonReport report, ComparisonReportFormat format, string path) => format switch
    {
        ComparisonReportFormat.Html => ComparisonReportHtmlWriter.Write(report, path),
        ComparisonReportFormat.Pdf => ComparisonReportPdfWriter.Write(report, path),
        ComparisonReportFormat.Docx => ComparisonReportDocxWriter.Write(report, path),
        ComparisonReportFormat.Excel => ComparisonReportExcelWriter.Write(report, path),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
    };
}
