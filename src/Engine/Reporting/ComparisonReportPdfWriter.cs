/*
 * Renders a ComparisonReport into a landscape PDF file written by hand, without a PDF library.
 * Write lays out content from top to bottom using one shared vertical cursor, y, which starts near
 * the top of each page and decreases. When the next block would fall below the bottom margin, Need
 * and NewPage close the current page's content and start a new one, redrawing the branded header.
 * The drawing helpers append raw PDF content operators to a StringBuilder, producing one string
 * per page. WritePdf then numbers the catalog, page tree, optional logo image, three fonts and the
 * page/content pairs, and writes them with a cross-reference table; Write returns the path it
 * wrote.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>Landscape PDF report: branded header, summary tables, source vs destination SQL per row.</summary>
public static class ComparisonReportPdfWriter
{
    /// <summary>
    /// Page geometry is in PDF points (1/72 inch): 792 by 612 is a US Letter sheet turned
    /// landscape, and the origin is at the bottom left, so y grows upward.
    /// </summary>
    private const float PageW = 792f;
    private const float PageH = 612f;
    private const float Margin = 36f;
    private const float Font = 8f;
    private const float SqlFont = 7f;
    private const float Line = 10f;
    private const float SqlLine = 9f;
    /// <summary>
    /// These are approximate average glyph widths, used only to estimate how many characters fit in
    /// a column; CharsFor and CharsForMono use them to turn a width into a character budget.
    /// </summary>
    private const float CharW = 5.8f;
    private const float SqlCharW = 5f;
    private const float HeaderH = 52f;
    /// <summary>
    /// Column widths of the per-row detail table. They sum to 720, which equals PageW minus both
    /// margins, and also equals the two 356-point SQL panes plus their 8-point gap, so data rows
    /// and SQL panes line up edge to edge.
    /// </summary>
    private static readonly float[] Cols = { 360f, 80f, 110f, 170f };
    private static readonly string[] Headers = { "Object", "Kind", "Status", "Details" };

    public static string Write(ComparisonReport report, string path)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The logo stays null with zero size unless a PNG is found and decoded; later code checks
        // the sizes before drawing or embedding it.
        byte[]? logoRgb = null;
        int imgW = 0, imgH = 0;
        var png = ReportBrandAssets.LoadLogoPng();
        if (png != null)
            ReportPng.TryDecodeRgb(png, out imgW, out imgH, out logoRgb);

        var pages = new List<string>();
        var content = new StringBuilder();
        float y = 0;

        // Closes the page in progress if it has any content, resets the cursor and paints the
        // header band. y is set twice because DrawBrand draws at fixed positions and the body then
        // starts 24 points below the margin line, at 552.
        void NewPage()
        {
            if (content.Length > 0)
                pages.Add(content.ToString());
            content.Clear();
            y = PageH - Margin;
            DrawBrand(content, report, imgW, imgH);
            y = PageH - Margin - 24f;
        }

        // Starts a new page when a block of height h placed at the cursor would cross the bottom
        // margin. It only checks; callers still move y themselves.
        void Need(float h)
        {
            if (y - h < Margin)
                NewPage();
        }

        // Title block
        NewPage();
        // The first NewPage call above finds content empty, so no blank page is added, and this
        // Need cannot break because the cursor is at the top of the page.
        Need(14);
        Text(content, Margin, y, ComparisonReportPresentation.PairLabel(report), 8, false);
        y -= 14;

        Text(content, Margin, y, "Summary", 11, true);
        y -= 14;
        // The brief is wrapped at a fixed budget of 140 characters rather than one derived from a
        // column width, and each line checks for room before it is drawn.
        foreach (var line in WrapWords(report.Summary.Brief, 140))
        {
            Need(Line);
            Text(content, Margin, y, line, 8, false);
            y -= Line;
        }

        // Summary counts table
        y -= 6f;
        // Room for the counts table is reserved before drawing because DrawSimpleTable never
        // breaks pages itself; each fill colours the row at the same index.
        Need(80f);
        DrawSimpleTable(content, ref y, new[] { 220f, 80f }, new[] { "Metric", "Count" },
            new[]
            {
                new[] { "Matched", report.Summary.MatchedCount.ToString(CultureInfo.InvariantCulture) },
                new[] { "Did not match", report.Summary.MismatchedCount.ToString(CultureInfo.InvariantCulture) },
                new[] { "Missing in target", report.Summary.MissingInTargetCount.ToString(CultureInfo.InvariantCulture) },
                new[] { "Extra in target", report.Summary.ExtraInTargetCount.ToString(CultureInfo.InvariantCulture) },
                new[] { "Definition mismatch", report.Summary.DefinitionMismatchCount.ToString(CultureInfo.InvariantCulture) },
            },
            new[] { Fill.Match, Fill.Miss, Fill.Miss, Fill.Extra, Fill.Diff });
        y -= Line;

        Need(24);
        Text(content, Margin, y, "Counts by object type", 11, true);
        y -= 14;
        // Builds one row per section holding the category, matched count and mismatched count; a
        // section is tinted Miss when it has any mismatches and Match otherwise.
        var sectionRows = report.Sections
            .Select(s => new[]
            {
                s.Category,
                s.MatchedCount.ToString(CultureInfo.InvariantCulture),
                s.MismatchedCount.ToString(CultureInfo.InvariantCulture),
            })
            .ToList();
        var sectionFills = report.Sections
            .Select(s => s.MismatchedCount > 0 ? Fill.Miss : Fill.Match)
            .ToArray();
        // Asks for the header plus 14 points per section row; with 5 sections this is 20 + 70 = 90
        // points.
        Need(20 + sectionRows.Count * 14);
        DrawSimpleTable(content, ref y, new[] { 260f, 90f, 110f }, new[] { "Category", "Matched", "Did not match" },
            sectionRows, sectionFills);

        // Per-section detail tables with SQL comparison
        foreach (var sec in report.Sections)
        {
            // Sections without rows get no heading and no table.
            if (sec.Rows.Count == 0)
                continue;
            y -= 12f;
            Need(28f);
            Text(content, Margin, y, $"{sec.Category}  ({sec.MismatchedCount} unmatched)", 11, true);
            y -= 14;
            // The closures are passed in so the detail table can break pages while still sharing
            // this method's cursor and page list.
            DrawDetailTable(content, ref y, sec, Need, NewPage);
        }

        y -= 12;
        Need(Line);
        Text(content, Margin, y, "Generated by VelreRo Schema Compare. Schema metadata only.", 7, false);
        // The last page is added here because NewPage only pushes a page when the next one starts.
        pages.Add(content.ToString());

        // Creates the target folder when the path names one; File.Create then creates or
        // overwrites the file.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        using var fs = File.Create(path);
        WritePdf(fs, pages, logoRgb, imgW, imgH);
        return path;
    }

    private static void DrawBrand(StringBuilder content, ComparisonReport report, int imgW, int imgH)
    {
        // The header band spans the full page width across the top 52 points.
        FillRect(content, 0, PageH - HeaderH, PageW, HeaderH, Fill.Brand);
        float left = Margin;
        if (imgW > 0 && imgH > 0)
        {
            var logoH = 32f;
            // The logo is scaled to 32 points tall, keeping its aspect ratio: a 128 by 64 image
            // gives logoW = 128 * 0.5 = 64, and the text then starts at 36 + 64 + 10 = 110.
            var logoW = imgW * (logoH / imgH);
            // The cm operator scales the image's unit square to logoW by logoH and moves it to
            // (36, 570); q and Q keep that transform from affecting later drawing. Im1 is the name
            // WritePdf gives the image in each page's resources.
            content.Append("q ").Append(Inv(logoW)).Append(" 0 0 ").Append(Inv(logoH)).Append(' ')
                .Append(Inv(Margin)).Append(' ').Append(Inv(PageH - 42)).Append(" cm /Im1 Do Q\n");
            left = Margin + logoW + 10;
        }

        Text(content, left, PageH - 22, "VelreRo", 16, true, white: true);
        Text(content, left, PageH - 36, "Schema Compare", 9, false, white: true);
        Text(content, PageW - Margin - 280, PageH - 28, ComparisonReportPresentation.GeneratedLabel(report.GeneratedUtc), 8, false, white: true);
    }

    /// <summary>
    /// Draws each row of a section as a tinted data row followed by a side-by-side
    /// Source/Destination SQL block, moving y down past both.
    /// </summary>
    private static void DrawDetailTable(StringBuilder content, ref float y, ComparisonReportSection section,
        Action<float> need, Action newPage)
    {
        bool headerDrawn = false;
        foreach (var row in section.Rows)
        {
            var cells = new[] { row.ObjectName, row.ObjectType, row.Status, row.Details };
            var wrapped = new List<string>[cells.Length];
            int rowLines = 1;
            for (int i = 0; i < cells.Length; i++)
            {
                // Each cell wraps to its column's character budget, and the row is as tall as its
                // longest cell. With the default columns the budgets are 60, 12, 17 and 27
                // characters.
                wrapped[i] = WrapWords(cells[i], CharsFor(Cols[i]));
                rowLines = Math.Max(rowLines, wrapped[i].Count);
            }

            // SQL comparison block
            const float paneW = 356f;
            const float paneGap = 8f;
            var sourceSql = ComparisonReportPresentation.SourceSql(row);
            var targetSql = ComparisonReportPresentation.TargetSql(row);
            // Both panes share one monospace budget of (356 - 8) / 5 = 69.6, so 69 characters per
            // SQL line; each returned row pairs a left and a right line with their diff
            // operations.
            var sqlRows = ComparisonReportSideBySide.WrapPaired(sourceSql, targetSql, CharsForMono(paneW));
            // For example, a row whose tallest cell wraps to 3 lines gets dataH = 3 * 10 + 6 = 36;
            // 4 SQL lines give sqlH = 14 + 36 + 6 = 56; blockH = 36 + 56 + 4 = 96.
            var dataH = Math.Max(16, rowLines * Line + 6);
            var sqlH = 14f + sqlRows.Count * SqlLine + 6;
            var blockH = dataH + sqlH + 4;

            // The column header is drawn before the first row and again at the top of every page
            // this method starts; a block that would not fit below a 16-point header forces a new
            // page.
            if (!headerDrawn || y - blockH - 16 < Margin)
            {
                if (headerDrawn)
                    newPage();
                // On the first row, Need may still break the page if the header plus up to 80
                // points of the block does not fit below the section heading.
                need(16 + Math.Min(blockH, 80));
                DrawHeaderRow(content, y, Cols, Headers);
                y -= 16;
                headerDrawn = true;
            }

            var rowW = Cols.Sum();
            // Rectangles are given by their bottom-left corner, so the row spans from y + 2 down
            // to y - dataH + 2.
            FillRect(content, Margin, y - dataH + 2, rowW, dataH, StatusFill(row.Status));
            StrokeRow(content, Margin, y - dataH + 2, rowW, dataH);

            float cx = Margin;
            for (int i = 0; i < cells.Length; i++)
            {
                // Each cell is clipped to its own rectangle, so text that overruns the column
                // width or row height is cut off.
                ClipText(content, cx, y - dataH + 2, Cols[i], dataH, wrapped[i], Font, Line, false, Fill.None);
                cx += Cols[i];
            }

            y -= dataH;

            // The right pane starts at 36 + 356 + 8 = 400.
            var rightPaneX = Margin + paneW + paneGap;
            Text(content, Margin, y - 8, "Source", 7, true, sourceSql: true);
            Text(content, rightPaneX, y - 8, "Destination", 7, true, targetSql: true);
            y -= 12;

            var sqlBlockH = sqlRows.Count * SqlLine + 4;

            // Each SQL line gets a background on each side: red for a Delete, green for an Insert
            // and pale grey otherwise. Deleted source text and inserted destination text are also
            // coloured.
            for (int si = 0; si < sqlRows.Count; si++)
            {
                var sr = sqlRows[si];
                var rowTop = y - (si + 1) * SqlLine;
                FillRect(content, Margin, rowTop, paneW, SqlLine,
                    OpFill(sr.LeftOp));
                FillRect(content, rightPaneX, rowTop, paneW, SqlLine,
                    OpFill(sr.RightOp));
                Text(content, Margin + 2, rowTop + 1, sr.Left, SqlFont, false, courier: true,
                    sourceSql: sr.LeftOp == DiffOperation.Delete);
                Text(content, rightPaneX + 2, rowTop + 1, sr.Right, SqlFont, false, courier: true,
                    targetSql: sr.RightOp == DiffOperation.Insert);
            }

            // Together with the 12 points for the labels, this moves y down by exactly sqlH, for
            // example 56 points for 4 SQL lines.
            y -= sqlBlockH;
            y -= 4f;
        }
    }

    /// <summary>
    /// Clips to the cell rectangle with re W n (set the clip, paint nothing) and draws lines
    /// downward, with the first baseline size + 2 points below the top. Q then restores the state,
    /// so the clip ends with the cell.
    /// </summary>
    private static void ClipText(StringBuilder sb, float x, float y, float w, float h, List<string> lines,
        float size, float leading, bool bold, Fill colorHint, bool courier = false)
    {
        sb.Append("q ");
        sb.Append(Inv(x)).Append(' ').Append(Inv(y)).Append(' ').Append(Inv(w)).Append(' ').Append(Inv(h)).Append(" re W n\n");
        float ty = y + h - size - 2;
        foreach (var line in lines)
        {
            Text(sb, x + 3, ty, line, size, bold, courier: courier,
                sourceSql: colorHint == Fill.SqlSource, targetSql: colorHint == Fill.SqlTarget);
            ty -= leading;
        }
        sb.Append("Q\n");
    }

    /// <summary>
    /// Draws a header and fixed 14-point rows of single-line clipped cells without checking page
    /// space, so callers reserve room first. Row r uses fills[r], or the last fill when fills is
    /// shorter; missing cells print empty.
    /// </summary>
    private static void DrawSimpleTable(StringBuilder content, ref float y, float[] widths, string[] headers,
        IReadOnlyList<string[]> rows, Fill[] fills)
    {
        float rowW = widths.Sum();
        DrawHeaderRow(content, y, widths, headers);
        y -= 16;
        for (int r = 0; r < rows.Count; r++)
        {
            var fill = fills[Math.Min(r, fills.Length - 1)];
            float h = 14;
            FillRect(content, Margin, y - h + 2, rowW, h, fill);
            StrokeRow(content, Margin, y - h + 2, rowW, h);
            float cx = Margin;
            for (int i = 0; i < widths.Length; i++)
            {
                var cell = i < rows[r].Length ? rows[r][i] : "";
                var lines = WrapWords(cell, CharsFor(widths[i]));
                ClipText(content, cx, y - h + 2, widths[i], h, lines, Font, Line, false, Fill.None);
                cx += widths[i];
            }
            y -= h;
        }
    }

    /// <summary>
    /// Draws a dark 16-point band whose top sits 2 points above y, with white bold captions; y is
    /// not changed, so callers step down 16 themselves.
    /// </summary>
    private static void DrawHeaderRow(StringBuilder content, float y, float[] widths, string[] headers)
    {
        float rowW = widths.Sum();
        FillRect(content, Margin, y - 14, rowW, 16, Fill.Header);
        StrokeRow(content, Margin, y - 14, rowW, 16);
        float cx = Margin;
        for (int i = 0; i < widths.Length; i++)
        {
            Text(content, cx + 3, y - Line, i < headers.Length ? headers[i] : "", Font, true, white: true);
            cx += widths[i];
        }
    }

    private static Fill OpFill(DiffOperation op) => op switch
    {
        DiffOperation.Delete => Fill.DiffDel,
        DiffOperation.Insert => Fill.DiffIns,
        _ => Fill.DiffEq,
    };

    /// <summary>
    /// Statuses are compared exactly and case-sensitively; any other text, including an empty one,
    /// gets a white row.
    /// </summary>
    private static Fill StatusFill(string status) => status switch
    {
        "Match" => Fill.Match,
        "Missing in Target" => Fill.Miss,
        "Extra in Target" => Fill.Extra,
        "Definition Mismatch" => Fill.Diff,
        _ => Fill.None,
    };

    private enum Fill { Header, Match, Miss, Extra, Diff, None, Brand, SqlSource, SqlTarget, DiffDel, DiffIns, DiffEq }

    /// <summary>
    /// Sets the fill colour with rg and then fills the rectangle; Fill.None and any value without a
    /// listed colour fall back to white.
    /// </summary>
    private static void FillRect(StringBuilder sb, float x, float y, float w, float h, Fill fill)
    {
        var (r, g, b) = fill switch
        {
            Fill.Header => (0.14f, 0.16f, 0.18f),
            Fill.Brand => (0.06f, 0.46f, 0.43f),
            Fill.Match => (0.94f, 0.99f, 0.96f),
            Fill.Miss => (1.0f, 0.97f, 0.88f),
            Fill.Extra => (1.0f, 0.92f, 0.93f),
            Fill.Diff => (0.91f, 0.96f, 0.99f),
            Fill.SqlSource => (1.0f, 0.97f, 0.93f),
            Fill.SqlTarget => (0.94f, 0.96f, 1.0f),
            Fill.DiffDel => (0.99f, 0.80f, 0.80f),
            Fill.DiffIns => (0.73f, 0.97f, 0.81f),
            Fill.DiffEq => (0.96f, 0.97f, 0.98f),
            _ => (1f, 1f, 1f),
        };
        sb.Append(Inv(r)).Append(' ').Append(Inv(g)).Append(' ').Append(Inv(b)).Append(" rg ");
        sb.Append(Inv(x)).Append(' ').Append(Inv(y)).Append(' ').Append(Inv(w)).Append(' ').Append(Inv(h)).Append(" re f\n");
    }

    private static void StrokeRow(StringBuilder sb, float x, float y, float w, float h)
    {
        // Outlines the rectangle in light grey at a 0.4-point line width; RG sets the stroke
        // colour, which is separate from the rg fill colour.
        sb.Append("0.82 0.84 0.87 RG 0.4 w ");
        sb.Append(Inv(x)).Append(' ').Append(Inv(y)).Append(' ').Append(Inv(w)).Append(' ').Append(Inv(h)).Append(" re S\n");
    }

    private static void Text(StringBuilder sb, float x, float y, string text, float size, bool bold,
        bool white = false, bool courier = false, bool sourceSql = false, bool targetSql = false)
    {
        // Font resources F1, F2 and F3 are Helvetica, Helvetica-Bold and Courier, as declared in
        // WritePdf, and courier takes priority over bold. Colours are checked in order: white,
        // then source, then target, then near-black.
        var font = courier ? "F3" : bold ? "F2" : "F1";
        var col = white
            ? "1 1 1 rg "
            : sourceSql ? "0.60 0.20 0.07 rg "
            : targetSql ? "0.12 0.23 0.54 rg "
            : "0.11 0.12 0.14 rg ";
        // Each call is its own BT/ET text object, so Td places the text at absolute page
        // coordinates.
        sb.Append("BT /").Append(font).Append(' ').Append(Inv(size)).Append(" Tf ").Append(col)
            .Append(Inv(x)).Append(' ').Append(Inv(y)).Append(" Td (")
            .Append(PdfEscape(text)).Append(") Tj ET\n");
    }

    /// <summary>
    /// Gives the character budget for a column: a 110-point column gives (110 - 8) / 5.8 = 17.6, so
    /// 17, and the budget is never below 8.
    /// </summary>
    private static int CharsFor(float width) => Math.Max(8, (int)((width - 8) / CharW));

    private static int CharsForMono(float width) => Math.Max(8, (int)((width - 8) / SqlCharW));

    /// <summary>
    /// Word-wrap that keeps every character of the input, including spaces and punctuation.
    /// </summary>
    private static List<string> WrapWords(string text, int maxChars)
    {
        // Line endings are unified so that \r\n, \r and \n each start a new paragraph; null is
        // treated as empty.
        var normalized = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        var outLines = new List<string>();
        foreach (var rawPara in normalized.Split('\n'))
        {
            // Empty paragraphs keep their blank line, so an empty input still yields one empty
            // line.
            if (rawPara.Length == 0)
            {
                outLines.Add("");
                continue;
            }

            var current = new StringBuilder();
            // Pieces are packed greedily. With maxChars 10, "ab cd efghij" splits into "ab ", "cd
            // " and "efghij"; the first two fill 6 characters and the third would make 12, so the
            // lines are "ab cd " and "efghij".
            foreach (var piece in SplitForWrap(rawPara))
            {
                foreach (var chunk in ChunkWrap(piece, maxChars))
                {
                    if (current.Length == 0)
                    {
                        current.Append(chunk);
                    }
                    else if (current.Length + chunk.Length <= maxChars)
                    {
                        current.Append(chunk);
                    }
                    else
                    {
                        outLines.Add(current.ToString());
                        current.Clear();
                        current.Append(chunk);
                    }
                }
            }
            if (current.Length > 0)
                outLines.Add(current.ToString());
        }
        // Never returns an empty list, so row-height calculations always count at least one line.
        return outLines.Count > 0 ? outLines : new List<string> { "" };
    }

    /// <summary>
    /// Split text into chunks where delimiters (whitespace and some punctuation)
    /// stay attached to the preceding word.  This preserves every original char.
    /// </summary>
    private static IEnumerable<string> SplitForWrap(string para)
    {
        // For example, "dbo.My_Table (x)" yields "dbo.", "My_", "Table ", "(" and "x)".
        var buf = new StringBuilder();
        foreach (var ch in para)
        {
            buf.Append(ch);
            switch (ch)
            {
                case ' ':
                case '(':
                case ')':
                case '[':
                case ']':
                case '.':
                case '_':
                case '-':
                    yield return buf.ToString();
                    buf.Clear();
                    break;
            }
        }
        if (buf.Length > 0)
            yield return buf.ToString();
    }

    /// <summary>
    /// Hard-splits a piece longer than the budget: 25 characters at a budget of 10 give chunks of
    /// 10, 10 and 5.
    /// </summary>
    private static IEnumerable<string> ChunkWrap(string token, int maxChars)
    {
        if (token.Length <= maxChars)
        {
            yield return token;
            yield break;
        }
        for (int i = 0; i < token.Length; i += maxChars)
            yield return token.Substring(i, Math.Min(maxChars, token.Length - i));
    }

    /// <summary>
    /// Backslash-escapes the characters that delimit or escape a PDF literal string, and replaces
    /// control characters and anything outside printable ASCII with '?', so every character
    /// survives the ASCII encoding used for content streams.
    /// </summary>
    private static string PdfEscape(string text)
    {
        var sb = new StringBuilder();
        foreach (char ch in text ?? "")
        {
            if (ch == '(' || ch == ')' || ch == '\\')
                sb.Append('\\');
            if (ch < ' ' || ch > '~')
                sb.Append('?');
            else
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses invariant culture with up to three decimals, so the decimal separator is a dot in any
    /// locale; 5.8f prints as 5.8 and 36f as 36.
    /// </summary>
    private static string Inv(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Object numbers are fixed by position in objs: 1 is the catalog, 2 the page tree and 3 the
    /// image when present, followed by the three fonts and then a page plus its content stream for
    /// each page. With an image, the fonts are 4 to 6 and the first page is 7 with content 8;
    /// without one, the fonts are 3 to 5 and the first page is 6.
    /// </summary>
    private static void WritePdf(Stream fs, List<string> pages, byte[]? imgRgb, int imgW, int imgH)
    {
        // Guarantees at least one page, so the page tree is never empty.
        if (pages.Count == 0)
            pages.Add("BT /F1 10 Tf 36 580 Td (empty) Tj ET\n");

        bool hasImage = imgRgb is { Length: > 0 } && imgW > 0 && imgH > 0;
        var objs = new List<byte[]>();
        objs.Add(Enc("<< /Type /Catalog /Pages 2 0 R >>"));
        var kids = new StringBuilder("[");
        int first = hasImage ? 7 : 6;
        for (int i = 0; i < pages.Count; i++)
        {
            if (i > 0) kids.Append(' ');
            kids.Append(first + i * 2).Append(" 0 R");
        }
        kids.Append(']');
        objs.Add(Enc($"<< /Type /Pages /Kids {kids} /Count {pages.Count} >>"));

        if (hasImage)
        {
            // The RGB pixels are stored zlib-compressed, which is the format the FlateDecode
            // filter expects; Length is the compressed byte count.
            var z = Flate(imgRgb!);
            var imgDict = Encoding.ASCII.GetBytes(
                $"<< /Type /XObject /Subtype /Image /Width {imgW} /Height {imgH} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {z.Length} >>\nstream\n");
            var imgEnd = Encoding.ASCII.GetBytes("\nendstream");
            var imgBuf = new byte[imgDict.Length + z.Length + imgEnd.Length];
            Buffer.BlockCopy(imgDict, 0, imgBuf, 0, imgDict.Length);
            Buffer.BlockCopy(z, 0, imgBuf, imgDict.Length, z.Length);
            Buffer.BlockCopy(imgEnd, 0, imgBuf, imgDict.Length + z.Length, imgEnd.Length);
            objs.Add(imgBuf);
        }

        int f1 = hasImage ? 4 : 3;
        objs.Add(Enc("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"));
        objs.Add(Enc("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>"));
        objs.Add(Enc("<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>"));
        int f2 = f1 + 1, f3 = f1 + 2;

        for (int i = 0; i < pages.Count; i++)
        {
            int contentObj = first + i * 2 + 1;
            var xres = hasImage ? "/XObject << /Im1 3 0 R >> " : "";
            objs.Add(Enc($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Inv(PageW)} {Inv(PageH)}] /Contents {contentObj} 0 R " +
                         $"/Resources << {xres}/Font << /F1 {f1} 0 R /F2 {f2} 0 R /F3 {f3} 0 R >> >> >>"));
            objs.Add(StreamObj(pages[i]));
        }

        var ascii = Encoding.ASCII;
        void W(string s)
        {
            var b = ascii.GetBytes(s);
            fs.Write(b, 0, b.Length);
        }
        // Each object's byte offset is recorded before the object is written; index 0 stands for
        // the free object 0.
        W("%PDF-1.4\n");
        var offsets = new List<long> { 0 };
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(fs.Position);
            W($"{i + 1} 0 obj\n");
            fs.Write(objs[i], 0, objs[i].Length);
            W("\nendobj\n");
        }

        var xref = fs.Position;
        W($"xref\n0 {objs.Count + 1}\n");
        // Each cross-reference entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation,
        // a type letter, then a space and a newline.
        W("0000000000 65535 f \n");
        for (int i = 1; i < offsets.Count; i++)
            W($"{offsets[i]:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword, which readers use to find the
        // table.
        W($"trailer << /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }

    /// <summary>
    /// Wraps raw Deflate output in the zlib format: a two-byte header (0x78 0x01) before the data
    /// and the big-endian Adler-32 checksum of the uncompressed bytes after it, which accounts for
    /// the 6 extra bytes.
    /// </summary>
    private static byte[] Flate(byte[] raw)
    {
        using var ms = new MemoryStream();
        // The DeflateStream is disposed before ms is read so that all compressed data is flushed;
        // leaveOpen keeps ms usable afterwards.
        using (var d = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            d.Write(raw, 0, raw.Length);
        var body = ms.ToArray();
        var zlib = new byte[body.Length + 6];
        zlib[0] = 0x78;
        zlib[1] = 0x01;
        Buffer.BlockCopy(body, 0, zlib, 2, body.Length);
        uint sum = Adler32(raw);
        zlib[^4] = (byte)(sum >> 24);
        zlib[^3] = (byte)(sum >> 16);
        zlib[^2] = (byte)(sum >> 8);
        zlib[^1] = (byte)sum;
        return zlib;
    }

    private static uint Adler32(byte[] data)
    {
        // Adler-32: a is 1 plus the sum of the bytes, and b is the sum of the running values of a,
        // both modulo 65521, the largest prime below 65536. For the single byte 1, a = 2 and b =
        // 2, giving 0x00020002.
        uint a = 1, b = 0;
        const uint mod = 65521;
        foreach (var x in data) { a = (a + x) % mod; b = (b + a) % mod; }
        return (b << 16) | a;
    }

    private static byte[] Enc(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// Wraps a content string as a stream object whose Length is its ASCII byte count, which
    /// readers need in order to locate endstream.
    /// </summary>
    private static byte[] StreamObj(string stream)
    {
        var body = Encoding.ASCII.GetBytes(stream);
        var head = Encoding.ASCII.GetBytes($"<< /Length {body.Length} >>\nstream\n");
        var tail = Encoding.ASCII.GetBytes("\nendstream");
        var obj = new byte[head.Length + body.Length + tail.Length];
        Buffer.BlockCopy(head, 0, obj, 0, head.Length);
        Buffer.BlockCopy(body, 0, obj, head.Length, body.Length);
        Buffer.BlockCopy(tail, 0, obj, head.Length + body.Length, tail.Length);
        return obj;
    }
}
