/*
 * Builds one report with a single mismatched view, writes it in each output format and inspects
 * the result. The PDF is searched for its image object, the Office files are opened as zip
 * packages, and HTML and PDF are checked by their opening bytes. It also tests the PNG decoder
 * against altered copies of the bundled logo, the text diff's hunks and whitespace option, and the
 * merging of per-database reports. Last, it checks that writers accept bare file names relative to
 * the current directory.
 */
using System.IO.Compression;
using System.Text;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Reporting;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Tests;

public class ReportTests
{
    private static ComparisonReport Report()
    {
        var report = new ComparisonReport { SourceLabel = "dev", TargetLabel = "prod", SourceDatabase = "SalesDev", TargetDatabase = "SalesProd" };
        report.Sections.Add(new ComparisonReportSection
        {
            Category = ComparisonReportCategories.Views,
            MismatchedCount = 1,
            Rows =
            {
                new ComparisonReportRow
                {
                    // The two definitions differ in line breaks, a comment and the selected
                    // number, so the row is a definition mismatch.
                    Category = ComparisonReportCategories.Views, ObjectType = "View", ObjectName = "[dbo].[vTotals]",
                    Status = ComparisonMatchStatus.DefinitionMismatch,
                    SourceValue = "CREATE VIEW [dbo].[vTotals] AS\nSELECT 2 AS Total -- new", TargetValue = "CREATE VIEW [dbo].[vTotals] AS SELECT 1 AS Total"
                }
            }
        });
        return report;
    }

    /// <summary>
    /// Opens a zip package and reads one part as text; the ! lets a missing part throw, which fails
    /// the test.
    /// </summary>
    private static string Entry(string path, string name)
    {
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    [Fact]
    public void Pdf_embeds_the_logo_as_an_image_of_its_size()
    {
        var path = Path.Combine(TestProvider.NewFolder(), "report.pdf");

        ComparisonReportPdfWriter.Write(Report(), path);

        // Latin1 maps each byte to one character, so binary PDF content can be searched as text
        // without decoding errors.
        var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(path));
        // The logo must be embedded as a 96 by 32 RGB image.
        Assert.Contains("/Subtype /Image /Width 96 /Height 32 /ColorSpace /DeviceRGB", pdf);
    }

    [Fact]
    public void Png_decoder_refuses_other_bit_depths_and_interlacing()
    {
        var png = ReportBrandAssets.LoadLogoPng()!;
        Assert.True(ReportPng.TryDecodeRgb(png, out var w, out var h, out var rgb));
        // Three bytes per pixel with no alpha: 96 * 32 * 3 = 9216.
        Assert.Equal(96 * 32 * 3, rgb!.Length);

        // IHDR data starts at byte 16: width, height, bit depth (24), colour type, compression, filter, interlace (28).
        var sixteenBit = (byte[])png.Clone();
        sixteenBit[24] = 16;
        var interlaced = (byte[])png.Clone();
        interlaced[28] = 1;
        Assert.False(ReportPng.TryDecodeRgb(sixteenBit, out _, out _, out _));
        Assert.False(ReportPng.TryDecodeRgb(interlaced, out _, out _, out _));
        // Three bytes are far too short to hold a PNG at all.
        Assert.False(ReportPng.TryDecodeRgb(new byte[] { 1, 2, 3 }, out _, out _, out _));
    }

    [Theory]
    [InlineData(ComparisonReportFormat.Docx, "word/document.xml")]
    [InlineData(ComparisonReportFormat.Excel, "xl/worksheets/sheet1.xml")]
    public void Office_formats_are_packages_whose_main_part_names_the_object(ComparisonReportFormat format, string mainPart)
    {
        // The enum name becomes the extension, for example "report.Docx".
        var path = Path.Combine(TestProvider.NewFolder(), "report." + format);

        ComparisonReportWriter.Write(Report(), format, path);

        // The main part must contain the object name, and [Content_Types].xml must list that
        // part's path.
        Assert.Contains("[dbo].[vTotals]", Entry(path, mainPart));
        Assert.Contains(mainPart, Entry(path, "[Content_Types].xml"));
    }

