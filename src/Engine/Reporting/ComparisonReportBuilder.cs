/*
 * Turns two captured database models into a report of object comparison rows grouped into category
 * sections, and merges several such reports into one. Build has AddNamed and AddTableChildren
 * append rows for every object kind to one shared list. ToSection then groups that list by
 * category, counts matches, and keeps only the non-matching rows, which SummarizeFromSections
 * totals. Definitions are compared as exact strings after Norm, which can strip filegroup clauses,
 * and Row truncates long values. Merge combines the sections of earlier reports category by
 * category through MergeSection.
 */
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>
/// Builds structured object comparison data from captured database models.
/// </summary>
public static class ComparisonReportBuilder
{
    /// <summary>
    /// A null source or target throws ArgumentNullException. Every row is tagged with source.Name
    /// as its database, and target.Name appears only in TargetDatabase. A null ignore argument
    /// leaves filegroup stripping off.
    /// </summary>
    public static ComparisonReport Build(
        DatabaseModel source,
        DatabaseModel target,
        string sourceLabel,
        string targetLabel,
        CompareIgnoreOptions ignore = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // The flag is true only when ignore is present and its Filegroups value is true.
        var filegroups = ignore?.Filegroups == true;
        var rows = new List<ComparisonReportRow>();

        AddNamed(rows, source.Name, "Schemas", "Schema", source.Schemas, target.Schemas, filegroups);
        AddNamed(rows, source.Name, "Tables", "Table", source.Tables, target.Tables, filegroups);
        AddNamed(rows, source.Name, "Views", "View", source.Views, target.Views, filegroups);
        AddNamed(rows, source.Name, "Stored procedures", "Stored procedure", source.Procedures, target.Procedures, filegroups);
        AddNamed(rows, source.Name, "Functions", "Function", source.Functions, target.Functions, filegroups);
        // Database settings are always compared with filegroup clauses kept, whatever the ignore
        // options say.
        AddNamed(rows, source.Name, "Database settings", "Database setting", source.DatabaseSettings, target.DatabaseSettings, false);
        // Table children are only compared for tables present on both sides. Their rows land in
        // the Indexes, Constraints and Triggers categories, so table triggers share the Triggers
        // section with the database triggers added next.
        AddTableChildren(rows, source.Name, source.Tables, target.Tables, filegroups);
        AddNamed(rows, source.Name, "Triggers", "Database trigger", source.DatabaseTriggers, target.DatabaseTriggers, filegroups);
        // Several object kinds share the "Other objects" category. Their rows end up in one
        // section and are told apart only by ObjectType.
        AddNamed(rows, source.Name, "Other objects", "User-defined data type", source.Types, target.Types, filegroups);
        AddNamed(rows, source.Name, "Other objects", "User-defined table type", source.TableTypes, target.TableTypes, filegroups);
        AddNamed(rows, source.Name, "Other objects", "XML schema collection", source.XmlSchemaCollections, target.XmlSchemaCollections, filegroups);
        AddNamed(rows, source.Name, "Other objects", "Sequence", source.Sequences, target.Sequences, filegroups);
        AddNamed(rows, source.Name, "Other objects", "Synonym", source.Synonyms, target.Synonyms, filegroups);
        AddNamed(rows, source.Name, "Other objects", "User", source.Users, target.Users, filegroups);
        AddNamed(rows, source.Name, "Other objects", "Role", source.Roles, target.Roles, filegroups);
        AddNamed(rows, source.Name, "Other objects", "Permission", source.Permissions, target.Permissions, filegroups);

        // Sections follow ComparisonReportCategories.DefaultOrder, so rows whose category is not
        // in that list never reach the report. A category with no matched and no mismatched rows
        // gets no section.
        var sections = ComparisonReportCategories.DefaultOrder
            .Select(cat => ToSection(cat, rows.Where(r => r.Category == cat)))
            .Where(s => s.MatchedCount > 0 || s.MismatchedCount > 0)
            .ToList();
        // Sections hold only non-matching rows, so the matched total must come from the section
        // counts rather than the rows.
        var summary = SummarizeFromSections(sections);

        return new ComparisonReport
        {
            SourceLabel = sourceLabel ?? "",
            TargetLabel = targetLabel ?? "",
            SourceDatabase = source.Name,
            TargetDatabase = target.Name,
            GeneratedUtc = DateTime.UtcNow,
            Summary = summary,
            Sections = sections
        };
    }

