/*
 * Builds a deployable script text for each destination database folder under a run folder, and
 * lists the scripts that must be run by hand. Build chooses the folders, either from each
 * _master_auto_only.sql found or by scanning for auto_ and manual_ scripts, and hands each one to
 * BuildForFolder. BuildForFolder joins the auto scripts in include order with GO separators and
 * moves any script containing DROP TABLE to the manual list. It then applies Order, Purpose and
 * Object from _manifest.csv through ReadManifestMeta. Files that cannot be read become a SQL
 * comment rather than an exception.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// Locates the run output of a schema compare run. Per destination database
/// the run folder holds:
///   <run>/<database>/
///     _master_auto_only.sql          :r includes for safe changes
///     auto_*.sql, manual_*.sql, _manifest.csv
/// We parse those instead of re-deriving diff/dependency logic.
/// </summary>
public static class DeployScriptBuilder
{
    /// <summary>
    /// Matches a line holding only ":r" and one path with no whitespace in it, so an include whose
    /// path contains spaces is not picked up.
    /// </summary>
    private static readonly Regex IncludeLine = new(
        @"^\s*:r\s+(?<file>\S+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Takes the first "Database: name" anywhere in the master text, for example "-- Database:
    /// [Sales]" captures "[Sales]"; the brackets are stripped where it is used.
    /// </summary>
    private static readonly Regex DatabaseHeader = new(
        @"Database\s*:\s*(?<db>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A blank or missing folder gives an empty result. When any master file exists, only folders
    /// with a master are built, and folders holding just auto or manual scripts are ignored.
    /// </summary>
    public static DeployScriptResult Build(string runFolder)
    {
        var result = new DeployScriptResult();
        if (string.IsNullOrWhiteSpace(runFolder) || !Directory.Exists(runFolder))
            return result;

        // --- Preferred path: use generated master scripts ---
        var autoMasters = Directory
            .GetFiles(runFolder, "_master_auto_only.sql", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (autoMasters.Count > 0)
        {
            foreach (var master in autoMasters)
            {
                // GetDirectoryName returns null only for a root path, in which case the run folder
                // itself is used.
                var folder = Path.GetDirectoryName(master) ?? runFolder;
                var ds = BuildForFolder(folder, master);
                result.Databases.Add(ds);
            }
            return result;
        }

        // --- Fallback: every folder holding auto_*.sql or manual_*.sql ---
        var autoFiles = Directory
            .GetFiles(runFolder, "auto_*.sql", SearchOption.AllDirectories)
            .Concat(Directory.GetFiles(runFolder, "manual_*.sql", SearchOption.AllDirectories))
            .Select(f => Path.GetDirectoryName(f) ?? runFolder)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Folders are deduplicated without regard to case, so a folder holding both auto and
        // manual scripts is built once. A folder with only manual scripts still gets an entry,
        // with empty deploy text.
        foreach (var folder in autoFiles)
        {
            result.Databases.Add(BuildForFolder(folder, null));
        }

        return result;
    }

    private static DeployDatabaseScript BuildForFolder(string folder, string? master)
    {
        // The folder name is the default database name; a header in the master file replaces it.
        var db = new DeployDatabaseScript { Folder = folder, Database = new DirectoryInfo(folder).Name };

        List<string> includeOrder;
        if (master is not null && File.Exists(master))
        {
            var text = SafeRead(master);
            var hdr = DatabaseHeader.Match(text);
            if (hdr.Success)
                db.Database = hdr.Groups["db"].Value.Trim().Trim('[', ']');
            includeOrder = ExtractIncludeOrder(text);
        }
        else
        {
            // Without a master, only auto_*.sql directly in this folder is used, sorted as text,
            // so auto_10.sql comes before auto_2.sql.
            includeOrder = Directory.GetFiles(folder, "auto_*.sql")
                .Select(Path.GetFileName)
                .Where(static n => n is not null)
                .Select(static n => n!)
                .OrderBy(static n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Manifest is authoritative for Order/Purpose/Object when present.
        var meta = ReadManifestMeta(folder);

        var sb = new StringBuilder();
        // Counts the scripts actually appended, and serves as each auto file's Order when the
        // manifest has no row for it.
        var expanded = 0;
        foreach (var file in includeOrder)
        {
            var fullPath = Path.Combine(folder, file);
            if (!File.Exists(fullPath))
            {
                // A missing include leaves a warning comment in the script instead of failing, and
                // is not counted.
                sb.AppendLine($"-- WARNING: referenced script not found: {file}");
                sb.AppendLine();
                continue;
            }

            var content = SafeRead(fullPath);

            // Safety net: anything destructive that slipped into an auto file is NOT deployable.
            if (ContainsDropTable(content))
            {
                // The diverted file is neither appended nor counted; the manual_*.sql scan below
                // skips any file with the same name.
                db.ManualFiles.Add(new DeployManualFile { FileName = file, FullPath = fullPath, Content = content });
                continue;
            }

            sb.AppendLine($"-- ===== {file} =====");
            sb.AppendLine(content.TrimEnd());
            sb.AppendLine();
            // GO ends the batch, so each included file runs as its own batch.
            sb.AppendLine("GO");
            sb.AppendLine();
            expanded++;

            var auto = new DeployAutoFile { FileName = file, FullPath = fullPath, Content = content, Order = expanded };
            // The manifest Order replaces the running count; for example, the third appended file
            // with manifest Order 1 gets Order 1. AutoFiles itself stays in include order.
            if (meta.TryGetValue(file, out var m))
            {
                auto.Order = m.Order;
                auto.Purpose = m.Purpose;
                auto.ObjectName = m.Object;
            }
            db.AutoFiles.Add(auto);
            db.AutoFileCount++;
        }

        db.AutoDeployText = sb.ToString();

        // Any manual_*.sql on disk not already collected is surfaced too,
        // matched by file name.
        foreach (var f in Directory.GetFiles(folder, "manual_*.sql").OrderBy(static f => f, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(f);
            if (db.ManualFiles.Any(m => string.Equals(m.FileName, fileName, StringComparison.OrdinalIgnoreCase)))
                continue;
            db.ManualFiles.Add(new DeployManualFile { FileName = fileName, FullPath = f, Content = SafeRead(f) });
        }

        // Manual files with no manifest row keep the Order they were created with.
        foreach (var manual in db.ManualFiles)
        {
            if (meta.TryGetValue(manual.FileName, out var m))
            {
                manual.Order = m.Order;
                manual.Purpose = m.Purpose;
                manual.ObjectName = m.Object;
            }
        }
        // Sorts by Order, then by file name ignoring case, so files that share an Order stay in a
        // stable name order.
        db.ManualFiles.Sort((a, b) =>
        {
            var cmp = a.Order.CompareTo(b.Order);
            return cmp != 0 ? cmp : string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
        });

        return db;
    }

    /// <summary>Parse _manifest.csv → filename → (order, purpose, object).</summary>
    internal static Dictionary<string, (int Order, string Purpose, string Object)> ReadManifestMeta(string folder)
    {
        // Keys ignore case, so file names from the master or from disk match manifest rows written
        // in any case.
        var map = new Dictionary<string, (int, string, string)>(StringComparer.OrdinalIgnoreCase);
        var manifest = Path.Combine(folder, "_manifest.csv");
        if (!File.Exists(manifest)) return map;
        try
        {
            var lines = File.ReadAllLines(manifest);
            // An empty manifest or a header-only one yields no metadata.
            if (lines.Length < 2) return map;
            var header = ParseCsvLine(lines[0]);
            // Returns the first header column with that name, ignoring case, or -1 if no column
            // has it.
            int Idx(string name)
            {
                for (var i = 0; i < header.Count; i++)
                    if (string.Equals(header[i], name, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            }
            var iFile = Idx("FileName");
            var iOrder = Idx("Order");
            var iPurpose = Idx("Purpose");
            var iObject = Idx("Object");
            // FileName is the only column that is required; Order, Purpose and Object fall back to
            // defaults.
            if (iFile < 0) return map;
            for (var r = 1; r < lines.Length; r++)
            {
                if (string.IsNullOrWhiteSpace(lines[r])) continue;
                var cells = ParseCsvLine(lines[r]);
                if (iFile >= cells.Count) continue;
                var fn = cells[iFile].Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(fn)) continue;
                // A missing or non-integer Order, such as "abc", becomes 999, which places those
                // files after numbered ones when sorted.
                var ord = 999;
                if (iOrder >= 0 && iOrder < cells.Count && int.TryParse(cells[iOrder].Trim().Trim('"'), out var o))
                    ord = o;
                var purpose = iPurpose >= 0 && iPurpose < cells.Count ? cells[iPurpose].Trim().Trim('"') : "";
                var obj = iObject >= 0 && iObject < cells.Count ? cells[iObject].Trim().Trim('"') : "";
                // A later row for the same file name overwrites an earlier one.
                map[fn] = (ord, purpose, obj);
            }
        }
        catch
        {
            // manifest is optional metadata
        }
        return map;
    }

    /// <summary>
    /// Splits on commas outside quotes and drops the quote characters; a doubled quote inside
    /// quotes becomes one quote. For example a,"b,""c""" gives a and b,"c".
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        if (line is null) return result;
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(sb.ToString());
                sb.Clear();
            }
            else sb.Append(c);
        }
        // The last field is always added, so an empty line yields one empty cell and a trailing
        // comma yields a trailing empty cell.
        result.Add(sb.ToString());
        return result;
    }

    /// <summary>True if the statement text contains a real DROP TABLE (manual, not safe).</summary>
    public static bool ContainsDropTable(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return false;
        // The match ignores case and allows any whitespace between the words, so "drop" and
        // "table" on separate lines still match. It matches anywhere in the text, including
        // comments.
        return Regex.IsMatch(sql, @"\bDROP\s+TABLE\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static List<string> ExtractIncludeOrder(string masterText)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(masterText)) return list;
        // Line endings are converted from CRLF to LF before splitting, so the anchored include
        // pattern sees each line without a trailing carriage return.
        foreach (var line in masterText.Replace("\r\n", "\n").Split('\n'))
        {
            var m = IncludeLine.Match(line);
            // Includes keep master order, and a file included twice is expanded twice.
            if (m.Success) list.Add(m.Groups["file"].Value.Trim());
        }
        return list;
    }

    private static string SafeRead(string path)
    {
        // Read failures return a SQL comment instead. Because that text has no DROP TABLE, an
        // unreadable auto file is added to the deploy text as that comment.
        try { return File.ReadAllText(path); }
        catch { return "-- Could not read " + Path.GetFileName(path); }
    }
}
