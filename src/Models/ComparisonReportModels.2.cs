namespace VelreRo.SchemaCompare.Models;

public enum ComparisonReportFormat
{
    Html,
    Pdf,
    Docx,
    Excel
}

public static class ComparisonMatchStatus
{
    /// <summary>
    /// These values are display strings, spaces included.
    /// </summary>
    public const string Match = "Match";
    public const string MissingInTarget = "Missing in Target";
    public const string ExtraInTarget = "Extra in Target";
    public const string DefinitionMismatch = "Definition Mismatch";
}