    /// <summary>
    /// Null parts are treated as an empty list, and null entries are skipped. Unlike Build, the
    /// labels are stored as given, even when null.
    /// </summary>
    public static ComparisonReport Merge(IReadOnlyList<ComparisonReport> parts, string sourceLabel, string targetLabel)
    {
        var list = (parts ?? Array.Empty<ComparisonReport>()).Where(p => p != null).ToList();
        if (list.Count == 0)
        {
            // With nothing to merge, the report holds a zero summary and no sections or database
            // names.
            return new ComparisonReport { SourceLabel = sourceLabel, TargetLabel = targetLabel, Summary = Summarize([]) };
        }

        if (list.Count == 1)
        {
            // A single part is returned as is, so the label arguments are ignored in this case.
            return list[0];
        }

        var sections = ComparisonReportCategories.DefaultOrder
            .Select(cat => MergeSection(cat, list))
            .Where(s => s.MatchedCount > 0 || s.MismatchedCount > 0)
            .ToList();

        return new ComparisonReport
        {
            SourceLabel = sourceLabel,
            TargetLabel = targetLabel,
            SourceDatabase = string.Join(", ", list.Select(p => p.SourceDatabase).Distinct(StringComparer.OrdinalIgnoreCase)),
            TargetDatabase = string.Join(", ", list.Select(p => p.TargetDatabase).Distinct(StringComparer.OrdinalIgnoreCase)),
            GeneratedUtc = DateTime.UtcNow,
            Summary = SummarizeFromSections(sections),
            Sections = sections
        };
    }

    private static ComparisonReportSection MergeSection(string category, List<ComparisonReport> parts)
    {
        var sections = parts.SelectMany(p => p.Sections.Where(s => s.Category == category)).ToList();
        // Rows from all parts are deduplicated by database, category, type, name and status, so the
        // same object of one database reported by two parts is counted once. MatchedCount is
        // summed rather than deduplicated, so a matched object seen in several parts counts once
        // per part.
        var rows = Dedupe(sections.SelectMany(s => s.Rows));
        return new ComparisonReportSection
        {
            Category = category,
            MatchedCount = sections.Sum(s => s.MatchedCount),
            MismatchedCount = rows.Count,
            Rows = rows
        };
    }

    /// <summary>
    /// Rows are counted by exact status strings, and a row with any other status is in none of the
    /// counts. For example, two Missing rows, one Extra row and no Definition Mismatch rows give a
    /// mismatched total of 3.
    /// </summary>
    private static ComparisonReportSummary Summarize(IReadOnlyList<ComparisonReportRow> rows)
    {
        var matched = rows.Count(r => r.Status == "Match");
        var missing = rows.Count(r => r.Status == "Missing in Target");
        var extra = rows.Count(r => r.Status == "Extra in Target");
        var mismatch = rows.Count(r => r.Status == "Definition Mismatch");
        var mismatched = missing + extra + mismatch;

        return new ComparisonReportSummary
        {
            MatchedCount = matched,
            MismatchedCount = mismatched,
            MissingInTargetCount = missing,
            ExtraInTargetCount = extra,
            DefinitionMismatchCount = mismatch,
            Brief = $"{matched} object(s) matched. {mismatched} object(s) did not match " +
                    $"({missing} missing in target, {extra} extra in target, {mismatch} definition mismatch)."
        };
    }

