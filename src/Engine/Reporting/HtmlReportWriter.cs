/*
 * Renders a compare run as one self-contained HTML page and writes it to disk. Write first counts
 * the differences by their Status text and by the level ChangeRisk.Classify reports. It then
 * emits, in order, the styles, run metadata, database pairs, summary cards, an optional security
 * banner, an optional deployment table and the difference table. Every piece of caller text passes
 * through Enc, so names and details cannot break the markup.
 */
using System.Net;
using System.Text;
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

public static class HtmlReportWriter
{
    public static string Write(
        IReadOnlyList<SchemaDifference> differences,
        string srcInstance,
        string tgtInstance,
        IReadOnlyList<(string SourceDb, string TargetDb)> pairs,
        string path,
        IReadOnlyList<CompareSummary>? deploySummaries = null)
    {
        // Encodes for HTML and turns null into an empty string, so a missing database name or
        // detail renders as an empty cell rather than throwing.
        static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Both clocks are read separately at call time, and the header shows the same run moment
        // in local time and in UTC.
        var now = DateTime.Now;
        var utc = DateTime.UtcNow;

        // Status values are matched as exact strings. Total excludes only Ignored, so a status
        // other than the four named ones counts in Total but in none of the status cards. For
        // example, 5 differences with 1 Ignored, 2 Missing in Target, 1 Definition Mismatch and 1
        // Extra in Target give Total 4, To add 2, To update 1 and Extra 1.
        int total          = differences.Count(d => d.Status != "Ignored");
        int missingInTgt   = differences.Count(d => d.Status == "Missing in Target");
        int mismatches     = differences.Count(d => d.Status == "Definition Mismatch");
        int extraInTgt     = differences.Count(d => d.Status == "Extra in Target");
        int ignoredCount   = differences.Count(d => d.Status == "Ignored");
        // The risk cards skip Ignored differences. Each of the three counts calls Classify again
        // for every difference, so a change to classification shows up in all three cards and in
        // the table.
        int highRiskCount  = differences.Count(d => d.Status != "Ignored" && ChangeRisk.Classify(d).Level == ChangeRiskLevel.High);
        int mediumRiskCount= differences.Count(d => d.Status != "Ignored" && ChangeRisk.Classify(d).Level == ChangeRiskLevel.Medium);
        int lowRiskCount   = differences.Count(d => d.Status != "Ignored" && ChangeRisk.Classify(d).Level == ChangeRiskLevel.Low);

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<title>Schema Comparison Report</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:24px;background:#f6f8fa;color:#1b1f23}");
        sb.AppendLine("h1{font-size:22px}h2{font-size:16px;border-bottom:1px solid #d0d7de;padding-bottom:6px}");
        sb.AppendLine(".meta{color:#57606a;font-size:13px;margin-bottom:16px}");
        sb.AppendLine(".grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:12px}");
        sb.AppendLine(".card{background:#fff;border:1px solid #d0d7de;border-radius:8px;padding:12px 14px}");
        sb.AppendLine(".card .label{font-size:11px;text-transform:uppercase;color:#57606a}");
        sb.AppendLine(".card .value{font-size:24px;font-weight:600}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;background:#fff;font-size:13px;margin-top:8px}");
        sb.AppendLine("th,td{border:1px solid #d0d7de;padding:8px 10px;text-align:left}");
        sb.AppendLine("th{background:#24292f;color:#fff}");
        sb.AppendLine("tr.miss td{background:#fff8e1}tr.diff td{background:#e8f4fd}tr.extra td{background:#ffebee}tr.ignore td{background:#f3f4f6}");
        sb.AppendLine(".footer{margin-top:32px;font-size:11px;color:#57606a}");
        sb.AppendLine(".banner{background:#fff4e5;border:1px solid #d29922;border-radius:8px;padding:12px 14px;margin:16px 0;color:#9a6700}");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine("<h1>Schema Comparison Report</h1>");
        sb.AppendLine($"<div class=\"meta\">Comparison run: <b>{Enc(now.ToString("yyyy-MM-dd HH:mm:ss"))}</b> (local) &middot; <b>{Enc(utc.ToString("yyyy-MM-dd HH:mm:ss"))}</b> UTC</div>");
        sb.AppendLine($"<div class=\"meta\">Source: <b>{Enc(srcInstance)}</b> &rarr; Target: <b>{Enc(tgtInstance)}</b></div>");

        sb.AppendLine("<h2>Databases compared</h2><table><thead><tr><th>Source</th><th>Target</th></tr></thead><tbody>");
        foreach (var (srcDb, tgtDb) in pairs)
            sb.AppendLine($"<tr><td>{Enc(srcDb)}</td><td>{Enc(tgtDb)}</td></tr>");
        sb.AppendLine("</tbody></table>");

        sb.AppendLine("<h2>Executive summary</h2><div class=\"grid\">");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Total</div><div class=\"value\">{total}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">To add</div><div class=\"value\">{missingInTgt}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">To update</div><div class=\"value\">{mismatches}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Extra on target</div><div class=\"value\">{extraInTgt}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Ignored</div><div class=\"value\">{ignoredCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">High risk</div><div class=\"value\">{highRiskCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Medium risk</div><div class=\"value\">{mediumRiskCount}</div></div>");
        sb.AppendLine($"<div class=\"card\"><div class=\"label\">Low risk</div><div class=\"value\">{lowRiskCount}</div></div>");
        sb.AppendLine("</div>");

