/*
 * Turns the change records from a schema comparison into SQL Server script files in one output
 * folder, plus two sqlcmd runner scripts and a plain-text run guide. Generate drives the flow.
 * WriteChangeScripts writes one script per group of mode, object and category and returns manifest
 * entries. EnrichManifestEntries gives each entry a phase, its blockers and its prerequisites, and
 * WriteMasterMigrationCatalog uses those fields to lay out the runners. The runners pull in the
 * per-object files through relative :r includes, so every file must stay in the same folder.
 * Groups whose SQL contains DROP TABLE are switched to manual mode, and that switch is also
 * written back onto the input records.
 */
using VelreRo.SchemaCompare.Engine.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

public sealed class SqlServerScriptGenerator : IScriptGenerator
{
    public DbEngineKind Kind => DbEngineKind.SqlServer;

    /// <summary>
    /// The output folder is created before any check, so the returned OutDir exists in every case.
    /// Nothing is added to the result's manifest when generateSql is false or the comparison has no
    /// changes.
    /// </summary>
    public ScriptGenerationResult Generate(CompareDatabaseResult compareResult, string srcInstance, string srcDb, string tgtInstance, string tgtDb, string outDir, bool generateSql)
    {
        Directory.CreateDirectory(outDir);
        var result = new ScriptGenerationResult { OutDir = outDir };
        if (!generateSql || compareResult.Changes.Count == 0) return result;

        // WriteChangeScripts already returns enriched entries. Enriching them a second time gives
        // the same result because EnrichManifestEntries clears Blockers and Prerequisites before
        // it refills them.
        var manifest = EnrichManifestEntries(
            WriteChangeScripts(compareResult.Changes, srcInstance, srcDb, tgtInstance, tgtDb, outDir));
        result.Manifest.AddRange(manifest);
        // The runner paths returned by the catalog writer are not kept; the result reports only
        // the folder and the manifest.
        WriteMasterMigrationCatalog(manifest, tgtDb, outDir, srcInstance, tgtInstance);
        return result;
    }

