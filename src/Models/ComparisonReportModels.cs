/*
 * Plain data types that make up the compact compare report: a ComparisonReport holds source and
 * target labels, a creation time, one ComparisonReportSummary of totals and a list of
 * ComparisonReportSection objects, each naming a category and carrying its own counts and rows.
 * Categories and statuses are plain string constants, not enums, so rows, sections and
 * DifferenceItem records are grouped and matched by ordinary string comparison. DefaultOrder gives
 * the sequence in which the category names are listed.
 */
namespace VelreRo.SchemaCompare.Models;

/// <summary>Fixed comparison areas, shown in this order.</summary>
public static class ComparisonReportCategories
{
    public const string DatabaseSettings = "Database settings";
    public const string Schemas = "Schemas";
    public const string Tables = "Tables";
    public const string Views = "Views";
    public const string Constraints = "Constraints";
    public const string Indexes = "Indexes";
    public const string Triggers = "Triggers";
    public const string StoredProcedures = "Stored procedures";
    public const string Functions = "Functions";
    public const string OtherObjects = "Other objects";

    /// <summary>
    /// Lists each of the ten category constants once; exposed as IReadOnlyList, so callers cannot
    /// add or reorder entries through this field.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultOrder =
    [
        DatabaseSettings,
        Schemas,
        Tables,
        Views,
        Constraints,
        Indexes,
        Triggers,
        StoredProcedures,
        Functions,
        OtherObjects
    ];
}

/// <summary>High-level totals for the compare run.</summary>
public sealed class ComparisonReportSummary
{
    public int MatchedCount { get; set; }
    public int MismatchedCount { get; set; }
    public int MissingInTargetCount { get; set; }
    public int ExtraInTargetCount { get; set; }
    public int DefinitionMismatchCount { get; set; }
    /// <summary>One-line human totals, e.g. "12 objects match, 2 differ, 1 missing in target".</summary>
    public string Brief { get; set; } = "";
}

/// <summary>Single row in the final matched/mismatched report.</summary>
public sealed class ComparisonReportRow
{
    public string Database { get; set; } = "";
    public string Category { get; set; } = "";
    public string ObjectType { get; set; } = "";
    public string ObjectName { get; set; } = "";
    public string Status { get; set; } = "";
    public string SourceValue { get; set; } = "";
    public string TargetValue { get; set; } = "";
    public string Details { get; set; } = "";
}

/// <summary>One report category with counts and ordered rows.</summary>
public sealed class ComparisonReportSection
{
    public string Category { get; set; } = "";
    public int MatchedCount { get; set; }
    public int MismatchedCount { get; set; }
    public List<ComparisonReportRow> Rows { get; set; } = new();
}

/// <summary>Compact comparison report for GUI and CLI consumers.</summary>
public sealed class ComparisonReport
{
    public string SourceLabel { get; set; } = "";
    public string TargetLabel { get; set; } = "";
    public string SourceDatabase { get; set; } = "";
    public string TargetDatabase { get; set; } = "";
    /// <summary>
    /// Defaults to the moment the object is constructed, in UTC, unless a caller or deserializer
    /// sets it.
    /// </summary>
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
    public ComparisonReportSummary Summary { get; set; } = new();
    public List<ComparisonReportSection> Sections { get; set; } = new();
}

/// <summary>
/// Members take implicit values 0 to 3 starting with Html, so inserting or reordering members
/// changes the numbers of the existing ones.
/// </summary>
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
    /// These strings are display text and keys at once: DifferenceItem.Kind switches on them with
    /// exact, case-sensitive matching, so changing the spelling or spacing of one changes which
    /// DiffKind existing rows map to, and unmatched text falls to DiffKind.Other.
    /// </summary>
    public const string Match = "Match";
    public const string MissingInTarget = "Missing in Target";
    public const string ExtraInTarget = "Extra in Target";
    public const string DefinitionMismatch = "Definition Mismatch";
}
