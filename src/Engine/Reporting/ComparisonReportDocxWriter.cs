using System.Text;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>
/// Word report: the plain-text inventory as paragraphs, then the source and destination SQL of
/// every unmatched row as highlighted runs.
/// </summary>
public static class ComparisonReportDocxWriter
{
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string Write(ComparisonReport report, string path)
    {
        ArgumentNullException.ThrowIfNull(report);
        var body = new StringBuilder();
        foreach (var line in ComparisonReportPlainText.Lines(report))
            body.Append("<w:p>").Append(Run(line, null)).Append("</w:p>");

        foreach (var row in report.Sections.SelectMany(s => s.Rows))
        {
            // Matching rows appear only in the plain-text inventory. SQL detail is written for
            // unmatched rows alone.
            if (row.Status == ComparisonMatchStatus.Match)
                continue;
            body.Append("<w:p>").Append(Run($"{row.Status} | {row.ObjectType} | {row.ObjectName}", null)).Append("</w:p>");
            AppendSql(body, "Source", row.SourceValue, true);
            AppendSql(body, "Destination", row.TargetValue, false);
        }

        var document = $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + $"<w:document xmlns:w=\"{W}\"><w:body>{body}</w:body></w:document>";
        OpenXmlPackageWriter.Write(path, new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = OpenXmlPackageWriter.ContentTypes(
                ("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            ["_rels/.rels"] = OpenXmlPackageWriter.Relationships(("officeDocument", "word/document.xml")),
            ["word/_rels/document.xml.rels"] = OpenXmlPackageWriter.Relationships(),
            ["word/document.xml"] = document
        });
        return path;
    }

    private static void AppendSql(StringBuilder body, string label, string sql, bool source)
    {
        body.Append("<w:p>").Append(Run(label + ":", null)).Append("<w:r><w:br/></w:r>");
        // Carriage returns are dropped first, so CRLF text splits on '\n' alone and no stray '\r'
        // lands inside a run.
        foreach (var token in ComparisonReportSqlHighlight.Tokenize(sql.Replace("\r", "", StringComparison.Ordinal)))
        {
            // A line break inside a token becomes a Word break between its pieces.
            var pieces = token.Text.Split('\n');
            for (var i = 0; i < pieces.Length; i++)
            {
                if (i > 0)
                    body.Append("<w:r><w:br/></w:r>");
                // Empty pieces get no run, so "a\n\nb" gives a, two breaks, then b, with no empty
                // text element.
                if (pieces[i].Length > 0)
                    body.Append(Run(pieces[i], ComparisonReportSqlHighlight.KeywordColorHex(token.Kind, source)));
            }
        }
        body.Append("</w:p>");
    }

    private static string Run(string text, string? color)
    {
        // A null color means plain body text. Any color also switches to small Consolas: w:sz is
        // in half-points, so 16 is 8 pt.
        var props = color is null
            ? ""
            : $"<w:rPr><w:rFonts w:ascii=\"Consolas\" w:hAnsi=\"Consolas\"/><w:color w:val=\"{color}\"/><w:sz w:val=\"16\"/></w:rPr>";
        // xml:space="preserve" keeps leading and trailing spaces, which SQL indentation depends
        // on.
        return $"<w:r>{props}<w:t xml:space=\"preserve\">{OpenXmlPackageWriter.XmlEscape(text)}</w:t></w:r>";
    }
}
