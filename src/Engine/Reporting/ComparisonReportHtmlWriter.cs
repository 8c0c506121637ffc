/*
 * Renders a ComparisonReport as one self-contained HTML page and can save it to disk. ToHtml
 * builds the page in a StringBuilder in a fixed order: the inline style block, the brand header,
 * the summary cards, a counts table for each category, and then one table of unmatched rows for
 * each category that has any. The last cell of each row is filled by
 * ComparisonReportSideBySide.ToHtml, using the source and target SQL that
 * ComparisonReportPresentation extracts. Write calls ToHtml and stores the result at the given
 * path.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>
/// Writes a self-contained HTML comparison report: summary cards, counts by object type,
/// and per-category tables of unmatched objects with a side-by-side source/destination diff.
/// </summary>
public static class ComparisonReportHtmlWriter
{
    public static string ToHtml(ComparisonReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // HTML-encodes report text and turns null into an empty string, so characters such as "<"
        // in an object name show as text instead of breaking the markup.
        Func<string, string> enc = s => WebUtility.HtmlEncode(s ?? "");
        var sum = report.Summary;
        var logo = ReportBrandAssets.LogoDataUri();
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{enc("VelreRo Schema Compare")}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:0;background:#f6f8fa;color:#1b1f23}");
        sb.AppendLine(".brand{display:flex;align-items:center;gap:14px;background:#0f766e;color:#fff;padding:14px 24px}");
        sb.AppendLine(".brand img{height:40px;width:auto;background:#fff;border-radius:6px;padding:2px}");
        sb.AppendLine(".brand .product{font-size:22px;font-weight:700;letter-spacing:.02em}");
        sb.AppendLine(".brand .app{font-size:13px;opacity:.9}");
        sb.AppendLine(".brand .when{margin-left:auto;font-size:12px;text-align:right;opacity:.95}");
        sb.AppendLine(".wrap{padding:20px 24px 40px}");
        sb.AppendLine("h2{font-size:16px;border-bottom:1px solid #d0d7de;padding-bottom:6px}");
        sb.AppendLine(".meta{color:#57606a;font-size:13px;margin-bottom:12px}");
        sb.AppendLine(".brief{background:#fff;border:1px solid #d0d7de;border-radius:8px;padding:14px 16px;margin:12px 0}");
        sb.AppendLine(".grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:12px}");
        sb.AppendLine(".card{background:#fff;border:1px solid #d0d7de;border-radius:8px;padding:12px 14px}");
        sb.AppendLine(".card .label{font-size:11px;text-transform:uppercase;color:#57606a}");
        sb.AppendLine(".card .value{font-size:24px;font-weight:600}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;background:#fff;font-size:13px;margin-top:8px}");
        sb.AppendLine("th,td{border:1px solid #d0d7de;padding:8px 10px;text-align:left;vertical-align:top;word-break:break-word}");
        sb.AppendLine("th{background:#24292f;color:#fff}");
        sb.AppendLine("tr.miss td{background:#fff8e1}tr.diff td{background:#e8f4fd}tr.extra td{background:#ffebee}");
        // The diff-* classes style the markup placed in the last column. Their names have to match
        // the classes that ComparisonReportSideBySide emits, or that column renders unstyled.
        sb.AppendLine(".diff-pane{display:grid;grid-template-columns:1fr 1fr;gap:8px;min-width:480px}");
        sb.AppendLine(".diff-head{font-size:11px;font-weight:700;text-transform:uppercase;margin-bottom:4px}");
        sb.AppendLine(".diff-source .diff-head{color:#9a3412}.diff-dest .diff-head{color:#166534}");
        sb.AppendLine(".diff-body{font-family:Consolas,Cascadia Mono,monospace;font-size:11px;border:1px solid #d0d7de;border-radius:6px;overflow:auto;max-height:280px}");
        sb.AppendLine(".diff-line{white-space:pre-wrap;word-break:break-word;padding:1px 8px;line-height:1.35}");
        sb.AppendLine(".diff-eq{background:#f6f8fa;color:#1b1f23}");
        sb.AppendLine(".diff-del{background:#fecaca;color:#7f1d1d}");
        sb.AppendLine(".diff-ins{background:#bbf7d0;color:#14532d}");
        sb.AppendLine(".diff-span-del{background:#f87171;color:#fff}.diff-span-ins{background:#22c55e;color:#fff}");
        sb.AppendLine(".footer{margin-top:32px;font-size:11px;color:#57606a}");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine("<div class=\"brand\">");
        // When the logo is null or empty, the img element is left out and the header shows only
        // the text. The value is placed into src without encoding.
        if (!string.IsNullOrEmpty(logo))
        {
            sb.AppendLine($"<img src=\"{logo}\" alt=\"VelreRo\"/>");
        }
        sb.AppendLine("<div><div class=\"product\">VelreRo</div><div class=\"app\">Schema Compare</div></div>");
        sb.AppendLine($"<div class=\"when\">{enc(ComparisonReportPresentation.GeneratedLabel(report.GeneratedUtc))}</div>");
        sb.AppendLine("</div><div class=\"wrap\">");
        sb.AppendLine($"<div class=\"meta\">{enc(ComparisonReportPresentation.PairLabel(report))}</div>");
        sb.AppendLine("<h2>Summary</h2>");
        sb.AppendLine($"<div class=\"brief\">{enc(sum.Brief)}</div>");
        sb.AppendLine("<div class=\"grid\">");
        // The counts are interpolated directly rather than passed through enc, because they are
        // numbers and not free text.
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Matched</div><div class=\"value\">{sum.MatchedCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Did not match</div><div class=\"value\">{sum.MismatchedCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Missing in target</div><div class=\"value\">{sum.MissingInTargetCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Extra in target</div><div class=\"value\">{sum.ExtraInTargetCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Definition mismatch</div><div class=\"value\">{sum.DefinitionMismatchCount}</div></div>");
        sb.AppendLine("</div>");
        sb.AppendLine("<h2>Counts by object type</h2>");
        sb.AppendLine("<table><thead><tr><th>Category</th><th>Matched</th><th>Did not match</th></tr></thead><tbody>");
        // Every section gets a row here, even one with no unmatched rows, so each category's
        // counts appear even when the loop below skips its detail table.
        foreach (var s in report.Sections)
        {
            sb.AppendLine($"<tr><td>{enc(s.Category)}</td><td>{s.MatchedCount}</td><td>{s.MismatchedCount}</td></tr>");
        }
        sb.AppendLine("</tbody></table>");
        foreach (var section in report.Sections)
        {
            // A section with no rows gets no heading and no table. Without this check the page
            // would show empty "unmatched" tables.
            if (section.Rows.Count == 0)
            {
                continue;
            }
            sb.AppendLine($"<h2>{enc(section.Category)} — unmatched</h2>");
            sb.AppendLine("<table><thead><tr><th>Object</th><th>Kind</th><th>Status</th><th>Details</th><th>Diff (source | destination)</th></tr></thead><tbody>");
            foreach (var row in section.Rows)
            {
                // The status strings must match exactly, including case. For example, "Missing in
                // Target" maps to "miss", which gives the row a pale amber background. Any other
                // value gets an empty class and no tint.
                var css = row.Status switch
                {
                    "Missing in Target" => "miss",
                    "Definition Mismatch" => "diff",
                    "Extra in Target" => "extra",
                    _ => ""
                };
                // This opens the Diff cell without closing it. The side-by-side fragment is
                // appended next, and the cell is closed afterwards.
                sb.AppendLine($"<tr class=\"{css}\"><td>{enc(row.ObjectName)}</td><td>{enc(row.ObjectType)}</td>"
                    + $"<td>{enc(row.Status)}</td><td>{enc(row.Details)}</td><td>");
                // The fragment is appended as-is, without enc, because it is already HTML. Append
                // keeps it inside the open td.
                sb.Append(ComparisonReportSideBySide.ToHtml(
                    ComparisonReportPresentation.SourceSql(row),
                    ComparisonReportPresentation.TargetSql(row)));
                sb.AppendLine("</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }
        sb.AppendLine("<div class=\"footer\">Generated by VelreRo Schema Compare. Schema metadata only. No table data is read or modified.</div>");
        sb.AppendLine("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Creates the parent directory when the path names one, replaces any existing file, and
    /// returns the same path it was given.
    /// </summary>
    public static string Write(ComparisonReport report, string path)
    {
        var dir = Path.GetDirectoryName(path);
        // For a bare file name such as "report.html", the directory is empty, so nothing is
        // created and the file is written relative to the current directory.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        // UTF8Encoding(false) writes the file without a byte order mark. The charset is already
        // declared by the page's meta tag.
        File.WriteAllText(path, ToHtml(report), new UTF8Encoding(false));
        return path;
    }
}
