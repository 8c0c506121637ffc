/*
 * Builds file-system-safe names for a sync run folder and for compare report file stems. Each name
 * is made from a timestamp, the data source and database name of both connections, and optionally
 * a project name. Every piece goes through SanitizeSegment, and any piece that ends up empty is
 * replaced with a fixed placeholder. The joined name is then cut by Truncate. The ConnectionInfo
 * overload of BuildReportFileStem only resolves data sources and database names before delegating
 * to the string overload, so both overloads produce the same stem.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>顯示別名資料夾命名（含時間_來源_來源資料庫_到_目的_目的資料庫，長度上限 140）</summary>
public static class RunFolderNaming
{
    public const int DefaultMaxLength = 140;

    public static string Build(
        string stamp,
        ConnectionInfo source,
        ConnectionInfo target,
        string? sourceDatabase = null,
        string? targetDatabase = null,
        int maxLength = DefaultMaxLength)
    {
        var sourcePart = SanitizeSegment(source.BuildDataSource());
        var targetPart = SanitizeSegment(target.BuildDataSource());
        // An explicit database argument overrides the connection's own Database, and a blank
        // argument counts as absent.
        var sourceDb = SanitizeSegment(string.IsNullOrWhiteSpace(sourceDatabase) ? source.Database : sourceDatabase);
        var targetDb = SanitizeSegment(string.IsNullOrWhiteSpace(targetDatabase) ? target.Database : targetDatabase);

        // Placeholders keep every underscore-separated slot filled, so the name keeps the same
        // shape even when a value sanitizes to nothing.
        if (string.IsNullOrWhiteSpace(sourcePart)) sourcePart = "src";
        if (string.IsNullOrWhiteSpace(targetPart)) targetPart = "tgt";
        if (string.IsNullOrWhiteSpace(sourceDb)) sourceDb = "db";
        if (string.IsNullOrWhiteSpace(targetDb)) targetDb = "db";

        // A blank stamp becomes the current local time, while a supplied stamp is sanitized and
        // falls back to "run" if nothing survives.
        var safeStamp = string.IsNullOrWhiteSpace(stamp)
            ? DateTime.Now.ToString("yyyyMMdd_HHmmss")
            : SanitizeSegment(stamp);
        if (string.IsNullOrWhiteSpace(safeStamp)) safeStamp = "run";

        var name = $"SchemaSync_{safeStamp}_{sourcePart}_{sourceDb}_to_{targetPart}_{targetDb}";
        // Each segment is capped at 40 characters, but the joined name can still exceed the limit,
        // so it is truncated; the limit is never below 40, so maxLength 10 yields 40.
        return Truncate(name, Math.Max(40, maxLength));
    }

    /// <summary>顯示別名複製報告檔名 SchemaCompare_{時間}_{來源}_{來源DB}_to_{目的}_{目的DB}（含副檔名由呼叫端接）</summary>
    public static string BuildReportFileStem(
        string stamp,
        ConnectionInfo source,
        ConnectionInfo target,
        string? sourceDatabase = null,
        string? targetDatabase = null,
        string? projectName = null,
        int maxLength = DefaultMaxLength)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        return BuildReportFileStem(
            stamp,
            source.BuildDataSource(),
            string.IsNullOrWhiteSpace(sourceDatabase) ? source.Database : sourceDatabase,
            target.BuildDataSource(),
            string.IsNullOrWhiteSpace(targetDatabase) ? target.Database : targetDatabase,
            projectName,
            maxLength);
    }

    /// <summary>顯示別名複製報告檔名（與字串參數重載一致）</summary>
    public static string BuildReportFileStem(
        string stamp,
        string sourceInstance,
        string sourceDatabase,
        string targetInstance,
        string targetDatabase,
        string? projectName = null,
        int maxLength = DefaultMaxLength)
    {
        var sourcePart = SanitizeSegment(sourceInstance);
        var targetPart = SanitizeSegment(targetInstance);
        var sourceDb = SanitizeSegment(sourceDatabase);
        var targetDb = SanitizeSegment(targetDatabase);

        if (string.IsNullOrWhiteSpace(sourcePart)) sourcePart = "src";
        if (string.IsNullOrWhiteSpace(targetPart)) targetPart = "tgt";
        if (string.IsNullOrWhiteSpace(sourceDb)) sourceDb = "db";
        if (string.IsNullOrWhiteSpace(targetDb)) targetDb = "db";

        var safeStamp = string.IsNullOrWhiteSpace(stamp)
            ? DateTime.Now.ToString("yyyyMMdd_HHmmss")
            : SanitizeSegment(stamp);
        if (string.IsNullOrWhiteSpace(safeStamp)) safeStamp = "run";

        var safeProject = SanitizeSegment(projectName);
        // The project segment is inserted only when it is non-empty after sanitizing and is not
        // "Default" in any casing.
        var useProject = safeProject.Length > 0 && !safeProject.Equals("Default", StringComparison.OrdinalIgnoreCase);
        var name = useProject
            ? $"SchemaCompare_{safeStamp}_{safeProject}_{sourcePart}_{sourceDb}_to_{targetPart}_{targetDb}"
            : $"SchemaCompare_{safeStamp}_{sourcePart}_{sourceDb}_to_{targetPart}_{targetDb}";
        return Truncate(name, Math.Max(40, maxLength));
    }

    /// <summary>
    /// Returns "" for null or whitespace input, otherwise a trimmed, underscore-joined segment no
    /// longer than maxSegmentLength.
    /// </summary>
    public static string SanitizeSegment(string? value, int maxSegmentLength = 40)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value.Trim())
        {
            // Spaces, tabs, control characters and the platform's invalid file-name characters all
            // become '_'.
            if (Array.IndexOf(InvalidChars, ch) >= 0 || ch < ' ')
            {
                sb.Append('_');
                continue;
            }
            // These characters are replaced explicitly so the result does not depend on how large
            // the platform's invalid-character set is.
            if (ch is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
            {
                sb.Append('_');
                continue;
            }
            sb.Append(ch);
        }
        // Runs of '_' collapse to one, and '_' or '.' at either edge is stripped; for example " my
        // server:1433 " becomes "my_server_1433".
        var cleaned = Regex.Replace(sb.ToString(), "_+", "_").Trim('_', '.');
        if (cleaned.Length > maxSegmentLength)
            cleaned = cleaned[..maxSegmentLength].TrimEnd('_', '.');
        return cleaned;
    }

    private static string Truncate(string name, int maxLength)
    {
        if (name.Length <= maxLength) return name;
        // For a 150-character name and limit 140, the first 140 characters are kept and any
        // trailing '_' or '.' is dropped.
        return name[..maxLength].TrimEnd('_', '.');
    }

    private static readonly char[] InvalidChars =
        Path.GetInvalidFileNameChars().Concat(new[] { ' ', '\t' }).Distinct().ToArray();
}