    private static ComparisonReportSummary SummarizeFromSections(IReadOnlyList<ComparisonReportSection> sections)
    {
        // Sections built by ToSection keep no Match rows, so Summarize would report zero matches.
        // The count is therefore replaced by the section sums, and Brief is rebuilt so it shows
        // that count.
        var summary = Summarize(sections.SelectMany(s => s.Rows).ToList());
        summary.MatchedCount = sections.Sum(s => s.MatchedCount);
        summary.Brief =
            $"{summary.MatchedCount} object(s) matched. {summary.MismatchedCount} object(s) did not match " +
            $"({summary.MissingInTargetCount} missing in target, {summary.ExtraInTargetCount} extra in target, {summary.DefinitionMismatchCount} definition mismatch).";
        return summary;
    }

    private static ComparisonReportSection ToSection(string category, IEnumerable<ComparisonReportRow> rows)
    {
        // Matches are counted before Dedupe runs, so match rows that differ only in case are each
        // counted, while mismatched rows are collapsed.
        var ordered = DropScopedDuplicates(rows).ToList();
        var mismatched = Dedupe(ordered.Where(r => r.Status != "Match"));

        return new ComparisonReportSection
        {
            Category = category,
            MatchedCount = ordered.Count(r => r.Status == "Match"),
            MismatchedCount = mismatched.Count,
            Rows = mismatched
        };
    }

