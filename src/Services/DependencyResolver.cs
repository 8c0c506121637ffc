/*
 * Turns a user's choice of generated auto-apply files into a run plan for each database. Expand
 * matches the choice by full path or file name and can grow it with predecessor files until
 * nothing new is added. It then blocks dependency objects found only as manual files and spreads
 * each block along predecessor chains. Dependencies come from schema-qualified REFERENCES clauses,
 * text mentions of other object keys in the same database, and the source model's foreign keys.
 * Object identity is the ObjectKey string compared case-insensitively, and files are compared with
 * FileComparer.
 */
using VelreRo.SchemaCompare.Engine.Core.Models;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Services;

/// <summary>Selection plan derived from a full generated deploy (read-only metadata use).</summary>
public sealed class DeployPlanItem
{
    public string Database { get; init; } = "";
    public string ObjectName { get; init; } = "";
    public string Purpose { get; init; } = "";
    public string FileName { get; init; } = "";
    public string Reason { get; init; } = "";
}

/// <summary>
/// Filled by Expand: each auto file of each database lands in exactly one of WillRun, BlockedManual
/// or Skipped, and BlockedManual also lists the manual files that caused a block.
/// </summary>
public sealed class DeploySelectionPlan
{
    public List<DeployAutoFile> WillRun { get; } = new();
    public List<DeployPlanItem> BlockedManual { get; } = new();
    public List<DeployAutoFile> Skipped { get; } = new();

    /// <summary>
    /// Only files with a full path appear here; files known by name alone are left out.
    /// </summary>
    public IReadOnlyList<string> WillRunFileKeys =>
        WillRun.Select(f => f.FullPath).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
}

