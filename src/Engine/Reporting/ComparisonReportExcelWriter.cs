using System.Text;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>Excel report: one sheet, a header row and one row per report row, as inline strings.</summary>
public static class ComparisonReportExcelWriter
{
    private static readonly string[] Headers = { "Category", "Object type", "Object", "Status", "Details" };

    public static string Write(ComparisonReport report, string path)
    {
        ArgumentNullException.ThrowIfNull(report);
        var rows = new StringBuilder();
        AppendRow(rows, 1, Headers);
        // Row 1 is the header, so the pre-increment numbers the first report row 2.
        var index = 1;
        foreach (var row in report.Sections.SelectMany(s => s.Rows))
            AppendRow(rows, ++index, new[] { row.Category, row.ObjectType, row.ObjectName, row.Status, row.Details });

        // Inline strings need no shared-string table, so the package holds only the workbook, one
        // sheet and their relationship parts.
        OpenXmlPackageWriter.Write(path, new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = OpenXmlPackageWriter.ContentTypes(
                ("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                ("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")),
            ["_rels/.rels"] = OpenXmlPackageWriter.Relationships(("officeDocument", "xl/workbook.xml")),
            ["xl/_rels/workbook.xml.rels"] = OpenXmlPackageWriter.Relationships(("worksheet", "worksheets/sheet1.xml")),
            ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                + "<sheets><sheet name=\"Comparison\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/worksheets/sheet1.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + $"<sheetData>{rows}</sheetData></worksheet>"
        });
        return path;
    }

    private static void AppendRow(StringBuilder sb, int rowNumber, IReadOnlyList<string> cells)
    {
        sb.Append($"<row r=\"{rowNumber}\">");
        for (var i = 0; i < cells.Count; i++)
        {
            // The column letter is 'A' + i, which only covers 26 columns. Five cells per row give
            // A to E.
            sb.Append($"<c r=\"{(char)('A' + i)}{rowNumber}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                .Append(OpenXmlPackageWriter.XmlEscape(cells[i]))
                .Append("</t></is></c>");
        }
        sb.Append("</row>");
    }
}