    /// <summary>
    /// Writes one .sql file per group, in the order each group first appears in changes, and
    /// returns one manifest entry per file. A file with the same name is overwritten.
    /// </summary>
    public static List<ManifestEntry> WriteChangeScripts(
        IEnumerable<SchemaChangeRecord> changes,
        string srcInstance, string srcDbName,
        string tgtInstance, string tgtDbName,
        string outDir)
    {
        var manifest = new List<ManifestEntry>();
        // The key contains the mode's string form, so auto and manual changes for the same object
        // and category end up in separate files. The first record supplies the display name,
        // purpose and run order for the whole group, and the Order values of later records are
        // never read.
        foreach (var objectGroup in changes.GroupBy(c => $"{c.Mode}|{c.ObjectKeySafe}|{c.Category}"))
        {
            var items = objectGroup.ToList();
            var first = items[0];
            var mode = first.Mode.ToString();
            var purpose = first.Category;
            var order = first.Order;

            // The word boundaries match "DROP TABLE" with any whitespace between the words, in any
            // case, but not when DROP is the end of a longer word. The text is searched anywhere
            // in the SQL, including inside comments. A null Sql is treated as empty.
            var containsDropTable = items.Any(it =>
                Regex.IsMatch(it.Sql ?? "", @"\bDROP\s+TABLE\b", RegexOptions.IgnoreCase | RegexOptions.Singleline));
            if (containsDropTable)
            {
                // The forced local mode drives the file prefix, the headers and the manifest
                // entry. Setting each record's Mode makes the change visible to anything that
                // reads the records afterwards.
                mode = "Manual";
                foreach (var it in items)
                {
                    // An empty note gets the full warning. An existing note gets the short suffix
                    // only if it does not already mention DROP TABLE, so running this again over
                    // the same records does not stack the suffix.
                    if (string.IsNullOrEmpty(it.RiskNote))
                        it.RiskNote = "Contains DROP TABLE  -  permanently destroys data. Review carefully before running.";
                    else if (!Regex.IsMatch(it.RiskNote, @"DROP\s+TABLE", RegexOptions.IgnoreCase))
                        it.RiskNote += " | Contains DROP TABLE  -  requires manual review.";
                    it.Mode = ChangeMode.Manual;
                }
            }

            var prefix = mode.Equals("Manual", StringComparison.OrdinalIgnoreCase) ? "manual" : "auto";
            // Every character other than a letter, digit, underscore, dot or hyphen becomes "_".
            // For example, "Sales DB/2" becomes "Sales_DB_2". The object key goes into the name
            // unchanged.
            var safeTgtDb = Regex.Replace(tgtDbName, @"[^\w.-]", "_");
            // The double underscores separate the database, object key and purpose. Two groups
            // that differ only in mode get different prefixes; an auto group forced to manual
            // above gets a "__forced" suffix so it cannot overwrite the manual group's file.
            var forced = containsDropTable && objectGroup.Key.StartsWith("Auto|", StringComparison.Ordinal) ? "__forced" : "";
            // Example: an auto group on database "Sales" with key "dbo_Orders" and purpose "index"
            // gives "auto_Sales__dbo_Orders__index.sql". If that group held a DROP TABLE, the name
            // would be "manual_Sales__dbo_Orders__index__forced.sql".
            var fileName = $"{prefix}_{safeTgtDb}__{first.ObjectKeySafe}__{purpose}{forced}.sql";
            var filePath = Path.Combine(outDir, fileName);

            // Each file starts with one block comment. Its run-order line shows the first record's
            // Order, which is the same value the manifest uses for sorting and phasing.
            var scriptLines = new List<string>
            {
                "/* ============================================================",
                " *  " + mode.ToUpperInvariant() + " schema change script",
                " *  Database : " + tgtDbName,
                " *  Object   : " + first.ObjectDisplay,
                " *  Purpose  : " + purpose,
                " *  Source   : " + srcInstance + " / " + srcDbName,
                " *  Target   : " + tgtInstance + " / " + tgtDbName,
                $" *  Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC",
                $" *  Run order: {order}  (apply auto_ scripts in ascending run-order)"
            };
            // This banner appears only in groups forced above, so a group that was already manual
            // gets no DROP TABLE banner, but its risk notes still carry the warning.
            if (containsDropTable)
            {
                scriptLines.Add(" *");
                scriptLines.Add(" *  !! CONTAINS DROP TABLE  -  forced to MANUAL for operator review !!");
            }
            scriptLines.Add(" *");
            scriptLines.Add($" *  Changes ({items.Count}):");
            foreach (var ch in items) scriptLines.Add(" *    - " + ch.Summary);

            // These lines only describe the sequence. The statements below are copied from the
            // records' Sql in list order, so the records must already be in that order.
            if (purpose == "pk_datatype_change")
            {
                scriptLines.Add(" *");
                scriptLines.Add(" *  REQUIRED RUN SEQUENCE (already ordered inside this script):");
                scriptLines.Add(" *    1) Drop FK constraints that reference the parent PK");
                scriptLines.Add(" *    2) Drop non-PK indexes on the parent that include PK columns");
                scriptLines.Add(" *    3) Drop the parent primary key");
                scriptLines.Add(" *    4) Alter parent PK column(s) to the source datatype");
                scriptLines.Add(" *    5) On each child: drop indexes on FK columns, then alter FK columns");
                scriptLines.Add(" *    6) Recreate the parent primary key from source");
                scriptLines.Add(" *    7) Recreate child indexes, then recreate foreign keys");
                scriptLines.Add(" *  Run this file ONCE as a unit  -  do not split or reorder the steps.");
            }

            // Only items with a non-empty risk note get a RISK line. A manual file whose items
            // have no notes shows just the banner.
            if (mode.Equals("Manual", StringComparison.OrdinalIgnoreCase))
            {
                scriptLines.Add(" *");
                scriptLines.Add(" *  !! MANUAL ACTION REQUIRED - review each item before running !!");
                foreach (var ch in items)
                    if (!string.IsNullOrEmpty(ch.RiskNote))
                        scriptLines.Add(" *    RISK [" + ch.Summary + "]: " + ch.RiskNote);
            }
            // "Single" falls through to the default branch of GetSqlRunHeaderLines, which names
            // this file in its run instructions.
            scriptLines.AddRange(GetSqlRunHeaderLines(fileName, tgtDbName, tgtInstance, outDir, "Single"));
            scriptLines.Add(" * ============================================================ */");
            scriptLines.Add("");
            // Doubling "]" keeps names that contain a closing bracket as one valid bracketed
            // identifier: "a]b" becomes [a]]b]. Both runner files escape the name the same way.
            scriptLines.Add($"USE [{tgtDbName.Replace("]", "]]")}];");
            scriptLines.Add("GO");
            scriptLines.Add("");
            // The session option lines from SmoScripting go after the USE batch and before any
            // change statements, so they apply to every statement in this file.
            scriptLines.AddRange(SmoScripting.SessionOptionsPreambleLines);

            var statementLines = new List<string>();
            // Programmable objects (views, functions, procedures, triggers) must each be alone in
            // their own batch, so in either mode every item gets a trailing GO and there is no
            // TRY/transaction wrapper.
            if (BatchStyle.Contains(purpose))
            {
                foreach (var it in items)
                {
                    // Each item is written with its summary as a -- comment, its body passed
                    // through the SmoScripting helpers, and its own GO.
                    statementLines.Add("-- " + it.Summary);
                    var body = SmoScripting.FormatProgrammableObjectSql(SmoScripting.StripLeadingSessionSetOptions(it.Sql));
                    statementLines.Add(body);
                    statementLines.Add("GO");
                    statementLines.Add("");
                }
            }
            else
            {
                // Single quotes are doubled because the label is embedded in T-SQL string literals
                // in the PRINT statements below. For example, O'Brien becomes O''Brien.
                var printLabel = $"[{tgtDbName}] {first.ObjectDisplay} {purpose}".Replace("'", "''");
                // With XACT_ABORT ON, a runtime error dooms the transaction instead of leaving
                // earlier statements of the group applied. Together with TRY/CATCH, the whole
                // group is applied or none of it is. NOCOUNT suppresses the row-count messages.
                statementLines.Add("SET XACT_ABORT ON;");
                statementLines.Add("SET NOCOUNT ON;");
                statementLines.Add("BEGIN TRY");
                statementLines.Add("    BEGIN TRANSACTION;");
                statementLines.Add("");
                foreach (var it in items)
                {
                    statementLines.Add("    -- " + it.Summary);
                    if (mode.Equals("Manual", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(it.RiskNote))
                        statementLines.Add("    -- RISK: " + it.RiskNote);
                    // Splitting on \r?\n accepts both Windows and Unix line endings. Every line is
                    // indented four spaces inside the TRY block, and a trailing newline in Sql
                    // yields one extra indented blank line.
                    var lines = Regex.Split(it.Sql ?? "", @"\r?\n");
                    foreach (var line in lines)
                        statementLines.Add("    " + line);
                    statementLines.Add("");
                }
                statementLines.Add("    COMMIT TRANSACTION;");
                statementLines.Add($"    PRINT 'SUCCESS: {printLabel} applied.';");
                statementLines.Add("END TRY");
                statementLines.Add("BEGIN CATCH");
                // ROLLBACK runs only while a transaction is still open. THROW then re-raises the
                // original error, so sqlcmd or the runner that included this file sees the batch
                // fail and not just the PRINT.
                statementLines.Add("    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;");
                statementLines.Add($"    PRINT 'FAILED: {printLabel} -> ' + ERROR_MESSAGE();");
                statementLines.Add("    THROW;");
                statementLines.Add("END CATCH");
                statementLines.Add("GO");
            }

            // The header lines and statements are joined with the platform newline and written as
            // UTF-8 without a byte order mark.
            var content = string.Join(Environment.NewLine, scriptLines.Concat(statementLines));

            File.WriteAllText(filePath, content, new UTF8Encoding(false));
            // The entry records the mode after any forcing. Phase, RequiresReview, Blockers and
            // Prerequisites stay unset until EnrichManifestEntries runs.
            manifest.Add(new ManifestEntry
            {
                Database    = tgtDbName,
                Object      = first.ObjectDisplay,
                Purpose     = purpose,
                Mode        = mode,
                Order       = order,
                ChangeCount = items.Count,
                FileName    = fileName,
                FilePath    = filePath
            });
        }
        return EnrichManifestEntries(manifest);
    }

    /// <summary>
    /// Manual scripts are labelled by purpose, with a catch-all label for other purposes. Any other
    /// mode is placed by order band. For example, order 85 gives "3 - Indexes &amp; Constraints",
    /// 141 gives "5 - Other", and zero or negative orders give "1 - Infrastructure". The band
    /// labels must match the phaseOrder array in WriteMasterMigrationCatalog exactly, because
    /// phases are compared with ==.
    /// </summary>
    public static string GetScriptPhase(int order, string mode, string purpose)
    {
        if (mode.Equals("Manual", StringComparison.OrdinalIgnoreCase))
        {
            return purpose switch
            {
                "pk_datatype_change" => "Manual: PK Datatype Change",
                "pk_change"          => "Manual: Primary Keys",
                "column_remove"      => "Manual: Column Drops",
                "table_rebuild"      => "Manual: Table Rebuild",
                "cleanup_drop"       => "Manual: Object Cleanup",
                _ => "Manual: Structural Review"
            };
        }

        if (order <= 40) return "1 - Infrastructure";
        if (order <= 70) return "2 - Tables & Columns";
        if (order <= 100) return "3 - Indexes & Constraints";
        if (order <= 140) return "4 - Programmable Objects";
        return "5 - Other";
    }

    /// <summary>
    /// Updates the given entries in place and returns them in their original order in a new list. A
    /// manual entry is looked at both as a possible blocker of others and as an entry that can
    /// itself be blocked.
    /// </summary>
    public static List<ManifestEntry> EnrichManifestEntries(IEnumerable<ManifestEntry> manifest)
    {
        var list = manifest.ToList();
        var manuals = list.Where(m => m.Mode.Equals("Manual", StringComparison.OrdinalIgnoreCase)).ToList();

        var result = new List<ManifestEntry>();
        foreach (var entry in list)
        {
            entry.Phase = GetScriptPhase(entry.Order, entry.Mode, entry.Purpose);
            entry.RequiresReview = entry.Mode.Equals("Manual", StringComparison.OrdinalIgnoreCase);
            entry.Blockers.Clear();
            // A manual entry blocks this one only if it is in the same database (case-insensitive)
            // and has a strictly lower Order. It must also target the same object, or have purpose
            // "type" or "pk_datatype_change", which block every later entry in the database, or be
            // a "pk_change" while this entry's purpose is exactly "index" or "constraints"
            // (compared case-sensitively). Example: a manual pk_change at order 30 on one table
            // blocks an auto "index" entry at order 80 on another table, but not an auto "column"
            // entry there.
            foreach (var manual in manuals.Where(m =>
                         m.Database.Equals(entry.Database, StringComparison.OrdinalIgnoreCase)
                         && m.Order < entry.Order
                         && (m.Object.Equals(entry.Object, StringComparison.OrdinalIgnoreCase)
                             || m.Purpose.Equals("type", StringComparison.OrdinalIgnoreCase)
                             || m.Purpose.Equals("pk_datatype_change", StringComparison.OrdinalIgnoreCase)
                             || (m.Purpose.Equals("pk_change", StringComparison.OrdinalIgnoreCase)
                                 && entry.Purpose is "index" or "constraints"))))
            {
                // The same blocker file name is kept only once, compared without case.
                if (!entry.Blockers.Contains(manual.FileName, StringComparer.OrdinalIgnoreCase))
                    entry.Blockers.Add(manual.FileName);
            }
            entry.Prerequisites.Clear();
            // Only manual entries get prerequisites. These are the auto entries for the same
            // database and object with a lower Order, listed in manifest order.
            if (entry.RequiresReview)
            {
                foreach (var pre in list.Where(m =>
                             m.Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase)
                             && m.Database.Equals(entry.Database, StringComparison.OrdinalIgnoreCase)
                             && m.Object.Equals(entry.Object, StringComparison.OrdinalIgnoreCase)
                             && m.Order < entry.Order))
                {
                    entry.Prerequisites.Add(pre.FileName);
                }
            }
            result.Add(entry);
        }
        return result;
    }

    /// <summary>
    /// Expects entries already enriched, because Phase and Blockers shape the master runbook. An
    /// auto entry whose Phase is not one of the five band labels is left out of the master file but
    /// still appears in the auto-only runner.
    /// </summary>
    public static (string MasterPath, string AutoOnlyPath) WriteMasterMigrationCatalog(
        IEnumerable<ManifestEntry> enrichedManifest,
        string tgtDbName,
        string outDir,
        string srcInstance,
        string tgtInstance)
    {
        // Sorts by Order, then by the mode string, so at equal orders "Auto" comes before
        // "Manual", then by file name. This sequence fixes the order of the :r lines in both
        // runners and of the manual listings.
        var manifest = enrichedManifest.OrderBy(m => m.Order).ThenBy(m => m.Mode).ThenBy(m => m.FileName).ToList();
        var autoScripts = manifest.Where(m => m.Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase)).ToList();
        var manualScripts = manifest.Where(m => m.Mode.Equals("Manual", StringComparison.OrdinalIgnoreCase)).ToList();
        var phaseOrder = new[]
        {
            "1 - Infrastructure",
            "2 - Tables & Columns",
            "3 - Indexes & Constraints",
            "4 - Programmable Objects",
            "5 - Other"
        };

        var masterLines = new List<string>
        {
            "/* ============================================================",
            " *  MASTER MIGRATION CATALOG  (_master_migration.sql)",
            " *  Database : " + tgtDbName,
            " *  Source   : " + srcInstance + "  (reference only  -  do not run scripts there)",
            " *  Target   : " + tgtInstance + "  (run all scripts here)",
            $" *  Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC",
            $" *  Auto scripts  : {autoScripts.Count}",
            $" *  Manual scripts: {manualScripts.Count}"
        };
        masterLines.AddRange(GetSqlRunHeaderLines("_master_migration.sql", tgtDbName, tgtInstance, outDir, "Master"));
        masterLines.Add(" * ============================================================ */");
        masterLines.Add("");
        masterLines.Add($"USE [{tgtDbName.Replace("]", "]]")}];");
        masterLines.Add("GO");
        masterLines.Add("");
        masterLines.AddRange(SmoScripting.SessionOptionsPreambleLines);

        // Phases are emitted in the fixed band order. A phase with no auto scripts is skipped
        // completely, and its checkpoint is skipped with it.
        foreach (var phase in phaseOrder)
        {
            var phaseAuto = autoScripts.Where(a => a.Phase == phase).ToList();
            if (phaseAuto.Count == 0) continue;

            // The checkpoint lists every manual script named as a blocker by any auto script in
            // this phase, trimmed, with blanks dropped and case ignored. A manual script that
            // blocks entries in several phases is listed at each of those checkpoints. The
            // checkpoint is only a block comment, so sqlcmd does not stop there.
            var blocking = phaseAuto.SelectMany(a => a.Blockers)
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Select(b => b.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (blocking.Count > 0)
            {
                masterLines.Add("/* ============================================================");
                masterLines.Add(" *  MANUAL ACTION REQUIRED - complete before this phase");
                foreach (var man in manualScripts.Where(m => blocking.Contains(m.FileName)))
                {
                    masterLines.Add($" *    {man.FileName}  [{man.Purpose}]  {man.Object}");
                    if (man.Prerequisites.Count > 0)
                        masterLines.Add(" *      prerequisites: " + string.Join("; ", man.Prerequisites));
                }
                masterLines.Add(" * ============================================================ */");
                masterLines.Add("");
            }

            masterLines.Add($"/* === PHASE: {phase} === */");
            foreach (var entry in phaseAuto)
            {
                masterLines.Add($"-- {entry.FileName}  ({entry.Object} / {entry.Purpose})");
                // The :r paths are bare file names, so sqlcmd must run with the output folder as
                // its working directory, as the header instructs.
                masterLines.Add($":r {entry.FileName}");
                masterLines.Add("GO");
                masterLines.Add("");
            }
        }

        // Every manual script is listed here with its :r commented out, so this runner never
        // executes one.
        if (manualScripts.Count > 0)
        {
            masterLines.Add("/* ============================================================");
            masterLines.Add(" *  FINAL MANUAL ACTIONS (not included in auto sequence)");
            masterLines.Add(" *  Review each script; run only after all auto phases succeed.");
            masterLines.Add(" * ============================================================ */");
            foreach (var man in manualScripts)
            {
                masterLines.Add($"-- MANUAL: {man.FileName}");
                masterLines.Add($"--   Object  : {man.Object}");
                masterLines.Add($"--   Purpose : {man.Purpose}");
                if (man.Purpose == "pk_datatype_change")
                {
                    masterLines.Add("--   SEQUENCE: 1) drop referencing FKs  2) drop parent indexes on PK cols");
                    masterLines.Add("--             3) drop parent PK  4) alter parent PK columns");
                    masterLines.Add("--             5) child: drop FK-col indexes + alter columns");
                    masterLines.Add("--             6) recreate parent PK  7) recreate child indexes + FKs");
                    masterLines.Add("--   Run this file as one unit (steps already ordered inside the script).");
                }
                if (man.Prerequisites.Count > 0)
                    masterLines.Add($"--   Run after: {string.Join("; ", man.Prerequisites)}");
                masterLines.Add($"-- :r {man.FileName}");
                masterLines.Add("");
            }
        }

        var masterPath = Path.Combine(outDir, "_master_migration.sql");
        File.WriteAllText(masterPath, string.Join(Environment.NewLine, masterLines), new UTF8Encoding(false));

        // Only pk_datatype_change manuals get their own section in the guide. The other manual
        // scripts appear only through the runbook it points to.
        var pkManuals = manualScripts.Where(m => m.Purpose == "pk_datatype_change").ToList();
        var readmeLines = new List<string>
        {
            "SCHEMA SYNC  -  RUN ON TARGET SERVER ONLY",
            "========================================",
            "Target instance : " + tgtInstance,
            "Target database : " + tgtDbName,
            "Source (ref)    : " + srcInstance,
            $"Generated (UTC) : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
            "Run folder      : " + outDir,
            "",
            "WHICH FILE TO RUN ON TARGET?",
            "",
            "  _master_auto_only.sql",
            "    -> One-shot apply of ALL auto_ scripts (safe changes only).",
            "    -> Use when NO manual_ scripts exist, OR manual_ scripts are already done.",
            "    -> Best for CI / dev->uat when everything is auto-safe.",
            "",
            "  _master_migration.sql",
            "    -> Guided runbook with MANUAL ACTION checkpoints between phases.",
            "    -> Use for UAT/Prod when manual_*.sql files exist (PK changes, etc.).",
            "    -> Stop at each checkpoint, run listed manual_ files, then continue.",
            ""
        };

        if (pkManuals.Count > 0)
        {
            readmeLines.AddRange(new[]
            {
                "PK COLUMN DATATYPE CHANGE  -  REQUIRED SEQUENCE",
                "---------------------------------------------",
                "These manuals already contain steps 1-7 in order. Run each file as a unit",
                "BEFORE dependent auto_ scripts (see checkpoints in _master_migration.sql):",
                ""
            });
            foreach (var pk in pkManuals)
                readmeLines.Add("  " + pk.FileName + "  " + pk.Object);
            readmeLines.AddRange(new[]
            {
                "",
                "  1) Drop FK constraints that reference the parent PK",
                "  2) Drop non-PK indexes on the parent that include PK columns",
                "  3) Drop the parent primary key",
                "  4) Alter parent PK column(s) to the source datatype",
                "  5) On each child: drop indexes on FK columns, then alter FK columns",
                "  6) Recreate the parent primary key from source",
                "  7) Recreate child indexes, then recreate foreign keys",
                ""
            });
        }

        // The commands run the auto-only runner. In sqlcmd, -E uses Windows authentication and -C
        // trusts the server certificate; the login and password are placeholders for the operator
        // to replace.
        readmeLines.AddRange(new[]
        {
            "COPY/PASTE (PowerShell  -  cd to this folder first):",
            "",
            "  cd \"" + outDir + "\"",
            "",
            $"  sqlcmd -S {tgtInstance} -d {tgtDbName} -U YourSqlLogin -P \"YourPassword\" -C -i \".\\_master_auto_only.sql\"",
            "",
            $"  sqlcmd -S {tgtInstance} -d {tgtDbName} -E -C -i \".\\_master_auto_only.sql\"",
            "",
            "See _manifest.csv for run order. Never run on source."
        });

        // The guide is rewritten on each run, and its path is not part of the returned tuple.
        File.WriteAllText(Path.Combine(outDir, "_README_RUN_ON_TARGET.txt"),
            string.Join(Environment.NewLine, readmeLines), new UTF8Encoding(false));

        // This runner includes every auto script in the sorted order, with no phase headings or
        // checkpoints. Manual scripts appear only as a count in the warning.
        var autoOnlyLines = new List<string>
        {
            "/* ============================================================",
            " *  AUTO-ONLY RUNNER  (_master_auto_only.sql)",
            " *  Database : " + tgtDbName,
            " *  Source   : " + srcInstance + "  (reference only  -  do not run scripts there)",
            " *  Target   : " + tgtInstance + "  (run all scripts here)",
            $" *  Generated: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC",
            $" *  Auto scripts included: {autoScripts.Count}",
        };
        if (manualScripts.Count > 0)
        {
            autoOnlyLines.Add($" *  WARNING: {manualScripts.Count} manual_ script(s) exist and are NOT in this file.");
            autoOnlyLines.Add(" *           Run them separately before/after  -  see _master_migration.sql.");
        }
        autoOnlyLines.AddRange(GetSqlRunHeaderLines("_master_auto_only.sql", tgtDbName, tgtInstance, outDir, "AutoOnly"));
        autoOnlyLines.Add(" * ============================================================ */");
        autoOnlyLines.Add("");
        autoOnlyLines.Add($"USE [{tgtDbName.Replace("]", "]]")}];");
        autoOnlyLines.Add("GO");
        autoOnlyLines.Add("");
        autoOnlyLines.AddRange(SmoScripting.SessionOptionsPreambleLines);
        foreach (var entry in autoScripts)
        {
            autoOnlyLines.Add($":r {entry.FileName}");
            autoOnlyLines.Add("GO");
            autoOnlyLines.Add("");
        }

        var autoOnlyPath = Path.Combine(outDir, "_master_auto_only.sql");
        File.WriteAllText(autoOnlyPath, string.Join(Environment.NewLine, autoOnlyLines), new UTF8Encoding(false));

        return (masterPath, autoOnlyPath);
    }

    /// <summary>
    /// Returns body lines for a block comment the caller has already opened and will close.
    /// "AutoOnly" and "Master" get runner-specific text. Any other kind, including "Single",
    /// describes scriptFileName as a single change. The sqlcmd commands refer to scriptFileName
    /// relative to the run folder.
    /// </summary>
    private static IEnumerable<string> GetSqlRunHeaderLines(
        string scriptFileName, string tgtDbName, string tgtInstance, string runFolder, string kind)
    {
        var lines = new List<string>
        {
            " *",
            " *  WHERE TO RUN: TARGET server only (never on source).",
            " *  TARGET     : " + tgtInstance,
            " *  DATABASE   : " + tgtDbName,
            " *  RUN FOLDER : " + runFolder,
            " *"
        };

        switch (kind)
        {
            case "AutoOnly":
                lines.Add(" *  WHICH FILE : _master_auto_only.sql  <-- use this for one-shot auto apply");
                lines.Add(" *  PURPOSE    : Applies all auto_ scripts in order (safe changes only).");
                lines.Add(" *               Does NOT run manual_ scripts. Use when no manual_ files exist,");
                lines.Add(" *               or after you have already executed every manual_ script.");
                break;
            case "Master":
                lines.Add(" *  WHICH FILE : _master_migration.sql  <-- use this for guided promotion");
                lines.Add(" *  PURPOSE    : Full runbook: auto_ phases + MANUAL ACTION checkpoints.");
                lines.Add(" *               Stop at each checkpoint, run listed manual_ files, then continue.");
                lines.Add(" *               Prefer this for UAT/Prod when manual_ scripts exist.");
                break;
            default:
                lines.Add(" *  FILE       : " + scriptFileName);
                lines.Add(" *  PURPOSE    : Single object/purpose change. Run after lower run-order scripts.");
                lines.Add(" *               Or use _master_auto_only.sql / _master_migration.sql instead.");
                break;
        }

        lines.Add(" *");
        lines.Add(" *  PREREQUISITE: cd to the run folder so :r includes resolve (master files only).");
        lines.Add(" *");
        lines.Add(" *  --- Copy/paste: PowerShell (run from any machine that reaches TARGET SQL) ---");
        lines.Add(" *");
        lines.Add(" *  cd \"" + runFolder + "\"");
        lines.Add(" *");
        lines.Add(" *  # SQL login (replace user/password):");
        lines.Add($" *  sqlcmd -S {tgtInstance} -d {tgtDbName} -U YourSqlLogin -P \"YourPassword\" -C -i \".\\{scriptFileName}\"");
        lines.Add(" *");
        lines.Add(" *  # Windows auth (if TARGET trusts your Windows account):");
        lines.Add($" *  sqlcmd -S {tgtInstance} -d {tgtDbName} -E -C -i \".\\{scriptFileName}\"");
        lines.Add(" *");
        lines.Add(" *  --- SSMS alternative (single .sql file, not master :r runner) ---");
        lines.Add(" *  Open the .sql file in SSMS -> connect to TARGET -> execute.");
        lines.Add(" *  For _master_*.sql, sqlcmd is required (:r includes). SSMS: enable Query -> SQLCMD Mode.");

        return lines;
    }

    /// <summary>
    /// Purposes in this set get one batch per item and no transaction wrapper. The lookup ignores
    /// case, so "View" also matches, unlike the exact == test for pk_datatype_change.
    /// </summary>
    private static readonly HashSet<string> BatchStyle = new(StringComparer.OrdinalIgnoreCase)
    {
        "view", "function", "stored_procedure", "db_trigger", "trigger"
    };
}
