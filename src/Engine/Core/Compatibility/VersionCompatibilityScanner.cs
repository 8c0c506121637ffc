/*
 * Compares a source database model with a target by running every rule of a compatibility catalog
 * and returning one hit per firing. The engine identity of each side is resolved through the
 * catalog once, then each rule is routed either to a single database-wide check or to a per-object
 * check. Per-object checks walk the source objects of the kinds the rule names (or of all kinds),
 * first testing whether the object's data types or text match the rule, then whether the two
 * engine identities make it fire. Only source objects are inspected; the target contributes its
 * identity alone. Each hit carries deploy guidance assembled from the rule's texts plus a fixed
 * manual-apply note.
 */
using System.Text;
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

public static class VersionCompatibilityScanner {
    public static IReadOnlyList<CompatibilityHit> Scan(DatabaseModel source, DatabaseModel target) {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);
            // The catalog from VersionCompatibilityCatalog.LoadEmbedded is used; the null checks
            // run before it is loaded.
            return Scan(source, target, VersionCompatibilityCatalog.LoadEmbedded());
        }
    public static IReadOnlyList<CompatibilityHit> Scan(DatabaseModel source, DatabaseModel target, VersionCompatibilityCatalog catalog) {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(catalog);
            SqlEngineIdentity sourceIdentity = SqlEngineIdentity.From(source, catalog);
            SqlEngineIdentity targetIdentity = SqlEngineIdentity.From(target, catalog);
            var hits = new List<CompatibilityHit>();
            // Hits come out grouped by rule in catalog order, then by object kind, then by
            // collection enumeration order.
            foreach (CompatibilityRule rule in catalog.Rules) {
                if (IsDatabaseLevel(rule)) {
                    if (DatabaseRuleFires(rule, sourceIdentity, targetIdentity, catalog)) {
                        // A database-level rule yields at most one hit, named "(database)" with an
                        // empty key and the kind "DatabaseSettings".
                        hits.Add(ToHit(rule, sourceIdentity, targetIdentity, source.Name, "(database)", "", "DatabaseSettings"));
                    }
                } else {
                    foreach (var (kind, obj) in EnumerateSourceObjects(source, rule)) {
                        // The && short-circuits, so version conditions are only evaluated for
                        // objects whose content matched the rule.
                        if (ObjectMatches(rule, obj, kind) && RuleFires(rule, sourceIdentity, targetIdentity, catalog, obj)) {
                            hits.Add(ToHit(rule, sourceIdentity, targetIdentity, source.Name, obj.DisplayName, obj.Key, kind));
                        }
                    }
                }
            }
            return hits;
        }
    private static bool IsDatabaseLevel(CompatibilityRule rule) {
            // A rule with ObjectKinds but no regexes and no data types still counts as
            // database-level and is never checked per object.
            return !string.IsNullOrEmpty(rule.DatabaseSetting) || (rule.DefinitionRegexes.Count == 0 && rule.DataTypes.Count == 0);
        }
    private static bool DatabaseRuleFires(CompatibilityRule rule, SqlEngineIdentity src, SqlEngineIdentity tgt, VersionCompatibilityCatalog catalog) {
            if (src.IsUnknown || tgt.IsUnknown) {
                return false;
            }
            // For compatibility-level rules, the hit fires when the source level exceeds what the
            // target engine supports, e.g. max 150 and source 160; a max of 0 means no data and
            // never fires.
            if (string.Equals(rule.Id, "ss-compat-level-not-supported", StringComparison.OrdinalIgnoreCase) || string.Equals(rule.DatabaseSetting, "CompatibilityLevel", StringComparison.OrdinalIgnoreCase)) {
                int maxCompatibility = catalog.MaxSupportedCompatibility(tgt.EngineMajor);
                return maxCompatibility > 0 && src.CompatibilityLevel > maxCompatibility;
            }
            // Because && binds tighter than ||, rules whose id contains "psp" also fire when the
            // two levels straddle 160 or 170, not just their own minimum.
            if (rule.MinCompatibilityLevel is int minLevel && rule.Severity == CompatibilitySeverity.BehaviorChange) {
                return Straddles(src.CompatibilityLevel, tgt.CompatibilityLevel, minLevel) || rule.Id.Contains("psp", StringComparison.OrdinalIgnoreCase) && (Straddles(src.CompatibilityLevel, tgt.CompatibilityLevel, 160) || Straddles(src.CompatibilityLevel, tgt.CompatibilityLevel, 170));
            }
            return false;
        }
    private static bool RuleFires(CompatibilityRule rule, SqlEngineIdentity src, SqlEngineIdentity tgt, VersionCompatibilityCatalog catalog, NamedObjectModel obj) {
            // Unlike database rules, an unknown source identity does not stop object rules; only
            // an unknown target does.
            if (tgt.IsUnknown) {
                return false;
            }
            if (rule.Severity == CompatibilitySeverity.DiscontinuedOnTarget) {
                // The removal version takes precedence over the deprecation version. With removal
                // at 16, a target of major 16 or later fires; with neither set, the rule never
                // fires.
                int? cutoff = rule.RemovedEngineMajor ?? rule.DeprecatedEngineMajor;
                return cutoff.HasValue && tgt.EngineMajor >= cutoff.Value;
            }
            if (rule.Severity == CompatibilitySeverity.Deprecated) {
                // Deprecated rules fire for every matched object, whatever the versions.
                return true;
            }
            if (rule.Severity == CompatibilitySeverity.BehaviorChange) {
                if (rule.IntroducedEngineMajor is int introducedMajor && tgt.EngineMajor >= introducedMajor) {
                    // Example: introduced at 16, source 15 and target 16 fires. Source and target
                    // both 16 fires only if the target compatibility level is higher.
                    return src.EngineMajor < introducedMajor || tgt.EngineMajor > src.EngineMajor || tgt.CompatibilityLevel > src.CompatibilityLevel;
                }
                if (rule.MinCompatibilityLevel is int level) {
                    return Straddles(src.CompatibilityLevel, tgt.CompatibilityLevel, level);
                }
                return false;
            }
            // For remaining severities, a target engine older than the feature's introduction
            // means the object cannot exist there.
            if (rule.IntroducedEngineMajor is int introduced && tgt.EngineMajor < introduced) {
                return true;
            }
            if (rule.MinCompatibilityLevel is int minLevel) {
                bool introducedOnTarget = rule.IntroducedEngineMajor is not int introducedMajor || tgt.EngineMajor >= introducedMajor;
                // Example: minimum 130 and target level 120 fires if the feature exists on the
                // target engine. A target level of 0 or less is treated as unknown and never
                // fires.
                if (introducedOnTarget && tgt.CompatibilityLevel > 0 && tgt.CompatibilityLevel < minLevel) {
                    return true;
                }
            }
            return false;
        }
    private static bool ObjectMatches(CompatibilityRule rule, NamedObjectModel obj, string kind) {
            // These three rule ids bypass the generic data-type and regex matching below.
            if (rule.Id == "ss-json-native-type-2025") {
                return HasDataType(obj, rule.DataTypes);
            }
            if (rule.Id == "ss-memory-optimized-2014-plus") {
                string objectText = ObjectText(obj);
                return objectText.Contains("MEMORY_OPTIMIZED", StringComparison.OrdinalIgnoreCase) || objectText.Contains("NATIVE_COMPILATION", StringComparison.OrdinalIgnoreCase);
            }
            if (rule.Id == "ss-resumable-index-2017") {
                return ObjectText(obj).Contains("RESUMABLE", StringComparison.OrdinalIgnoreCase);
            }
            if (rule.DataTypes.Count > 0 && HasDataType(obj, rule.DataTypes)) {
                return true;
            }
            // A rule with data types but no regexes can only match through the data-type check
            // above, so it gets false here.
            if (rule.DefinitionRegexes.Count == 0) {
                return rule.DataTypes.Count == 0 && IsDatabaseLevel(rule);
            }
            string text = ObjectText(obj);
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }
            // Any single regex match is enough. A regex that times out counts as a miss, and the
            // next one is tried.
            foreach (Regex regex in rule.DefinitionRegexes) {
                try {
                    if (regex.IsMatch(text)) {
                        return true;
                    }
                } catch (RegexMatchTimeoutException) {
                }
            }
            return false;
        }
    private static bool HasDataType(NamedObjectModel obj, IReadOnlyList<string> types) {
            if (types.Count == 0) {
                return false;
            }
            if (obj is TableModel t) {
                // Table columns are checked by exact, case-insensitive type name before the looser
                // text search.
                foreach (ColumnModel column in t.Columns) {
                    foreach (string dt in types) {
                        if (string.Equals(column.DataTypeName, dt, StringComparison.OrdinalIgnoreCase)) {
                            return true;
                        }
                    }
                }
            }
            string text = ObjectText(obj);
            // The first listed type found in the text decides the result. A "json" hit is ignored
            // unless the object is a table or type. When it is accepted, it still needs "[json]"
            // or " json" in the text, and returns false otherwise without trying later types.
            foreach (string dt in types) {
                bool found = text.Contains(dt, StringComparison.OrdinalIgnoreCase)
                    && (!dt.Equals("json", StringComparison.OrdinalIgnoreCase) || obj is TableModel || obj is TypeModel);
                if (found) {
                    return !dt.Equals("json", StringComparison.OrdinalIgnoreCase) || text.Contains("[json]", StringComparison.OrdinalIgnoreCase) || text.Contains(" json", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
    /// <summary>
    /// Builds one text blob from the object's DDL and canonical definition; tables add their
    /// FK-less DDL, columns, indexes, checks and triggers so patterns can match any part of them.
    /// </summary>
    private static string ObjectText(NamedObjectModel obj) {
            var sb = new StringBuilder();
            sb.AppendLine(obj.CreateDdl);
            sb.AppendLine(obj.CanonicalDefinition);
            if (obj is TableModel t) {
                sb.AppendLine(t.CreateDdlWithoutFks);
                foreach (ColumnModel c in t.Columns) {
                    // The type name and computed expression share a line, so a pattern can see
                    // them together.
                    sb.Append(c.DataTypeName).Append(' ').AppendLine(c.ComputedText);
                    sb.AppendLine(c.DefaultText);
                }
                foreach (IndexModel i in t.Indexes) {
                    sb.AppendLine(i.CanonicalDefinition);
                }
                foreach (CheckConstraintModel ck in t.Checks) {
                    sb.AppendLine(ck.CanonicalDefinition);
                }
                foreach (TriggerModel tr in t.Triggers) {
                    sb.AppendLine(tr.CanonicalDefinition);
                    sb.AppendLine(tr.CreateDdl);
                }
            }
            return sb.ToString();
        }
    private static IEnumerable<(string Kind, NamedObjectModel Obj)> EnumerateSourceObjects(DatabaseModel source, CompatibilityRule rule) {
            // An empty ObjectKinds list means every kind in ObjectTypeOrder.All. Objects are
            // yielded lazily, per rule.
            IEnumerable<string> kinds = rule.ObjectKinds.Count > 0 ? rule.ObjectKinds : ObjectTypeOrder.All;
            foreach (string kind in kinds) {
                IReadOnlyDictionary<string, NamedObjectModel> coll = GetCollection(source, kind);
                foreach (NamedObjectModel obj in coll.Values) {
                    yield return (kind, obj);
                }
            }
        }
    private static IReadOnlyDictionary<string, NamedObjectModel> GetCollection(DatabaseModel db, string type) {
            // Kind names are compared case-sensitively. An unrecognised kind yields an empty
            // dictionary, so the rule simply finds nothing for it.
            if (type == "Schemas") {
                return Cast<SchemaModel>(db.Schemas);
            }
            if (type == "UserDefinedDataTypes") {
                return Cast<TypeModel>(db.Types);
            }
            if (type == "UserDefinedTableTypes") {
                return Cast<TypeModel>(db.TableTypes);
            }
            if (type == "XmlSchemaCollections") {
                return Cast<TypeModel>(db.XmlSchemaCollections);
            }
            if (type == "Sequences") {
                return Cast<SequenceModel>(db.Sequences);
            }
            if (type == "Synonyms") {
                return Cast<SynonymModel>(db.Synonyms);
            }
            if (type == "Tables") {
                return Cast<TableModel>(db.Tables);
            }
            if (type == "Views") {
                return Cast<RoutineModel>(db.Views);
            }
            if (type == "StoredProcedures") {
                return Cast<RoutineModel>(db.Procedures);
            }
            if (type == "UserDefinedFunctions") {
                return Cast<RoutineModel>(db.Functions);
            }
            if (type == "DatabaseTriggers") {
                return Cast<RoutineModel>(db.DatabaseTriggers);
            }
            if (type == "Users") {
                return Cast<UserModel>(db.Users);
            }
            if (type == "Roles") {
                return Cast<RoleModel>(db.Roles);
            }
            if (type == "Permissions") {
                return Cast<PermissionModel>(db.Permissions);
            }
            return new Dictionary<string, NamedObjectModel>(StringComparer.OrdinalIgnoreCase);
        }
    private static IReadOnlyDictionary<string, NamedObjectModel> Cast<T>(Dictionary<string, T> src) where T : NamedObjectModel {
            // Copies into a new case-insensitive dictionary; ToDictionary throws ArgumentException
            // if two keys differ only by case.
            return src.ToDictionary(kv => kv.Key, kv => (NamedObjectModel)kv.Value, StringComparer.OrdinalIgnoreCase);
        }
    private static bool Straddles(int a, int b, int level) {
            // True when the level lies between the two values in either direction, one below and
            // the other at or above it. Example: 150 and 160 with level 160 gives true; 160 and
            // 170 with level 160 gives false.
            return a < level && b >= level || b < level && a >= level;
        }
    private static CompatibilityHit ToHit(CompatibilityRule rule, SqlEngineIdentity src, SqlEngineIdentity tgt, string database, string objectName, string objectKey, string kind) {
            // Both the source-newer and target-newer texts are included whenever present,
            // regardless of which side is actually newer. They are followed by bulleted actions
            // and a fixed note, then trimmed.
            var sbDeploy = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(rule.WhenSourceNewer)) {
                sbDeploy.AppendLine(rule.WhenSourceNewer);
            }
            if (!string.IsNullOrWhiteSpace(rule.WhenTargetNewer)) {
                sbDeploy.AppendLine(rule.WhenTargetNewer);
            }
            foreach (string action in rule.DeployInstructions) {
                sbDeploy.AppendLine("• " + action);
            }
            sbDeploy.AppendLine("This item is never auto-applied. Use the Compatibility tab / Manual scripts.");
            return new CompatibilityHit {RuleId = rule.Id, Title = rule.Title, Severity = rule.Severity, Category = rule.Category, ObjectKind = kind, ObjectName = objectName, ObjectKey = objectKey, Database = database, WhyItBreaks = rule.WhyItBreaks, DeployGuidance = sbDeploy.ToString().Trim(), LegacyExample = rule.LegacyExample, ModernExample = rule.ModernExample, SourceLabel = src.Label, TargetLabel = tgt.Label};
        }
}