public static class DependencyResolver
{
    /// <summary>
    /// Expands user selection with predecessor auto files and blocks successors that need manual-only objects.
    /// Does not modify deploy content — scripts keep their original numbering.
    /// </summary>
    public static DeploySelectionPlan Expand(DatabaseModel? sourceModel, DeployScriptResult fullDeploy, IEnumerable<string> selectedAutoKeys, bool includeDependencies)
    {
        ArgumentNullException.ThrowIfNull(fullDeploy);
        // Blank keys are dropped and a null selection counts as empty; each key may be a full path
        // or a bare file name.
        var keys = new HashSet<string>((selectedAutoKeys ?? []).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
        var plan = new DeploySelectionPlan();

        foreach (var db in fullDeploy.Databases)
        {
            var all = db.AutoFiles.ToList();
            var selected = all.Where(f => keys.Contains(f.FullPath) || keys.Contains(f.FileName)).ToList();
            // Without dependencies the plan is the bare selection: nothing is added, no needs are
            // collected and no file gets blocked.
            var closure = includeDependencies
                ? Close(db, selected, sourceModel)
                : selected.ToHashSet(FileComparer.Instance);

            var neededKeys = includeDependencies ? NeededObjectKeys(db, closure, sourceModel) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (includeDependencies)
            {
                foreach (var needed in neededKeys)
                {
                    // Any auto file in this database counts, chosen or not, because Close already
                    // pulled in every auto file carrying a needed key. Only needs served solely by
                    // manual files block; a need matched by neither is left alone.
                    var autoSatisfiesNeed = all.Any(f => ObjectKey(f).Equals(needed, StringComparison.OrdinalIgnoreCase));
                    var manual = db.ManualFiles.Where(m => ObjectKey(m.ObjectName, m.FileName).Equals(needed, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (!autoSatisfiesNeed && manual.Count > 0)
                    {
                        blocked.Add(needed);
                        foreach (var m in manual)
                        {
                            plan.BlockedManual.Add(new DeployPlanItem
                            {
                                Database = db.Database,
                                ObjectName = string.IsNullOrWhiteSpace(m.ObjectName) ? needed : m.ObjectName,
                                Purpose = m.Purpose,
                                FileName = m.FileName,
                                Reason = "Required predecessor is manual-only and will not be auto-applied."
                            });
                        }
                    }
                }
            }

            // Each file's own needs are checked, so a file is blocked only if it depends on a
            // blocked object or predecessor file itself, not just because some other file in the
            // closure does. Blocking follows predecessor chains of any length, so nothing is
            // planned after a predecessor that will not run.
            var blockedFiles = closure.Where(f => blocked.Contains(ObjectKey(f))
                    || NeededObjectKeys(db, new HashSet<DeployAutoFile>(new[] { f }, FileComparer.Instance), sourceModel).Any(blocked.Contains))
                .ToHashSet(FileComparer.Instance);
            if (blockedFiles.Count > 0)
            {
                // Predecessors are worked out once per file, not again in every round.
                var predecessors = closure.ToDictionary(f => f, f => Predecessors(db, f, sourceModel).ToList(), FileComparer.Instance);
                // Each round blocks files that have a blocked predecessor and stops when a round
                // adds none. Example: C follows B, B follows A, and A is blocked; round one adds
                // B, round two adds C, and round three adds nothing.
                for (var grew = true; grew;)
                {
                    var next = closure.Where(f => !blockedFiles.Contains(f) && predecessors[f].Any(blockedFiles.Contains)).ToList();
                    blockedFiles.UnionWith(next);
                    grew = next.Count > 0;
                }
            }

            // Walks every auto file, not just the closure, in Order and then file-name order, so
            // unchosen files are recorded as skipped.
            foreach (var file in all.OrderBy(x => x.Order).ThenBy(x => x.FileName, StringComparer.OrdinalIgnoreCase))
            {
                var inClosure = closure.Contains(file);
                if (!inClosure)
                {
                    plan.Skipped.Add(file);
                    continue;
                }

                if (blockedFiles.Contains(file))
                {
                    plan.BlockedManual.Add(new DeployPlanItem
                    {
                        Database = db.Database,
                        ObjectName = file.ObjectName,
                        Purpose = file.Purpose,
                        FileName = file.FileName,
                        Reason = "Blocked because a required predecessor is manual-only."
                    });
                    continue;
                }

                plan.WillRun.Add(file);
            }
        }

        // Sorted across all databases together, so files from different databases interleave by
        // Order.
        plan.WillRun.Sort((a, b) =>
        {
            var c = a.Order.CompareTo(b.Order);
            return c != 0 ? c : string.Compare(a.FileName, b.FileName, StringComparison.OrdinalIgnoreCase);
        });
        return plan;
    }

    /// <summary>Pick generated auto files that create the requested native object names.</summary>
    public static IReadOnlyList<string> MatchObjectKeys(DeployScriptResult deploy, IEnumerable<string> objectNames)
    {
        // Names go through ObjectKey without a file name, so an unqualified name gets the dbo
        // schema; blank keys are dropped, and an empty set gives an empty result. Returns the full
        // paths of matching auto files from every database, in the form Expand accepts as
        // selection keys.
        var wanted = new HashSet<string>(
            (objectNames ?? [])
            .Select(n => ObjectKey(n, ""))
            .Where(n => n.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0) return Array.Empty<string>();

        return deploy.Databases
            .SelectMany(d => d.AutoFiles)
            .Where(f => wanted.Contains(ObjectKey(f)))
            .Select(f => f.FullPath)
            .ToList();
    }

    /// <summary>
    /// Each pass runs over a snapshot, because the set cannot change while it is being enumerated,
    /// and adds every predecessor of every member. Passes repeat until one adds nothing, so chains
    /// are followed to any depth. Predecessors yields only this database's auto files, so the
    /// result stays within them.
    /// </summary>
    private static HashSet<DeployAutoFile> Close(DeployDatabaseScript db, List<DeployAutoFile> selected, DatabaseModel? sourceModel)
    {
        var done = selected.ToHashSet(FileComparer.Instance);
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var file in done.ToList())
            {
                foreach (var dep in Predecessors(db, file, sourceModel))
                {
                    if (done.Add(dep))
                        changed = true;
                }
            }
        }
        return done;
    }

    /// <summary>
    /// Lazy, and may yield the same file more than once; Close adds the results to a set and Expand
    /// only tests them with Any.
    /// </summary>
    private static IEnumerable<DeployAutoFile> Predecessors(DeployDatabaseScript db, DeployAutoFile file, DatabaseModel? sourceModel)
    {
        // Files for the same object key with earlier purposes (e.g. create_unique_constraint before add_foreign_key).
        var key = ObjectKey(file);
        var order = PurposeOrder.Get(file.Purpose);
        foreach (var candidate in db.AutoFiles)
        {
            if (ReferenceEquals(candidate, file) || FileComparer.Instance.Equals(candidate, file))
                continue;
            if (!ObjectKey(candidate).Equals(key, StringComparison.OrdinalIgnoreCase))
                continue;
            if (PurposeOrder.Get(candidate.Purpose) < order)
                yield return candidate;
        }

        // Explicit object references: FK REFERENCES table and any other deployed object named in this script.
        foreach (var depKey in DirectDependencyKeys(file, sourceModel, db))
        {
            foreach (var candidate in db.AutoFiles)
            {
                if (!ObjectKey(candidate).Equals(depKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                yield return candidate;
            }
        }
    }

    /// <summary>Dependency object keys still needed by this file or selected closure.</summary>
    private static HashSet<string> NeededObjectKeys(DeployDatabaseScript db, HashSet<DeployAutoFile> files, DatabaseModel? sourceModel)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            foreach (var key in DirectDependencyKeys(file, sourceModel, db))
                result.Add(key);
        }
        return result;
    }

    /// <summary>
    /// Draws keys from three sources, leaving out the file's own key in each, and may repeat a key.
    /// Text mentions are searched only when a database is passed. Foreign keys are read only when a
    /// source model is given and holds a table under the file's own key.
    /// </summary>
    private static IEnumerable<string> DirectDependencyKeys(DeployAutoFile file, DatabaseModel? sourceModel, DeployDatabaseScript? db = null)
    {
        var self = ObjectKey(file);
        // Example: REFERENCES [sales].[Customer] gives s = sales and t = Customer, and REFERENCES
        // dbo.Orders gives dbo and Orders; an unqualified REFERENCES Orders(Id) does not match,
        // since a schema and dot are required.
        foreach (Match m in ReferencesRegex.Matches(file.Content ?? ""))
        {
            var key = NamedObjectModel.GetObjectKey(m.Groups["s"].Value, m.Groups["t"].Value);
            if (!key.Equals(self, StringComparison.OrdinalIgnoreCase))
                yield return key;
        }

        // Text heuristic: does this script name any other deployed object? (programmability, indexes, etc.)
        if (db != null)
        {
            // Manual files' objects are included here, which is how a manual-only object becomes a
            // need that Expand can block.
            foreach (var other in AllObjectKeys(db))
            {
                if (other.Equals(self, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (ContentReferences(file.Content, other))
                    yield return other;
            }
        }

        if (sourceModel == null) yield break;
        if (!sourceModel.Tables.TryGetValue(self, out var table)) yield break;

        foreach (var fk in table.ForeignKeys)
        {
            var key = NamedObjectModel.GetObjectKey(fk.ReferencedTableSchema, fk.ReferencedTable);
            if (!key.Equals(self, StringComparison.OrdinalIgnoreCase))
                yield return key;
        }
    }

    private static IEnumerable<string> AllObjectKeys(DeployDatabaseScript db)
    {
        foreach (var f in db.AutoFiles)
            yield return ObjectKey(f);
        foreach (var m in db.ManualFiles)
            yield return ObjectKey(m.ObjectName, m.FileName);
    }

    /// <summary>
    /// A key without a dot is matched as plain text. Otherwise the key splits at its first dot, and
    /// either the bracketed [schema].[name] or the bare schema.name form is accepted, ignoring
    /// case; a mixed form such as [sales].Customer is not recognised.
    /// </summary>
    private static bool ContentReferences(string? content, string objectKey)
    {
        if (string.IsNullOrEmpty(content) || string.IsNullOrEmpty(objectKey))
            return false;
        var parts = objectKey.Split('.', 2);
        if (parts.Length != 2)
            return content.Contains(objectKey, StringComparison.OrdinalIgnoreCase);
        var s = parts[0];
        var t = parts[1];
        return content.Contains($"[{s}].[{t}]", StringComparison.OrdinalIgnoreCase)
            || content.Contains(s + "." + t, StringComparison.OrdinalIgnoreCase);
    }

    internal static string ObjectKey(DeployAutoFile file) => ObjectKey(file.ObjectName, file.FileName);
    /// <summary>
    /// An object name containing a dot goes through as already qualified; otherwise dbo is supplied
    /// as the schema. Without a name, the file-name stem is split on double underscores and the
    /// second piece is used with no schema: 010__Orders__create_table.sql gives 010, Orders and
    /// create_table, so the key is built from Orders. Fewer than two pieces give an empty key.
    /// </summary>
    internal static string ObjectKey(string objectName, string fileName)
    {
        if (!string.IsNullOrWhiteSpace(objectName))
        {
            if (objectName.Contains('.', StringComparison.Ordinal) || objectName.Contains("].[", StringComparison.Ordinal))
                return NamedObjectModel.GetObjectKey("", objectName);
            return NamedObjectModel.GetObjectKey("dbo", objectName);
        }
        if (string.IsNullOrWhiteSpace(fileName))
            return "";
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var parts = stem.Split("__", StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return NamedObjectModel.GetObjectKey("", parts[1]);
        return "";
    }

    private static readonly Regex ReferencesRegex = new(
        @"REFERENCES\s+(?:\[(?<s>[^\]]+)\]|(?<s>\w+))\s*\.\s*(?:\[(?<t>[^\]]+)\]|(?<t>\w+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Two files are equal when both have full paths and those match; when either lacks a path,
    /// their file names are compared instead, ignoring case both ways. The hash uses the path when
    /// present, else the name.
    /// </summary>
    private sealed class FileComparer : IEqualityComparer<DeployAutoFile>
    {
        public static readonly FileComparer Instance = new();
        public bool Equals(DeployAutoFile? x, DeployAutoFile? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            if (!string.IsNullOrWhiteSpace(x.FullPath) && !string.IsNullOrWhiteSpace(y.FullPath))
                return string.Equals(x.FullPath, y.FullPath, StringComparison.OrdinalIgnoreCase);
            return string.Equals(x.FileName, y.FileName, StringComparison.OrdinalIgnoreCase);
        }
        public int GetHashCode(DeployAutoFile obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(
            string.IsNullOrWhiteSpace(obj.FullPath) ? obj.FileName : obj.FullPath);
    }
}
