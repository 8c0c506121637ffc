/*
 * Writes a Markdown guide of cross-version compatibility findings to a file and returns the same
 * path. It adds a header with the source and target labels and a finding count, then one section
 * per hit. Optional deploy guidance and SQL examples appear only when they are not blank.
 */
using System.Text;
using VelreRo.SchemaCompare.Engine.Core.Compatibility;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>Human-readable compatibility guide (Markdown). Schema only — no data.</summary>
public static class CompatibilityMarkdownWriter
{
    public static string Write(
        string path,
        IReadOnlyList<CompatibilityHit>? hits,
        string sourceLabel,
        string targetLabel)
    {
        // Only the path is required: hits may be null and are then reported as zero findings.
        ArgumentNullException.ThrowIfNull(path);
        var sb = new StringBuilder();
        sb.AppendLine("# VelreRo — version compatibility");
        sb.AppendLine();
        sb.AppendLine("Contains schema DDL guidance only. No table data is read or modified.");
        sb.AppendLine("These items are **never auto-applied**.");
        sb.AppendLine();
        sb.AppendLine($"- Source: {sourceLabel}");
        sb.AppendLine($"- Target: {targetLabel}");
        // The count line appears even when there are no hits, and it shows 0.
        sb.AppendLine($"- Findings: {hits?.Count ?? 0}");
        sb.AppendLine();

        if (hits is null || hits.Count == 0)
        {
            sb.AppendLine("No cross-version compatibility findings for this pair.");
        }
        else
        {
            foreach (var hit in hits)
            {
                sb.AppendLine($"## {hit.Title} (`{hit.RuleId}`)");
                sb.AppendLine();
                sb.AppendLine($"- Severity: **{hit.Severity}**");
                sb.AppendLine($"- Object: `{hit.ObjectKind}` {hit.ObjectName}");
                sb.AppendLine($"- Source: {hit.SourceLabel}");
                sb.AppendLine($"- Target: {hit.TargetLabel}");
                sb.AppendLine();
                // WhyItBreaks is written unconditionally, unlike the three optional sections
                // below.
                sb.AppendLine(hit.WhyItBreaks);
                sb.AppendLine();

                if (!string.IsNullOrWhiteSpace(hit.DeployGuidance))
                {
                    sb.AppendLine("### How to deploy");
                    sb.AppendLine();
                    sb.AppendLine(hit.DeployGuidance);
                    sb.AppendLine();
                }

                if (!string.IsNullOrWhiteSpace(hit.LegacyExample))
                {
                    sb.AppendLine("### Older / alternative T-SQL");
                    sb.AppendLine();
                    // Examples are fenced as sql blocks so Markdown viewers keep their layout and
                    // may highlight them.
                    sb.AppendLine("```sql");
                    sb.AppendLine(hit.LegacyExample);
                    sb.AppendLine("```");
                    sb.AppendLine();
                }

                if (!string.IsNullOrWhiteSpace(hit.ModernExample))
                {
                    sb.AppendLine("### Newer T-SQL");
                    sb.AppendLine();
                    sb.AppendLine("```sql");
                    sb.AppendLine(hit.ModernExample);
                    sb.AppendLine("```");
                    sb.AppendLine();
                }
            }
        }

        // The folder is taken from the full path, so a bare file name gives the current directory
        // and its creation is a no-op.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // An existing file at the path is overwritten.
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