    [Theory]
    [InlineData(ComparisonReportFormat.Html, "<!DOCTYPE html>")]
    [InlineData(ComparisonReportFormat.Pdf, "%PDF")]
    public void Format_picks_the_html_and_pdf_writers(ComparisonReportFormat format, string start)
    {
        var path = Path.Combine(TestProvider.NewFolder(), "report." + format);

        ComparisonReportWriter.Write(Report(), format, path);

        // Only the first characters are checked, against the HTML doctype or the PDF signature.
        Assert.StartsWith(start, File.ReadAllText(path, Encoding.Latin1));
    }

    [Fact]
    public void Text_diff_gives_one_hunk_for_a_changed_and_an_added_line_and_none_for_equal_texts()
    {
        const string before = "CREATE VIEW [dbo].[vTotals]\nAS\nSELECT 1 AS Total\nFROM dbo.Orders";
        const string after = "CREATE VIEW [dbo].[vTotals]\nAS\nSELECT 2 AS Total\nFROM dbo.Orders\nWHERE Id > 0";

        // The changed third line and the added fifth line fall into one hunk.
        var hunk = Assert.Single(TextDiff.Compare(before, after));
        var unified = TextDiff.ToUnified(new[] { hunk }, "prod", "dev");

        // The hunk spans all 4 old lines and all 5 new lines; old is labelled "prod" and new
        // "dev".
        Assert.Contains("@@ -1,4 +1,5 @@", unified);
        Assert.Contains("-SELECT 1 AS Total", unified);
        Assert.Contains("+SELECT 2 AS Total", unified);
        Assert.Contains("+WHERE Id > 0", unified);
        Assert.Empty(TextDiff.Compare(before, before));
        // With ignoreWhitespace, extra spaces inside a line and trailing whitespace are not
        // differences; without it, the next line shows the same spaces do count.
        Assert.Empty(TextDiff.Compare(before, before.Replace("SELECT 1", "SELECT   1") + "  \n", ignoreWhitespace: true));
        Assert.NotEmpty(TextDiff.Compare(before, before.Replace("SELECT 1", "SELECT   1")));
    }

    [Fact]
    public void Merged_report_keeps_same_named_rows_of_different_databases_apart()
    {
        // Both sources are compared with the same target, so each part reports the same objects
        // missing.
        var target = TestProvider.Target();
        var parts = new[]
        {
            ComparisonReportBuilder.Build(TestProvider.Source("SalesDev"), target, "dev", "prod"),
            ComparisonReportBuilder.Build(TestProvider.Source("HrDev"), target, "dev", "prod")
        };

        var merged = ComparisonReportBuilder.Merge(parts, "dev", "prod");

        // The merged summary adds the counts, and dbo.vOrders appears twice, once per database,
        // instead of being collapsed by name.
        Assert.Equal(2 * parts[0].Summary.MissingInTargetCount, merged.Summary.MissingInTargetCount);
        Assert.Equal(2, merged.Sections.Single(s => s.Category == ComparisonReportCategories.Views).Rows.Count(r => r.ObjectName == "[dbo].[vOrders]"));
    }

    [Fact]
    public void Writers_take_a_bare_file_name_in_the_current_directory()
    {
        var folder = TestProvider.NewFolder();
        var before = Environment.CurrentDirectory;
        // The current directory is process-wide, so the finally restores it even if a writer
        // throws.
        Environment.CurrentDirectory = folder;
        try
        {
            JsonResultWriter.Write(new CompareResult { Success = true }, "result.json");
            HtmlReportWriter.Write(Array.Empty<SchemaDifference>(), "dev", "prod", new[] { ("SalesDev", "SalesProd") }, "differences.html");
            CompatibilityMarkdownWriter.Write("compatibility.md", null, "dev", "prod");
            ComparisonReportWriter.Write(Report(), ComparisonReportFormat.Docx, "report.docx");
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }

        // Exactly these four files, sorted by name, must appear in the folder.
        Assert.Equal(new[] { "compatibility.md", "differences.html", "report.docx", "result.json" },
            Directory.GetFiles(folder).Select(Path.GetFileName).Order());
    }
}