    /// <summary>Drops scoped setting rows that duplicate a setting already listed under the same name.</summary>
    private static IEnumerable<ComparisonReportRow> DropScopedDuplicates(IEnumerable<ComparisonReportRow> rows)
    {
        // The name set holds every row of the category, the scoped rows included. It is built
        // before the loop, so filtering does not depend on row order.
        var list = rows.ToList();
        var names = new HashSet<string>(list.Select(r => r.ObjectName), StringComparer.OrdinalIgnoreCase);
        foreach (var row in list)
        {
            if (row.ObjectName.StartsWith("Scoped:", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix is cut off, so "Scoped:ANSI_NULLS" becomes "ANSI_NULLS". That row is
                // dropped when an unscoped "ANSI_NULLS" row, in any case, is in the same category.
                var bare = row.ObjectName["Scoped:".Length..];
                if (bare.Equals("MAXDOP", StringComparison.OrdinalIgnoreCase) && names.Contains("MaxDop"))
                    continue;
                if (names.Contains(bare))
                    continue;
            }

            yield return row;
        }
    }

    /// <summary>
    /// The key joins the database and the other fields with "|", so two names of one database that
    /// differ only in case collapse into one row, while rows of different databases stay apart.
    /// The first row of each group wins, and the result is sorted by object name.
    /// </summary>
    private static List<ComparisonReportRow> Dedupe(IEnumerable<ComparisonReportRow> rows) =>
        rows
            .GroupBy(r => $"{r.Database}|{r.Category}|{r.ObjectType}|{r.ObjectName}|{r.Status}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(r => r.ObjectName, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Each source entry yields exactly one row: Missing, Match or Definition Mismatch. A second
    /// pass adds one Extra row per key found only in target. Key lookups use whatever comparer the
    /// model dictionaries were built with.
    /// </summary>
    private static void AddNamed<T>(
        List<ComparisonReportRow> rows,
        string database,
        string category,
        string objectType,
        Dictionary<string, T> source,
        Dictionary<string, T> target,
        bool filegroups)
        where T : NamedObjectModel
    {
        foreach (var (name, obj) in source)
        {
            if (!target.TryGetValue(name, out var t))
            {
                // Missing rows carry the source definition and an empty target value.
                rows.Add(Row(database, category, objectType, Display(obj), "Missing in Target", Def(obj, filegroups), "", "Absent on target"));
                continue;
            }

            var srcDef = Def(obj, filegroups);
            var tgtDef = Def(t, filegroups);
            // The comparison is ordinal, so any difference in case or whitespace that is left
            // after Norm counts as a mismatch.
            if (string.Equals(srcDef, tgtDef, StringComparison.Ordinal))
            {
                rows.Add(Row(database, category, objectType, Display(obj), "Match", srcDef, tgtDef, "Definitions match"));
            }
            else
            {
                rows.Add(Row(database, category, objectType, Display(obj), "Definition Mismatch", srcDef, tgtDef, "Structure or value differs"));
            }
        }

        foreach (var (name, obj) in target)
        {
            if (!source.ContainsKey(name))
            {
                rows.Add(Row(database, category, objectType, Display(obj), "Extra in Target", "", Def(obj, filegroups), "Only on target"));
            }
        }
    }

    private static void AddTableChildren(
        List<ComparisonReportRow> rows,
        string database,
        Dictionary<string, TableModel> source,
        Dictionary<string, TableModel> target,
        bool filegroups)
    {
        // The union keeps the first spelling of each name. A table found on only one side is
        // skipped here because AddNamed already reports it as missing or extra.
        foreach (var tableName in source.Keys.Union(target.Keys, StringComparer.OrdinalIgnoreCase).ToList())
        {
            source.TryGetValue(tableName, out var src);
            target.TryGetValue(tableName, out var tgt);
            if (src == null || tgt == null)
            {
                continue;
            }

            // The display path falls back to the dictionary key when the table has no DisplayName.
            var tablePath = src.DisplayName ?? tableName;

            // Indexes are split by key type. Plain indexes go under Indexes, while primary keys
            // and unique keys are reported as constraints.
            AddChildSet(rows, database, "Indexes", "Index", tablePath, IndexMap(src, IndexKeyType.None), IndexMap(tgt, IndexKeyType.None), filegroups);
            AddChildSet(rows, database, "Constraints", "Primary key", tablePath, IndexMap(src, IndexKeyType.PrimaryKey), IndexMap(tgt, IndexKeyType.PrimaryKey), filegroups);
            AddChildSet(rows, database, "Constraints", "Unique constraint", tablePath, IndexMap(src, IndexKeyType.UniqueKey), IndexMap(tgt, IndexKeyType.UniqueKey), filegroups);
            AddChildSet(rows, database, "Constraints", "Foreign key", tablePath, NamedMap(src.ForeignKeys), NamedMap(tgt.ForeignKeys), filegroups);
            AddChildSet(rows, database, "Constraints", "Check constraint", tablePath, NamedMap(src.Checks), NamedMap(tgt.Checks), filegroups);
            AddChildSet(rows, database, "Constraints", "Default constraint", tablePath, DefaultMap(src), DefaultMap(tgt), filegroups);
            AddChildSet(rows, database, "Triggers", "Table trigger", tablePath, NamedMap(src.Triggers), NamedMap(tgt.Triggers), filegroups);
        }
    }

    /// <summary>
    /// The map is keyed case-insensitively by index name, so a later index with the same name, in
    /// any case, replaces the earlier entry. A null table gives an empty map.
    /// </summary>
    private static Dictionary<string, (string Name, string CanonicalDefinition)> IndexMap(TableModel table, IndexKeyType kind)
    {
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        if (table == null)
        {
            return map;
        }

        foreach (var idx in table.Indexes.Where(i => i.IndexKeyType == kind))
        {
            map[idx.Name] = (idx.Name, idx.CanonicalDefinition ?? "");
        }

        return map;
    }

    private static Dictionary<string, (string Name, string CanonicalDefinition)> NamedMap<T>(List<T> items)
        where T : class
    {
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        if (items == null)
        {
            return map;
        }

        foreach (var item in items)
        {
            // Name and definition are read by the runtime type. Items of any other type get an
            // empty name and are then skipped by the blank-name check below.
            var name = item switch
            {
                ForeignKeyModel f => f.Name,
                CheckConstraintModel c => c.Name,
                TriggerModel t => t.Name,
                _ => ""
            };
            var def = item switch
            {
                ForeignKeyModel f => f.CanonicalDefinition ?? "",
                CheckConstraintModel c => c.CanonicalDefinition ?? "",
                TriggerModel t => t.CanonicalDefinition ?? "",
                _ => ""
            };
            if (!string.IsNullOrWhiteSpace(name))
            {
                // A later item whose name matches an earlier one case-insensitively overwrites it.
                map[name] = (name, def);
            }
        }

        return map;
    }

    private static Dictionary<string, (string Name, string CanonicalDefinition)> DefaultMap(TableModel table)
    {
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        if (table == null)
        {
            return map;
        }

        foreach (var col in table.Columns)
        {
            // Columns with neither a default name nor default text have no default to compare.
            if (string.IsNullOrWhiteSpace(col.DefaultName) && string.IsNullOrWhiteSpace(col.DefaultText))
            {
                continue;
            }

            // An unnamed default is keyed by column. For example, column Status with text "(0)"
            // becomes "DEFAULT_Status" with definition "(0)". Only the default text is compared,
            // so a named default without text has an empty definition.
            var name = string.IsNullOrWhiteSpace(col.DefaultName) ? "DEFAULT_" + col.Name : col.DefaultName;
            map[name] = (name, col.DefaultText ?? "");
        }

        return map;
    }

    private static void AddChildSet(
        List<ComparisonReportRow> rows,
        string database,
        string category,
        string objectType,
        string tableName,
        Dictionary<string, (string Name, string CanonicalDefinition)> source,
        Dictionary<string, (string Name, string CanonicalDefinition)> target,
        bool filegroups)
    {
        foreach (var (name, obj) in source)
        {
            // The child name is appended in brackets to the table path. For example, table
            // "dbo.Orders" and key "PK_Orders" give "dbo.Orders.[PK_Orders]".
            var objectName = tableName + ".[" + obj.Name + "]";
            var srcDef = Norm(obj.CanonicalDefinition, filegroups);
            // The maps were built with OrdinalIgnoreCase, so a child whose name differs only in
            // case on the target still pairs up. The displayed name comes from the source side.
            if (!target.TryGetValue(name, out var t))
            {
                rows.Add(Row(database, category, objectType, objectName, "Missing in Target", srcDef, "", "Absent on target"));
                continue;
            }

            var tgtDef = Norm(t.CanonicalDefinition, filegroups);
            if (string.Equals(srcDef, tgtDef, StringComparison.Ordinal))
            {
                rows.Add(Row(database, category, objectType, objectName, "Match", srcDef, tgtDef, "Definitions match"));
            }
            else
            {
                rows.Add(Row(database, category, objectType, objectName, "Definition Mismatch", srcDef, tgtDef, "Structure or value differs"));
            }
        }

        foreach (var (name, obj) in target)
        {
            if (!source.ContainsKey(name))
            {
                // Target-only children use the target's spelling of the name and carry only a
                // target value.
                rows.Add(Row(database, category, objectType, tableName + ".[" + obj.Name + "]", "Extra in Target", "", Norm(obj.CanonicalDefinition, filegroups), "Only on target"));
            }
        }
    }

    /// <summary>
    /// Both values pass through Truncate, while Details is always one of the fixed phrases chosen
    /// by the callers.
    /// </summary>
    private static ComparisonReportRow Row(
        string database,
        string category,
        string objectType,
        string name,
        string status,
        string sourceValue,
        string targetValue,
        string details) =>
        new()
        {
            Database = database,
            Category = category,
            ObjectType = objectType,
            ObjectName = name,
            Status = status,
            SourceValue = Truncate(sourceValue),
            TargetValue = Truncate(targetValue),
            Details = details
        };

    /// <summary>
    /// Settings are shown by Name, and every other object by DisplayName.
    /// </summary>
    private static string Display(NamedObjectModel obj) =>
        obj is DatabaseSettingModel setting ? setting.Name : obj.DisplayName;

    private static string Def(NamedObjectModel obj, bool filegroups) =>
        Norm(obj.CanonicalDefinition, filegroups);

    /// <summary>
    /// A null value becomes an empty string before comparison. Filegroup clauses are stripped only
    /// when the flag is set, and both sides of a comparison always get the same treatment.
    /// </summary>
    private static string Norm(string value, bool filegroups)
    {
        var s = value ?? "";
        return filegroups ? SqlScriptNormalizer.StripFilegroupClauses(s) : s;
    }

    /// <summary>
    /// Null and empty values become "". A value longer than 8000 characters keeps its first 8000
    /// characters plus "...", so 9000 characters come out as 8003.
    /// </summary>
    private static string Truncate(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        return value.Length > 8000 ? value[..8000] + "..." : value;
    }
}