        // A security-type difference shows the banner even when its status is Ignored.
        if (differences.Any(d => SecurityPrincipalPolicy.IsSecurityType(d.ObjectType)))
        {
            sb.AppendLine("<div class=\"banner\"><b>Security principals</b> — users, roles, and permissions are an opt-in compare. ");
            sb.AppendLine("Scripts are <b>Manual</b> only (never auto-deployed). sa/dbo/guest/public membership is not scripted.</div>");
        }

        // The section appears only if at least one summary was applied or reported NothingToApply.
        // Once it appears, every summary gets a row, including ones that did neither.
        if (deploySummaries != null && deploySummaries.Any(s => s.Applied || s.ApplyStatus == "NothingToApply"))
        {
            sb.AppendLine("<h2>Deployment &amp; verification</h2>");
            sb.AppendLine("<table><thead><tr><th>Target</th><th>Status</th><th>Applied</th><th>Failed</th><th>Verify</th></tr></thead><tbody>");
            foreach (var s in deploySummaries)
            {
                sb.AppendLine($"<tr><td>{Enc(s.TargetDatabase)}</td><td>{Enc(s.ApplyStatus)}</td>" +
                              $"<td>{s.AppliedCount}</td><td>{s.FailedCount}</td><td>{Enc(s.VerifyStatus)}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        // Only a truly empty list prints the no-differences line. A list holding only Ignored
        // entries still gets the full table.
        if (differences.Count == 0)
            sb.AppendLine("<p><b>No differences found</b> — schemas match across the compared object types.</p>");
        else
        {
            sb.AppendLine("<h2>Full difference detail</h2>");
            sb.AppendLine("<table><thead><tr><th>Database</th><th>Object type</th><th>Object</th><th>Status</th><th>Risk</th><th>Details</th></tr></thead><tbody>");
            foreach (var d in differences)
            {
                // Maps each status to a row class defined in the style block. An unrecognised
                // status gets an empty class and no background tint.
                string cls = d.Status switch
                {
                    "Missing in Target"  => "miss",
                    "Definition Mismatch"=> "diff",
                    "Extra in Target"    => "extra",
                    "Ignored"            => "ignore",
                    _ => ""
                };
                // Unlike the summary cards, each row shows a risk level even for Ignored
                // differences.
                var risk = ChangeRisk.Classify(d);
                sb.AppendLine($"<tr class=\"{cls}\"><td>{Enc(d.Database)}</td><td>{Enc(d.ObjectType)}</td>" +
                              $"<td>{Enc(d.ObjectName)}</td><td>{Enc(d.Status)}</td>" +
                              $"<td>{Enc(risk.Level.ToString())}</td><td>{Enc(d.Details)}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        sb.AppendLine("<div class=\"footer\">Generated by VelreRo Schema Compare (native SMO engine)</div>");
        sb.AppendLine("</body></html>");

        // The folder is taken from the full path, so a bare file name writes to the current
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // UTF8Encoding(false) writes no byte-order mark, and the charset meta tag declares UTF-8.
        // The returned value is the argument as given, not the resolved full path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return path;
    }
}
