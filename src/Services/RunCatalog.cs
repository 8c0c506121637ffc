/*
 * Catalogs past compare runs by scanning the SchemaSync_* subfolders of an output root, and
 * deletes a run on request. For each folder, ReadRun takes the run time from the folder name and
 * the counts and instance names from the newest SchemaCompare_*.html report. It reads apply and
 * verify status from _deploy_report.csv, falling back to the folder name for instances and to
 * _manifest.csv for target databases. Unreadable folders are dropped and the rest are returned
 * newest first. Both CSV readers share SplitCsv, a small quote-aware field splitter.
 */
using System.Text;
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// Lists and deletes SchemaSync_* output folders.
/// </summary>
public static class RunCatalog
{
    /// <summary>
    /// Captures the eight date digits and six time digits that follow the prefix.
    /// </summary>
    private static readonly Regex StampRegex = new(@"^SchemaSync_(\d{8})_(\d{6})_", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Folder pattern: <c>SchemaSync_yyyyMMdd_HHmmss_{sourceInstance}_{sourceDb}_to_{targetInstance}_{targetDb}</c>.
    /// </summary>
    private static readonly Regex FolderConnRegex = new(
        @"^SchemaSync_\d{8}_\d{6}_(?<srcInst>.+)_(?<srcDb>.+)_to_(?<tgtInst>.+)_(?<tgtDb>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the bold source and target names around the report's &amp;rarr; arrow entity;
    /// captured text may still hold entities.
    /// </summary>
    private static readonly Regex HtmlSourceRegex = new(
        @"Source:\s*<b>(?<src>[^<]+)</b>\s*&rarr;\s*Target:\s*<b>(?<tgt>[^<]+)</b>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a label div directly followed by a value div holding only digits.
    /// </summary>
    private static readonly Regex CardRegex = new(
        @"<div class=""label"">(?<label>[^<]+)</div>\s*<div class=""value"">(?<value>\d+)</div>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<CompareRunEntry> ListRuns(string outputRoot)
    {
        // A blank or missing root gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(outputRoot) || !Directory.Exists(outputRoot))
            return Array.Empty<CompareRunEntry>();

        List<CompareRunEntry> result = new();
        // Folders ReadRun cannot read come back null and are left out.
        foreach (string dir in Directory.GetDirectories(outputRoot, "SchemaSync_*"))
        {
            CompareRunEntry? entry = ReadRun(dir);
            if (entry != null) result.Add(entry);
        }

        // Arguments are swapped for descending order; ReadRun always sets RunTimeLocal, falling
        // back to the folder's creation time.
        result.Sort((a, b) => Nullable.Compare(b.RunTimeLocal, a.RunTimeLocal));
        return result;
    }

    public static bool DeleteRun(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return false;
        // Safety: only ever touch SchemaSync_* folders.
        string? name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Separators are trimmed first so a path ending in a slash still yields its folder name;
        // only the prefix of that last segment is checked.
        if (name == null || !name.StartsWith("SchemaSync_", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to delete a folder that is not a SchemaSync_* run.");
        Directory.Delete(folderPath, recursive: true);
        return true;
    }

    /// <summary>Extracts source/target connection pairs from a run folder name (pure string parsing).</summary>
    public static bool TryParseConnectionsFromFolderName(string folderName, out ConnectionInfo? source, out ConnectionInfo? target)
    {
        source = null;
        target = null;
        string name = folderName ?? "";
        // Each group is greedy, so underscores inside names resolve by backtracking: after the
        // stamp, A_B_C_to_D_E gives source instance A_B, source database C, target instance D and
        // target database E.
        Match m = FolderConnRegex.Match(name);
        if (!m.Success) return false;
        source = new ConnectionInfo { Instance = m.Groups["srcInst"].Value, Database = m.Groups["srcDb"].Value };
        target = new ConnectionInfo { Instance = m.Groups["tgtInst"].Value, Database = m.Groups["tgtDb"].Value };
        return true;
    }

    private static CompareRunEntry? ReadRun(string folder)
    {
        try
        {
            string name = Path.GetFileName(folder);
            DateTime? ts = null;
            // A stamp that is not a valid date, such as month 13, leaves ts null, and the creation
            // time is used instead.
            var stampM = StampRegex.Match(name);
            if (stampM.Success &&
                DateTime.TryParseExact(stampM.Groups[1].Value + stampM.Groups[2].Value, "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime parsed))
                ts = parsed;

            // Report (HTML) for counts + source/target instances.
            string? htmlPath = Directory.GetFiles(folder, "SchemaCompare_*.html")
                .OrderByDescending(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
            // The report chosen is the one whose name sorts last by ordinal comparison; with none,
            // html stays empty, so both regexes match nothing and the counts stay zero.
            string html = htmlPath != null && File.Exists(htmlPath) ? File.ReadAllText(htmlPath) : "";

            string src = "", tgt = "";
            Match ms = HtmlSourceRegex.Match(html);
            if (ms.Success)
            {
                // Decoding turns entities such as &amp; back into characters.
                src = System.Net.WebUtility.HtmlDecode(ms.Groups["src"].Value.Trim());
                tgt = System.Net.WebUtility.HtmlDecode(ms.Groups["tgt"].Value.Trim());
            }

            // The Extra on target card becomes RemovedCount.
            int added = 0, changed = 0, extra = 0;
            foreach (Match mc in CardRegex.Matches(html))
            {
                string label = mc.Groups["label"].Value.Trim();
                // Digits that overflow an int fail TryParse and leave the count unchanged; if a
                // label repeats, the last card wins.
                if (int.TryParse(mc.Groups["value"].Value, out int v))
                {
                    if (label.Equals("To add", StringComparison.OrdinalIgnoreCase)) added = v;
                    else if (label.Equals("To update", StringComparison.OrdinalIgnoreCase)) changed = v;
                    else if (label.Equals("Extra on target", StringComparison.OrdinalIgnoreCase)) extra = v;
                }
            }

            string applyStatus = "Not applied";
            string verifyStatus = "";
            List<string> targets = new();

            string reportPath = Path.Combine(folder, "_deploy_report.csv");
            if (File.Exists(reportPath))
            {
                string[] lines = File.ReadAllLines(reportPath);
                // The first line is the header, so a file with only a header keeps the defaults.
                if (lines.Length > 1)
                {
                    List<string> applyVals = new();
                    List<string> dbVals = new();
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i])) continue;
                        var f = SplitCsv(lines[i]);
                        // Rows with fewer than six fields are ignored; field 0 is the target,
                        // field 4 the apply status and field 5 the verify status.
                        if (f.Count < 6) continue;
                        targets.Add(f[0]);
                        applyVals.Add(f[4]);
                        dbVals.Add(f[5]);
                    }
                    // If every row is Applied or NothingToApply, the first row's value is shown,
                    // so NothingToApply followed by Applied shows NothingToApply; otherwise the
                    // distinct values are joined, so Applied, Failed, failed gives Applied/Failed.
                    if (applyVals.Count > 0)
                        applyStatus = applyVals.All(s => s.Equals("Applied", StringComparison.OrdinalIgnoreCase) ||
                                                          s.Equals("NothingToApply", StringComparison.OrdinalIgnoreCase))
                            ? applyVals[0] : string.Join("/", applyVals.Distinct(StringComparer.OrdinalIgnoreCase));
                    // Verify status comes from the first kept row only.
                    if (dbVals.Count > 0) verifyStatus = dbVals[0];
                }
            }

            // Folder-name fallback.
            TryParseConnectionsFromFolderName(name, out ConnectionInfo? srcConn, out ConnectionInfo? tgtConn);
            if (srcConn != null && string.IsNullOrEmpty(src)) src = srcConn.Instance;
            if (tgtConn != null && string.IsNullOrEmpty(tgt)) tgt = tgtConn.Instance;

            // Targets column: prefer deploy-report entries; else manifest database names.
            List<string> manifestDbs = ReadManifestDatabases(folder);
            // Manifest databases are used only when the deploy report listed no targets.
            if (targets.Count == 0)
                targets.AddRange(manifestDbs);

            return new CompareRunEntry
            {
                FolderPath = folder,
                FolderName = name,
                RunTimeLocal = ts ?? Directory.GetCreationTime(folder),
                SourceInstance = src,
                TargetInstance = tgt,
                Targets = string.Join(", ", targets.Distinct(StringComparer.OrdinalIgnoreCase)),
                AddedCount = added,
                ChangedCount = changed,
                RemovedCount = extra,
                ApplyStatus = applyStatus,
                VerifyStatus = verifyStatus,
                ReportPath = htmlPath,
                SourceConnection = srcConn,
                TargetConnection = tgtConn,
            };
        }
        catch
        {
            // Any I/O or parse error drops this folder from the list instead of failing the whole
            // scan.
            return null;
        }
    }

    private static List<string> ReadManifestDatabases(string folder)
    {
        string manifest = Path.Combine(folder, "_manifest.csv");
        List<string> result = new();
        if (!File.Exists(manifest)) return result;
        try
        {
            string[] lines = File.ReadAllLines(manifest);
            if (lines.Length < 2) return result;
            var header = SplitCsv(lines[0]);
            // The Database column is found by header name, ignoring case; without it no names are
            // returned.
            int dbIdx = header.FindIndex(h => h.Equals("Database", StringComparison.OrdinalIgnoreCase));
            if (dbIdx < 0) return result;
            for (int i = 1; i < lines.Length; i++)
            {
                var f = SplitCsv(lines[i]);
                // Short rows and blank values are skipped.
                if (dbIdx < f.Count && !string.IsNullOrWhiteSpace(f[dbIdx])) result.Add(f[dbIdx]);
            }
        }
        catch { /* best effort */ }
        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Splits one line on commas outside quotes: for a,"b,c","x""y" the fields are a, b,c and x"y;
    /// the enclosing quote marks are not kept, and a field cannot span lines.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var result = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote becomes one literal quote and both characters are
                // consumed.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (c == ',' && !quoted)
            {
                result.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a trailing empty field.
        result.Add(sb.ToString());
        return result;
    }
}
