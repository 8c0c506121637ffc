/*
 * Turns a source and destination text into a side-by-side diff, either as HTML columns or as
 * paired plain-text rows for fixed-width output. Both public entry points get their line pairing
 * from TextDiff.BuildSplit, with null inputs treated as empty. ToHtml renders each side's lines as
 * CSS-classed divs, with inline spans for changed character ranges. WrapPaired instead word-wraps
 * each side's lines to a width and pads the shorter side so both columns stay aligned row by row.
 */
using System.Net;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Engine.Reporting;

internal static class ComparisonReportSideBySide
{
    public static string ToHtml(string source, string destination)
    {
        var split = TextDiff.BuildSplit(source ?? "", destination ?? "", false);

        var sb = new System.Text.StringBuilder();
        sb.Append("<div class=\"diff-pane\">");
        sb.Append("<div class=\"diff-col diff-source\"><div class=\"diff-head\">Source</div>");
        // The source column marks its inline spans as deletions and the destination column marks
        // them as insertions, so the flag must match the list passed.
        AppendPane(sb, split.SourceLines, isSource: true);
        sb.Append("</div>");
        sb.Append("<div class=\"diff-col diff-dest\"><div class=\"diff-head\">Destination</div>");
        AppendPane(sb, split.TargetLines, isSource: false);
        sb.Append("</div></div>");
        return sb.ToString();
    }

    /// <summary>
    /// One visual row of the wrapped output: a slice of text and its line's diff operation for each
    /// side.
    /// </summary>
    internal readonly record struct SplitWrapRow(
        string Left,
        DiffOperation LeftOp,
        string Right,
        DiffOperation RightOp);

    public static IReadOnlyList<SplitWrapRow> WrapPaired(string source, string destination, int maxChars)
    {
        var split = TextDiff.BuildSplit(source ?? "", destination ?? "", false);
        var rows = new List<SplitWrapRow>();
        var lineCount = Math.Max(split.SourceLines.Count, split.TargetLines.Count);

        for (var row = 0; row < lineCount; row++)
        {
            // When one side has fewer split lines, a default line fills the gap, and WrapPlain
            // treats its text as empty if it is null.
            var srcLine = row < split.SourceLines.Count ? split.SourceLines[row] : new SplitDiffLine();
            var tgtLine = row < split.TargetLines.Count ? split.TargetLines[row] : new SplitDiffLine();
            var left = WrapPlain(srcLine.Text, maxChars);
            var right = WrapPlain(tgtLine.Text, maxChars);
            // Both sides emit the same number of rows, so the taller wrap sets the count. For
            // example, 3 wrapped pieces on the left and 1 on the right give 3 rows, with "" on the
            // right in rows 1 and 2.
            var wrapRows = Math.Max(left.Count, right.Count);

            for (var wr = 0; wr < wrapRows; wr++)
            {
                rows.Add(new SplitWrapRow(
                    wr < left.Count ? left[wr] : "",
                    srcLine.Operation,
                    wr < right.Count ? right[wr] : "",
                    tgtLine.Operation));
            }
        }

        // Callers always get at least one row, a blank Equal pair, even when both inputs are
        // empty.
        return rows.Count > 0 ? rows : new[] { new SplitWrapRow("", DiffOperation.Equal, "", DiffOperation.Equal) };
    }

    private static void AppendPane(
        System.Text.StringBuilder sb,
        IReadOnlyList<SplitDiffLine> lines,
        bool isSource)
    {
        sb.Append("<div class=\"diff-body\">");
        foreach (var line in lines)
        {
            var cls = line.Operation switch
            {
                DiffOperation.Delete => "diff-del",
                DiffOperation.Insert => "diff-ins",
                _ => "diff-eq",
            };
            sb.Append("<div class=\"diff-line ").Append(cls).Append("\">");
            if (line.Spans.Count == 0)
            {
                // An empty line is written as a single space so its div still holds a visible
                // line.
                sb.Append(Enc(line.Text.Length == 0 ? " " : line.Text));
            }
            else
            {
                AppendSpans(sb, line.Text, line.Spans, isSource);
            }

            sb.Append("</div>");
        }

        sb.Append("</div>");
    }

    private static void AppendSpans(
        System.Text.StringBuilder sb,
        string text,
        IReadOnlyList<DiffSpan> spans,
        bool isSource)
    {
        var pos = 0;
        // Spans are sorted by start before emitting, and pos tracks how much of the text has
        // already been written.
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            if (span.Start > pos)
            {
                sb.Append(Enc(text[pos..span.Start]));
            }

            // A span running past the text is clipped. For "abcdef" with spans (1,2) and (4,5),
            // the output is "a", a span "bc", "d", and then a span "ef" with its end clipped to 6.
            var end = Math.Min(text.Length, span.Start + span.Length);
            if (end > span.Start)
            {
                var cls = isSource ? "diff-span-del" : "diff-span-ins";
                sb.Append("<span class=\"").Append(cls).Append("\">");
                sb.Append(Enc(text[span.Start..end]));
                sb.Append("</span>");
            }

            pos = Math.Max(pos, end);
        }

        if (pos < text.Length)
        {
            sb.Append(Enc(text[pos..]));
        }
    }

    private static List<string> WrapPlain(string text, int maxChars)
    {
        // The width is raised to at least 8. CRLF and lone CR are both turned into LF so that each
        // source line becomes its own paragraph.
        maxChars = Math.Max(8, maxChars);
        var normalized = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        if (normalized.Length == 0)
        {
            return new List<string> { "" };
        }

        var output = new List<string>();
        foreach (var para in normalized.Split('\n'))
        {
            if (para.Length == 0)
            {
                // Blank paragraphs stay as blank rows so vertical spacing is kept.
                output.Add("");
                continue;
            }

            var buf = new System.Text.StringBuilder();
            foreach (var tok in Tokenize(para))
            {
                foreach (var chunk in Chunks(tok, maxChars))
                {
                    if (buf.Length == 0)
                    {
                        buf.Append(chunk);
                        continue;
                    }

                    // Greedy packing: a chunk joins the current row while the row fits maxChars.
                    // With width 10, "SELECT a, b FROM t" yields "SELECT a, " and "b FROM t".
                    if (buf.Length + chunk.Length <= maxChars)
                    {
                        buf.Append(chunk);
                    }
                    else
                    {
                        output.Add(buf.ToString());
                        buf.Clear();
                        buf.Append(chunk);
                    }
                }
            }

            if (buf.Length > 0)
            {
                output.Add(buf.ToString());
            }
        }

        return output.Count > 0 ? output : new List<string> { "" };
    }

    private static IEnumerable<string> Tokenize(string para)
    {
        var buf = new System.Text.StringBuilder();
        foreach (var c in para)
        {
            buf.Append(c);
            // The break character stays at the end of its token, so the tokens join back into the
            // original paragraph and wrapped rows keep trailing spaces and punctuation.
            if (c is ' ' or '(' or ')' or ',' or '-' or '.' or '[' or ']' or '_')
            {
                yield return buf.ToString();
                buf.Clear();
            }
        }

        if (buf.Length > 0)
        {
            yield return buf.ToString();
        }
    }

    private static IEnumerable<string> Chunks(string token, int maxChars)
    {
        // Only tokens wider than maxChars are cut into fixed slices. A 20-character token at width
        // 8 becomes slices of 8, 8 and 4.
        if (token.Length <= maxChars)
        {
            yield return token;
            yield break;
        }

        for (var i = 0; i < token.Length; i += maxChars)
        {
            yield return token.Substring(i, Math.Min(maxChars, token.Length - i));
        }
    }

    private static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");
}
