/*
 * Compares two DatabaseModel snapshots, a source and a target, one object type at a time. It
 * reports each difference and builds ordered T-SQL change steps that would bring the target in
 * line with the source. Compare walks the selected types and matches objects by case-insensitive
 * key. Tables go through GetTableChangeSet, and other types go through NewObjectCreateChange or
 * NewObjectDropChange; all of these build records through NewChange. After every type is done,
 * MergePkDatatypeChanges folds primary-key datatype changes, and the child-table steps they touch,
 * into one manual script per parent table.
 */
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

/// <summary>
/// Holds only read-only options set at construction. Compare keeps all its working state in locals
/// and static helpers, so one instance can serve many Compare calls without state carrying over.
/// </summary>
public sealed class SchemaComparer
{
    /// <summary>
    /// When false, some target-only items get no drop step: non-table objects, plain indexes, FKs,
    /// check constraints and triggers inside matched tables. Target-only tables and target-only
    /// columns get a manual drop step either way.
    /// </summary>
    private readonly bool _includeDrops;
    /// <summary>
    /// When false, change records are still built with their summaries and risk notes. The code
    /// paths that check this flag leave their Sql empty, either where the record is made or in the
    /// later passes inside Compare.
    /// </summary>
    private readonly bool _generateSyncScript;
    /// <summary>
    /// Used only in the Details text of "Missing in Target" and "Extra in Target" differences.
    /// </summary>
    private readonly string _targetServerLabel;
    /// <summary>
    /// Its name patterns decide which objects are reported as Ignored. Its Filegroups flag makes
    /// SameDefinition strip filegroup clauses before comparing.
    /// </summary>
    private readonly CompareIgnoreOptions _ignore;

    /// <summary>
    /// Only the label and the ignore options have fallbacks: a null label becomes "target" and null
    /// ignore options become CompareIgnoreOptions.None.
    /// </summary>
    public SchemaComparer(bool includeDrops = false, bool generateSyncScript = true, string? targetServerLabel = null, CompareIgnoreOptions? ignore = null)
    {
        _includeDrops       = includeDrops;
        _generateSyncScript = generateSyncScript;
        _targetServerLabel  = targetServerLabel ?? "target";
        _ignore             = ignore ?? CompareIgnoreOptions.None;
    }

    /// <summary>
    /// Returns the differences and change records for one database pair, named after the source.
    /// The local alias changes is the same list as result.Changes; MergePkDatatypeChanges later
    /// rewrites that list in place. A null or empty includeObjectTypes compares every type.
    /// </summary>
    public CompareDatabaseResult Compare(DatabaseModel source, DatabaseModel target, IReadOnlyList<string>? includeObjectTypes = null)
    {
        var selected = ResolveTypes(includeObjectTypes);
        var result   = new CompareDatabaseResult { Database = source.Name };
        var changes  = result.Changes;
        // Maps a type name to the category used for its create or alter step, and says whether it
        // is programmable (scripted as CREATE OR ALTER). Tables are absent because they take their
        // own path. A selected type that is not in this map still gets its differences but no
        // create or alter step.
        var purposeMap = new Dictionary<string, (string purpose, bool programmable)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Schemas"]               = ("schema", false),
            ["UserDefinedDataTypes"]  = ("type", false),
            ["UserDefinedTableTypes"] = ("type", false),
            ["XmlSchemaCollections"]  = ("xml_schema", false),
            ["Sequences"]             = ("sequence", false),
            ["Synonyms"]              = ("synonym", false),
            ["Views"]                 = ("view", true),
            ["UserDefinedFunctions"]  = ("function", true),
            ["StoredProcedures"]      = ("stored_procedure", true),
            ["DatabaseTriggers"]      = ("db_trigger", true),
            ["Users"]                 = ("security_user", false),
            ["Roles"]                 = ("security_role", false),
            ["Permissions"]           = ("security_permission", false),
        };

        // Types are handled in the order ResolveTypes returns, and change records are appended in
        // that same order.
        foreach (var type in selected)
        {
            // An unrecognised type name gives empty collections on both sides, so nothing is
            // reported for it.
            var srcCol = GetCollection(source, type);
            var tgtCol = GetCollection(target, type);

            foreach (var (key, s) in srcCol)
            {
                // The ignore-pattern check runs before the protected-principal check, so an object
                // matching both is reported once, as an ignore-pattern match.
                if (IsIgnored(s))
                {
                    result.Differences.Add(IgnoredDifference(source.Name, type, s));
                    continue;
                }

                // Protected security principals are reported as Ignored and are neither compared
                // nor scripted.
                if (SecurityPrincipalPolicy.IsSecurityType(type) && SecurityPrincipalPolicy.IsProtected(s.Name))
                {
                    result.Differences.Add(ProtectedPrincipalDifference(source.Name, type, s));
                    continue;
                }

                // Both collections were rebuilt with OrdinalIgnoreCase, so keys that differ only
                // in case, such as Orders and ORDERS, count as the same object.
                if (!tgtCol.TryGetValue(key, out var t))
                {
                    result.Differences.Add(new SchemaDifference
                    {
                        Database   = source.Name,
                        ObjectType = type,
                        ObjectName = s.DisplayName,
                        Status     = "Missing in Target",
                        Details    = $"Absent on {_targetServerLabel}"
                    });

                    // A missing table is created without its foreign keys. Each FK then becomes
                    // its own constraints step guarded by sys.foreign_keys, and each trigger
                    // follows as a CREATE OR ALTER step. Every step carries its own category, from
                    // which NewChange derives its Order.
                    if (type == "Tables" && s is TableModel srcTableMissing)
                    {
                        changes.Add(NewChange(srcTableMissing.DisplayName, SafeKey(key), "table_create", ChangeMode.Auto,
                            $"Create table {srcTableMissing.DisplayName}",
                            _generateSyncScript ? SmoScripting.BuildTableCreateSql(srcTableMissing.Schema, srcTableMissing.Name, srcTableMissing.CreateDdlWithoutFks) : ""));

                        foreach (var fk in srcTableMissing.ForeignKeys)
                        {
                            // The guard matches both the FK name and its parent table, so an FK of
                            // the same name on another table does not stop this one from being
                            // added.
                            var existsFk = $"EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = {SqlLiteral.NString(fk.Name)} AND parent_object_id = OBJECT_ID({SqlLiteral.NString(srcTableMissing.DisplayName)}))";
                            // TrimEnd removes any trailing semicolons so that exactly one is
                            // appended after the guarded statement.
                            var fkSql = _generateSyncScript ? $"IF NOT {existsFk}\r\n{fk.CreateDdl.TrimEnd(';')};" : "";
                            changes.Add(NewChange(srcTableMissing.DisplayName, SafeKey(key), "constraints", ChangeMode.Auto, $"Add FK [{fk.Name}]", fkSql));
                        }
                        foreach (var tr in srcTableMissing.Triggers)
                            changes.Add(NewChange(srcTableMissing.DisplayName, SafeKey(key), "trigger", ChangeMode.Auto,
                                $"Create/alter trigger [{tr.Name}]",
                                _generateSyncScript ? SmoScripting.ConvertToCreateOrAlter(tr.CreateDdl) : ""));
                    }
                    else if (purposeMap.TryGetValue(type, out var p))
                    {
                        // Non-table types found in purposeMap get a create step. Any other type
                        // gets only the difference recorded above.
                        changes.Add(NewObjectCreateChange(s, type, s.DisplayName, SafeKey(key), p.purpose, p.programmable, isNew: true));
                    }
                    // Skips the definition check, which would have no target object to compare
                    // against.
                    continue;
                }

                // SameDefinition treats null as empty and, when configured, ignores filegroup
                // clauses. Any other textual difference, including letter case, counts as a
                // mismatch.
                if (!SameDefinition(s.CanonicalDefinition, t.CanonicalDefinition))
                {
                    // The difference is recorded even if the detailed table diff below finds no
                    // individual step to produce.
                    result.Differences.Add(new SchemaDifference
                    {
                        Database   = source.Name,
                        ObjectType = type,
                        ObjectName = s.DisplayName,
                        Status     = "Definition Mismatch",
                        Details    = "Structure or code differs"
                    });

                    // The per-column diff needs TableModel on both sides. A table entry that is
                    // not a TableModel gets the difference but no steps, because Tables is not in
                    // purposeMap either.
                    if (type == "Tables" && s is TableModel srcTableAlt && t is TableModel tgtTableAlt)
                    {
                        foreach (var change in GetTableChangeSet(srcTableAlt, tgtTableAlt))
                        {
                            // GetTableChangeSet always writes SQL, so the SQL is blanked here when
                            // scripts are turned off.
                            if (!_generateSyncScript)
                                change.Sql = "";
                            changes.Add(change);
                        }
                    }
                    else if (purposeMap.TryGetValue(type, out var p))
                    {
                        changes.Add(NewObjectCreateChange(s, type, s.DisplayName, SafeKey(key), p.purpose, p.programmable, isNew: false));
                    }
                }
            }

            // This second pass looks only for target objects whose key has no source counterpart;
            // objects on both sides were handled above.
            foreach (var (key, o) in tgtCol)
            {
                if (srcCol.ContainsKey(key))
                    continue;

                if (IsIgnored(o))
                {
                    result.Differences.Add(IgnoredDifference(source.Name, type, o));
                    continue;
                }

                if (SecurityPrincipalPolicy.IsSecurityType(type) && SecurityPrincipalPolicy.IsProtected(o.Name))
                {
                    result.Differences.Add(ProtectedPrincipalDifference(source.Name, type, o));
                    continue;
                }

                result.Differences.Add(new SchemaDifference
                {
                    Database = source.Name,
                    ObjectType = type,
                    ObjectName = o.DisplayName,
                    Status = "Extra in Target",
                    Details = $"Only on {_targetServerLabel}"
                });

                // Target-only tables always get a Manual drop step with a data-loss warning,
                // whatever _includeDrops says. For other types a drop step is offered only when
                // drops are enabled.
                if (type == "Tables")
                    changes.Add(NewChange(o.DisplayName, SafeKey(key), "cleanup_drop",
                        ChangeMode.Manual,
                        $"Drop table {o.DisplayName} (target-only)",
                        _generateSyncScript ? $"IF OBJECT_ID({SqlLiteral.NString(o.DisplayName)}, N'U') IS NOT NULL\r\n    DROP TABLE {o.DisplayName};" : "",
                        "Dropping a table permanently destroys its data. Confirm it is obsolete and backed up."));
                else if (_includeDrops)
                {
                    // NewObjectDropChange always builds SQL, so the SQL is blanked afterwards when
                    // scripts are off.
                    var drop = NewObjectDropChange(o, type, o.DisplayName, SafeKey(key));
                    if (!_generateSyncScript)
                        drop.Sql = "";
                    changes.Add(drop);
                }
            }
        }

        // This must run after every type has been compared, because it looks for steps from
        // several tables in the full change list and rewrites that list in place. Unselected and
        // ignored tables are left out of it.
        if (selected.Contains("Tables"))
            MergePkDatatypeChanges(changes, source, target, IsIgnored);

        // MergePkDatatypeChanges always writes a full script, so its merged records are blanked
        // here, after the merge, when scripts are off.
        if (!_generateSyncScript)
        {
            foreach (var ch in changes)
            {
                if (ch.Category == "pk_datatype_change")
                    ch.Sql = "";
            }
        }

        return result;
    }

    /// <summary>
    /// Null or empty input selects ObjectTypeOrder.All. Otherwise the requested names are resolved
    /// by ObjectTypeOrder.Resolve, with security types left out by includeSecurity: false.
    /// </summary>
    private static IReadOnlyList<string> ResolveTypes(IReadOnlyList<string>? includeObjectTypes)
    {
        if (includeObjectTypes == null || includeObjectTypes.Count == 0)
            return ObjectTypeOrder.All;
        return ObjectTypeOrder.Resolve(includeObjectTypes, includeSecurity: false);
    }

    /// <summary>
    /// Maps each type name to the matching collection on the model. Any other name yields an empty
    /// case-insensitive dictionary, so both loops in Compare do nothing for it.
    /// </summary>
    private static Dictionary<string, NamedObjectModel> GetCollection(DatabaseModel db, string type) => type switch
    {
        "Schemas"              => ToNamed(db.Schemas),
        "UserDefinedDataTypes" => ToNamed(db.Types),
        "UserDefinedTableTypes" => ToNamed(db.TableTypes),
        "XmlSchemaCollections" => ToNamed(db.XmlSchemaCollections),
        "Sequences"            => ToNamed(db.Sequences),
        "Synonyms"             => ToNamed(db.Synonyms),
        "Tables"               => ToNamed(db.Tables),
        "Views"                => ToNamed(db.Views),
        "StoredProcedures"     => ToNamed(db.Procedures),
        "UserDefinedFunctions" => ToNamed(db.Functions),
        "DatabaseTriggers"     => ToNamed(db.DatabaseTriggers),
        "Users"                => ToNamed(db.Users),
        "Roles"                => ToNamed(db.Roles),
        "Permissions"          => ToNamed(db.Permissions),
        _                      => new Dictionary<string, NamedObjectModel>(StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>
    /// Copies the entries into a new case-insensitive dictionary typed as the base model. If two
    /// source keys differ only in case, the one enumerated later overwrites the earlier.
    /// </summary>
    private static Dictionary<string, NamedObjectModel> ToNamed<T>(Dictionary<string, T> src) where T : NamedObjectModel
    {
        var r = new Dictionary<string, NamedObjectModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in src)
            r[kv.Key] = kv.Value;
        return r;
    }

    /// <summary>
    /// Every change record in this class is built here. Order comes from
    /// PurposeOrder.Get(category), and the key goes through SafeKey. A caller that already applied
    /// SafeKey gets the same key back, because underscores, dots and hyphens survive a second pass.
    /// riskNote defaults to empty.
    /// </summary>
    public static SchemaChangeRecord NewChange(
        string display, string keySafe, string category, ChangeMode mode,
        string summary, string sql, string riskNote = "") => new()
    {
        ObjectDisplay = display,
        ObjectKeySafe = SafeKey(keySafe),
        Category      = category,
        Order         = PurposeOrder.Get(category),
        Mode          = mode,
        Summary       = summary,
        Sql           = sql,
        RiskNote      = riskNote
    };

    /// <summary>
    /// Builds a create step (isNew) or an alter step for a non-table object. Programmable objects
    /// share one CREATE OR ALTER script for both cases; the other kinds branch on purpose. Objects
    /// that cannot be changed in place, and all security objects, get Manual steps with a risk
    /// note.
    /// </summary>
    private SchemaChangeRecord NewObjectCreateChange(NamedObjectModel obj, string type, string disp, string keySafe, string purpose, bool programmable, bool isNew)
    {
        var verb = isNew ? "Create" : "Alter";

        if (programmable)
        {
            // ConvertToCreateOrAlter lets one script both create a missing object and replace an
            // existing one, so the verb only changes the summary.
            var sql = _generateSyncScript ? SmoScripting.ConvertToCreateOrAlter(obj.CreateDdl) : "";
            return NewChange(disp, keySafe, purpose, ChangeMode.Auto, $"{verb} {purpose} {disp}", sql);
        }

        switch (purpose)
        {
            case "schema":
            {
                // CREATE SCHEMA must be the first statement in its batch. It is therefore run
                // through EXEC, with the quoted schema name, so that it can sit inside the IF NOT
                // EXISTS guard.
                var sql = $"IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = {SqlLiteral.NString(obj.Name)})\r\n    EXEC ({SqlLiteral.NString("CREATE SCHEMA " + NamedObjectModel.QuoteIdent(obj.Name))});";
                return NewChange(disp, keySafe, "schema", ChangeMode.Auto, $"Create schema [{obj.Name}]", _generateSyncScript ? sql : "");
            }
            case "type":
            {
                // A new type is created only when TYPE_ID finds no type of that name, so running
                // the step again changes nothing.
                if (isNew)
                {
                    var sql = $"IF TYPE_ID({SqlLiteral.NString(disp)}) IS NULL\r\nBEGIN\r\n    {obj.CreateDdl.TrimEnd(';')};\r\nEND";
                    return NewChange(disp, keySafe, "type", ChangeMode.Auto, $"Create type {disp}", _generateSyncScript ? sql : "");
                }
                // A changed type gets a Manual step whose script is a comment followed by the
                // source CREATE statement. Any dropping of dependents and of the old type is left
                // to the reader.
                var risky = "A user-defined type cannot be altered and cannot be dropped while columns/params use it. Rebuild manually.";
                var body  = obj.CreateDdl.TrimEnd(';');
                var manual = _generateSyncScript ? $"-- Types in use cannot be altered; drop dependents, DROP TYPE, then:\r\n{body};" : "";
                return NewChange(disp, keySafe, "type", ChangeMode.Manual, $"Type {disp} differs (rebuild)", manual, risky);
            }
            case "xml_schema":
            {
                if (isNew)
                {
                    // The existence check joins sys.schemas so that it matches the collection by
                    // both schema and name.
                    var sql = $"IF NOT EXISTS (SELECT 1 FROM sys.xml_schema_collections c\r\n" +
                              $"    INNER JOIN sys.schemas s ON s.schema_id = c.schema_id\r\n" +
                              $"    WHERE s.name = {SqlLiteral.NString(obj.Schema)} AND c.name = {SqlLiteral.NString(obj.Name)})\r\n" +
                              $"BEGIN\r\n    {obj.CreateDdl.TrimEnd(';')};\r\nEND";
                    return NewChange(disp, keySafe, "xml_schema", ChangeMode.Auto, $"Create XML schema collection {disp}", _generateSyncScript ? sql : "");
                }
                var risky = "XML schema collection definition changed. Dropping it requires removing dependent typed XML columns first.";
                // A changed collection is never dropped by the script. The Manual step only shows
                // the source definition for review.
                var manual = _generateSyncScript ? $"-- XML schema collections cannot be altered in place safely.\r\n-- Review / recreate manually:\r\n{obj.CreateDdl.TrimEnd(';')};" : "";
                return NewChange(disp, keySafe, "xml_schema", ChangeMode.Manual, $"XML schema collection {disp} differs (rebuild)", manual, risky);
            }
            case "sequence":
            {
                // existsQ ends with IS, so the same text can finish as IS NULL for a create or IS
                // NOT NULL for a drop.
                var existsQ = $"OBJECT_ID({SqlLiteral.NString(disp)}) IS";
                // For an alter, the IF covers only the DROP statement; the CREATE that follows
                // runs in any case, so the sequence is rebuilt from the source definition. For a
                // create, the CREATE itself is guarded.
                var sql = isNew
                    ? $"IF {existsQ} NULL\r\n    {obj.CreateDdl.TrimEnd(';')};"
                    : $"IF {existsQ} NOT NULL\r\n    DROP SEQUENCE {disp};\r\n{obj.CreateDdl.TrimEnd(';')};";
                return NewChange(disp, keySafe, "sequence", ChangeMode.Auto, $"{verb} sequence {disp}", _generateSyncScript ? sql : "");
            }
            case "synonym":
            {
                var existsQ = $"OBJECT_ID({SqlLiteral.NString(disp)}) IS";
                // Uses the same create-or-rebuild pattern as sequences, with DROP SYNONYM for the
                // rebuild.
                var sql = isNew
                    ? $"IF {existsQ} NULL\r\n    {obj.CreateDdl.TrimEnd(';')};"
                    : $"IF {existsQ} NOT NULL\r\n    DROP SYNONYM {disp};\r\n{obj.CreateDdl.TrimEnd(';')};";
                return NewChange(disp, keySafe, "synonym", ChangeMode.Auto, $"{verb} synonym {disp}", _generateSyncScript ? sql : "");
            }
            case "security_user":
            {
                // Security steps are always Manual. A UserModel is scripted through
                // SecurityScriptBuilder.UserSql, and any other object falls back to its CreateDdl.
                var risky = "Database users are never auto-deployed. Confirm logins exist and do not copy Prod identities to Dev.";
                var sql = obj is UserModel u ? SecurityScriptBuilder.UserSql(u) : obj.CreateDdl;
                return NewChange(disp, keySafe, "security_user", ChangeMode.Manual, $"{verb} user {disp} (opt-in security)", _generateSyncScript ? sql : "", risky);
            }
            case "security_role":
            {
                // Roles follow the user pattern, with RoleSql for a RoleModel and CreateDdl
                // otherwise.
                var risky = "Database roles and membership are never auto-deployed. sa/dbo membership is never scripted.";
                var sql = obj is RoleModel r ? SecurityScriptBuilder.RoleSql(r) : obj.CreateDdl;
                return NewChange(disp, keySafe, "security_role", ChangeMode.Manual, $"{verb} role {disp} (opt-in security)", _generateSyncScript ? sql : "", risky);
            }
            case "security_permission":
            {
                // Permissions follow the same pattern, with PermissionSql for a PermissionModel.
                var risky = "GRANT/DENY is never auto-deployed.";
                var sql = obj is PermissionModel p ? SecurityScriptBuilder.PermissionSql(p) : obj.CreateDdl;
                return NewChange(disp, keySafe, "security_permission", ChangeMode.Manual, $"{verb} permission {disp} (opt-in security)", _generateSyncScript ? sql : "", risky);
            }
            default:
                // Any other purpose gets a Manual step that carries the object's CreateDdl as it
                // stands.
                return NewChange(disp, keySafe, purpose, ChangeMode.Manual, $"{verb} {type} {disp}", obj.CreateDdl);
        }
    }

    /// <summary>
    /// Builds the drop step for a target-only non-table object; Compare calls it only when drops
    /// are enabled. Users, roles and permissions become Manual security steps. All other types
    /// become Auto cleanup_drop steps.
    /// </summary>
    private static SchemaChangeRecord NewObjectDropChange(NamedObjectModel obj, string type, string disp, string keySafe)
    {
        if (type == "Users")
        {
            return NewChange(disp, keySafe, "security_user", ChangeMode.Manual, $"Drop user {disp} (target-only, opt-in security)",
                SecurityScriptBuilder.DropUserSql(obj.Name), "Dropping a database user is never auto-applied.");
        }
        if (type == "Roles")
        {
            return NewChange(disp, keySafe, "security_role", ChangeMode.Manual, $"Drop role {disp} (target-only, opt-in security)",
                SecurityScriptBuilder.DropRoleSql(obj.Name), "Dropping a database role is never auto-applied.");
        }
        if (type == "Permissions")
        {
            // Revoking is not scripted; the step holds only a comment naming the permission.
            return NewChange(disp, keySafe, "security_permission", ChangeMode.Manual, $"Revoke permission {disp} (target-only, opt-in security)",
                $"-- Review and REVOKE manually: {disp}", "Revoking permissions is never auto-applied.");
        }

        // The OBJECT_ID type codes limit each check to the right kind of object: V for a view, P
        // for a procedure, SN for a synonym and SO for a sequence. Functions are checked without a
        // code because they span several. parent_class = 0 picks out database-level triggers. XML
        // schema collections and unlisted types get only a comment.
        var sql = type switch
        {
            "Views" => $"IF OBJECT_ID({SqlLiteral.NString(disp)}, N'V')  IS NOT NULL DROP VIEW {disp};",
            "StoredProcedures" => $"IF OBJECT_ID({SqlLiteral.NString(disp)}, N'P')  IS NOT NULL DROP PROCEDURE {disp};",
            "UserDefinedFunctions" => $"IF OBJECT_ID({SqlLiteral.NString(disp)}) IS NOT NULL DROP FUNCTION {disp};",
            "Synonyms" => $"IF OBJECT_ID({SqlLiteral.NString(disp)}, N'SN') IS NOT NULL DROP SYNONYM {disp};",
            "Sequences" => $"IF OBJECT_ID({SqlLiteral.NString(disp)}, N'SO') IS NOT NULL DROP SEQUENCE {disp};",
            "XmlSchemaCollections" => $"-- DROP XML SCHEMA COLLECTION {disp}; -- only after removing dependent typed XML columns",
            "DatabaseTriggers" => $"IF EXISTS (SELECT 1 FROM sys.triggers WHERE name = {SqlLiteral.NString(obj.Name)} AND parent_class = 0) DROP TRIGGER [{obj.Name}] ON DATABASE;",
            _ => $"-- Manual drop required for {type} {disp}"
        };
        // The mode is Auto even when the script is only a comment; running such a step changes
        // nothing.
        return NewChange(disp, keySafe, "cleanup_drop", ChangeMode.Auto, $"Drop {type} {disp} (target-only)", sql);
    }

    /// <summary>
    /// Produces the steps for a table present on both sides, in this order: added columns, altered
    /// columns and defaults, target-only columns, primary key, indexes, FKs, check constraints,
    /// triggers. Columns, indexes, constraints and triggers are matched by case-insensitive name.
    /// ToDictionary throws if one table holds two names that differ only in case.
    /// </summary>
    private List<SchemaChangeRecord> GetTableChangeSet(TableModel srcTable, TableModel tgtTable)
    {
        var disp   = srcTable.DisplayName;
        var key    = srcTable.Key;
        // The quoted table name is reused in every OBJECT_ID and COL_LENGTH guard. An empty string
        // is used if NString returns null.
        var dispNs = SqlLiteral.NString(disp) ?? "";
        var changes = new List<SchemaChangeRecord>();

        var srcCols = srcTable.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var tgtCols = tgtTable.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

        // First pass: columns present only in the source.
        foreach (var (col, s) in srcCols)
        {
            if (tgtCols.ContainsKey(col))
                continue;

            var typeStr = SmoScripting.GetColumnDefinition(s, srcTable.Name);
            var hasDefault = !string.IsNullOrEmpty(s.DefaultText);

            // A new column needs Manual handling only when nothing can fill existing rows: NOT
            // NULL, not computed, not identity, and no default. A NOT NULL int with no default is
            // Manual; the same column with DEFAULT 0 is Auto, with "(with default)" in the
            // summary.
            if (!s.Nullable && !s.Computed && !s.Identity && !hasDefault)
            {
                var manual = $"IF COL_LENGTH({dispNs}, {SqlLiteral.NString(col)}) IS NULL\r\n" +
                             $"    ALTER TABLE {disp} ADD [{col}] {typeStr};  -- NOT NULL with no default: supply a default or backfill first";
                changes.Add(NewChange(disp, key, "column_add", ChangeMode.Manual,
                    $"Add NOT NULL column [{col}] {s.TypeString}", manual,
                    $"Adding NOT NULL column [{col}] with no default will fail on populated tables. Add as NULL, backfill, then SET NOT NULL, or add a DEFAULT."));
            }
            else
            {
                // The COL_LENGTH guard makes the step do nothing if the column already exists, so
                // it can be run again.
                var sql = $"IF COL_LENGTH({dispNs}, {SqlLiteral.NString(col)}) IS NULL\r\n    ALTER TABLE {disp} ADD [{col}] {typeStr};";
                changes.Add(NewChange(disp, key, "column_add", ChangeMode.Auto,
                    $"Add column [{col}] {s.TypeString}{(hasDefault ? " (with default)" : "")}", sql));
            }
        }

        // Second pass: columns present on both sides, compared for type, nullability, computed
        // flag, identity and default.
        foreach (var (col, s) in srcCols)
        {
            if (!tgtCols.TryGetValue(col, out var t))
                continue;

            var sNullStr = s.TypeNullString;
            var tNullStr = t.TypeNullString;

            // Identity settings count only when at least one side is an identity column. Two
            // non-identity columns never differ here, whatever their stored seed and increment.
            // identity(1,1) against identity(1,2) is a change.
            var identityChanged = (s.Identity || t.Identity) &&
                                  (s.Identity != t.Identity ||
                                   s.IdentitySeed != t.IdentitySeed ||
                                   s.IdentityIncrement != t.IdentityIncrement);

            // TypeNullString combines type and nullability, so a switch from NULL to NOT NULL
            // alone counts as a type change.
            var typeChanged = sNullStr != tNullStr || s.Computed != t.Computed || identityChanged;

            if (typeChanged)
            {
                // ColumnSafety decides between Auto and Manual; its reason becomes the risk note
                // of a Manual step.
                var (safety, reason) = ColumnSafety.TestColumnChangeSafe(s, t);
                if (safety == ChangeMode.Auto)
                {
                    // The Auto alter is guarded by the column existing, and it sets the source
                    // type and nullability.
                    var sql = $"IF COL_LENGTH({dispNs}, {SqlLiteral.NString(col)}) IS NOT NULL\r\n    ALTER TABLE {disp} ALTER COLUMN [{col}] {sNullStr};";
                    changes.Add(NewChange(disp, key, "column_update", ChangeMode.Auto, $"Alter column [{col}]: {tNullStr} -> {sNullStr}", sql));
                }
                else
                {
                    // The Manual script shows both definitions as comments above the unguarded
                    // ALTER.
                    var manual = $"-- Target: {tNullStr}\r\n-- Source: {sNullStr}\r\nALTER TABLE {disp} ALTER COLUMN [{col}] {sNullStr};";
                    changes.Add(NewChange(disp, key, "column_update", ChangeMode.Manual,
                        $"Alter column [{col}]: {tNullStr} -> {sNullStr}", manual, reason));
                }
            }

            var srcDef = s.DefaultText;
            var tgtDef = t.DefaultText;
            // Defaults are compared ordinally on their stored text, so a difference in case or
            // spacing alone produces a step.
            if (!string.Equals(srcDef, tgtDef, StringComparison.Ordinal))
            {
                var parts = new List<string>();
                // The target's named default constraint is dropped first, so that the source
                // default can be added in its place.
                if (!string.IsNullOrEmpty(t.DefaultName))
                {
                    parts.Add($"IF EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = {SqlLiteral.NString(t.DefaultName)} AND parent_object_id = OBJECT_ID({dispNs}))\r\n" +
                              $"    ALTER TABLE {disp} DROP CONSTRAINT [{t.DefaultName}];");
                }
                // When the source has no default, the step consists only of the drop.
                if (!string.IsNullOrEmpty(srcDef))
                {
                    // A source default with no stored name is named DF_<table>_<column>; for table
                    // Orders and column Status that is DF_Orders_Status.
                    var name = string.IsNullOrEmpty(s.DefaultName) ? $"DF_{srcTable.Name}_{col}" : s.DefaultName;
                    parts.Add($"IF NOT EXISTS (SELECT 1 FROM sys.default_constraints WHERE name = {SqlLiteral.NString(name)} AND parent_object_id = OBJECT_ID({dispNs}))\r\n" +
                              $"    ALTER TABLE {disp} ADD CONSTRAINT [{name}] DEFAULT {srcDef} FOR [{col}];");
                }
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto,
                    $"Default on [{col}]: {tgtDef ?? "<none>"} -> {srcDef ?? "<none>"}", string.Join("\r\n", parts)));
            }
        }

        // Third pass: columns present only in the target always get a Manual drop step, whatever
        // _includeDrops says, with a data-loss warning.
        foreach (var (col, _) in tgtCols)
        {
            if (srcCols.ContainsKey(col))
                continue;

            var manual = $"-- Column [{col}] exists only in target and is not present in source.\r\nIF COL_LENGTH({dispNs}, {SqlLiteral.NString(col)}) IS NOT NULL\r\n    ALTER TABLE {disp} DROP COLUMN [{col}];";
            changes.Add(NewChange(disp, key, "column_remove", ChangeMode.Manual,
                $"Drop column [{col}] (target-only)", manual,
                $"Dropping a column is irreversible and destroys its data. Confirm it is truly obsolete."));
        }

        // The first index flagged PrimaryKey is taken as the primary key. A missing key gives an
        // empty definition, so two tables that both lack one compare as equal.
        var srcPk = srcTable.Indexes.FirstOrDefault(i => i.IndexKeyType == IndexKeyType.PrimaryKey);
        var tgtPk = tgtTable.Indexes.FirstOrDefault(i => i.IndexKeyType == IndexKeyType.PrimaryKey);
        var srcPkDef = srcPk?.CanonicalDefinition ?? "";
        var tgtPkDef = tgtPk?.CanonicalDefinition ?? "";

        if (!SameDefinition(srcPkDef, tgtPkDef))
        {
            // Each side adds its part only if it has a key: dropping the target key, recreating
            // the source key, or both.
            var parts = new List<string> { "-- Primary key differs between source and target." };
            if (tgtPk != null)
                parts.Add($"-- 1) Drop any FKs that reference this PK first, then:\r\nALTER TABLE {disp} DROP CONSTRAINT [{tgtPk.Name}];");
            if (srcPk != null)
                parts.Add("-- 2) Recreate the primary key from source:\r\n" + srcPk.CreateDdl.TrimEnd(';') + ";");

            // If the target has no key, the source must have one, because both missing would give
            // equal empty definitions and skip this block. That is why srcPk is dereferenced here.
            var action = tgtPk == null ? $"Add primary key [{srcPk!.Name}]"
                       : srcPk == null ? $"Remove primary key [{tgtPk.Name}]"
                       : $"Change primary key [{tgtPk.Name}] -> [{srcPk.Name}]";

            // This step is always Manual; referencing FKs are left for the reader to drop.
            // MergePkDatatypeChanges may later absorb it into a merged script.
            changes.Add(NewChange(disp, key, "pk_change", ChangeMode.Manual, action,
                string.Join("\r\n", parts),
                "Primary key changes can require dropping dependent FKs, deduplicating data and rebuilding the clustered index. Review carefully."));
        }

        // These maps include the primary-key index, which is skipped in both loops below because
        // it was handled above.
        var srcIndexes = srcTable.Indexes.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        var tgtIndexes = tgtTable.Indexes.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var (ixName, ix) in srcIndexes)
        {
            if (ix.IndexKeyType == IndexKeyType.PrimaryKey)
                continue;

            var idxExistsQ = $"EXISTS (SELECT 1 FROM sys.indexes WHERE name = {SqlLiteral.NString(ixName)} AND object_id = OBJECT_ID({dispNs}))";

            // UNIQUE constraints that are absent or changed get a Manual step. Its DDL has no
            // existence guard, and the loop then moves to the next index.
            if (ix.IndexKeyType == IndexKeyType.UniqueKey)
            {
                if (!tgtIndexes.TryGetValue(ixName, out var tgx) || !SameDefinition(ix.CanonicalDefinition, tgx.CanonicalDefinition))
                    changes.Add(NewChange(disp, key, "constraints", ChangeMode.Manual, $"Unique constraint [{ixName}] add/rebuild",
                        ix.CreateDdl.TrimEnd(';') + ";", "Adding/altering a UNIQUE constraint fails if duplicate data exists. Deduplicate first."));
                continue;
            }

            // A new index is created only if sys.indexes does not already list that name on this
            // table.
            if (!tgtIndexes.ContainsKey(ixName))
            {
                var sql = $"IF NOT {idxExistsQ}\r\n{ix.CreateDdl.TrimEnd(';')};";
                changes.Add(NewChange(disp, key, "index", ChangeMode.Auto, $"Create index [{ixName}]", sql));
            }
            else if (!SameDefinition(ix.CanonicalDefinition, tgtIndexes[ixName].CanonicalDefinition))
            {
                // For a rebuild, the IF covers only the DROP INDEX; the CREATE that follows runs
                // in any case.
                var sql = $"IF {idxExistsQ}\r\n    DROP INDEX [{ixName}] ON {disp};\r\n{ix.CreateDdl.TrimEnd(';')};";
                changes.Add(NewChange(disp, key, "index", ChangeMode.Auto, $"Rebuild index [{ixName}] (definition changed)", sql));
            }
        }

        // Only plain indexes (IndexKeyType.None) present only in the target are dropped, and only
        // when drops are enabled. Target-only PK and UNIQUE entries are left alone here.
        foreach (var (ixName, ix) in tgtIndexes)
        {
            if (srcIndexes.ContainsKey(ixName))
                continue;
            if (ix.IndexKeyType != IndexKeyType.None)
                continue;
            if (!_includeDrops)
                continue;

            var sql = $"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = {SqlLiteral.NString(ixName)} AND object_id = OBJECT_ID({dispNs}))\r\n    DROP INDEX [{ixName}] ON {disp};";
            changes.Add(NewChange(disp, key, "index", ChangeMode.Auto, $"Drop index [{ixName}] (target-only)", sql));
        }

        // FKs and check constraints share the same add, rebuild and drop logic, through the two
        // overloads below.
        CompareConstraintSet(
            srcTable.ForeignKeys.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase),
            tgtTable.ForeignKeys.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase),
            "sys.foreign_keys", "FK", disp, key, dispNs, changes);

        CompareConstraintSet(
            srcTable.Checks.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase),
            tgtTable.Checks.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase),
            "sys.check_constraints", "CHECK", disp, key, dispNs, changes);

        // Triggers are matched by name; their definitions are compared through SameDefinition.
        var srcTrg = srcTable.Triggers.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var tgtTrg = tgtTable.Triggers.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var (name, tr) in srcTrg)
        {
            // A new or changed trigger becomes a CREATE OR ALTER step, so one script covers both
            // cases.
            if (!tgtTrg.TryGetValue(name, out var tgtTr) || !SameDefinition(tr.CanonicalDefinition, tgtTr.CanonicalDefinition))
                changes.Add(NewChange(disp, key, "trigger", ChangeMode.Auto, $"Create/alter trigger [{name}]",
                    SmoScripting.ConvertToCreateOrAlter(tr.CreateDdl)));
        }
        foreach (var (name, _) in tgtTrg)
        {
            // Drops of target-only triggers use the source table's schema, and only happen when
            // drops are enabled.
            if (!srcTrg.ContainsKey(name) && _includeDrops)
                changes.Add(NewChange(disp, key, "trigger", ChangeMode.Auto, $"Drop trigger [{name}] (target-only)",
                    $"IF OBJECT_ID(N'[{srcTable.Schema}].[{name}]', N'TR') IS NOT NULL\r\n    DROP TRIGGER [{srcTable.Schema}].[{name}];"));
        }

        return changes;
    }

    /// <summary>
    /// Compares the named FKs of one table. Missing FKs get a guarded add, changed ones a
    /// drop-and-recreate, and target-only ones a guarded drop when drops are enabled. All are Auto
    /// constraints steps. catalog is the system view used in the existence checks. label goes into
    /// summaries such as "Add FK [name]", and MergePkDatatypeChanges later searches for exactly
    /// that form.
    /// </summary>
    private void CompareConstraintSet(Dictionary<string, ForeignKeyModel> src, Dictionary<string, ForeignKeyModel> tgt,
        string catalog, string label, string disp, string key, string objId, List<SchemaChangeRecord> changes)
    {
        foreach (var (name, c) in src)
        {
            // The existence test matches the constraint by name and by parent table.
            var existsQ = $"EXISTS (SELECT 1 FROM {catalog} WHERE name = {SqlLiteral.NString(name)} AND parent_object_id = OBJECT_ID({objId}))";
            // The add is skipped at run time if the constraint already exists, so the step can be
            // run again.
            if (!tgt.ContainsKey(name))
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto, $"Add {label} [{name}]", $"IF NOT {existsQ}\r\n{c.CreateDdl.TrimEnd(';')};"));
            else if (!SameDefinition(c.CanonicalDefinition, tgt[name].CanonicalDefinition))
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto, $"Rebuild {label} [{name}] (definition changed)",
                    $"IF {existsQ}\r\n    ALTER TABLE {disp} DROP CONSTRAINT [{name}];\r\n{c.CreateDdl.TrimEnd(';')};"));
        }
        // Target-only constraints are dropped only when drops are enabled; otherwise they are not
        // mentioned.
        foreach (var (name, _) in tgt)
        {
            if (!src.ContainsKey(name) && _includeDrops)
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto, $"Drop {label} [{name}] (target-only)",
                    $"IF EXISTS (SELECT 1 FROM {catalog} WHERE name = {SqlLiteral.NString(name)} AND parent_object_id = OBJECT_ID({objId}))\r\n    ALTER TABLE {disp} DROP CONSTRAINT [{name}];"));
        }
    }

    /// <summary>
    /// Applies the same logic as the ForeignKeyModel overload to check constraints, with
    /// sys.catalog views and labels passed in by the caller.
    /// </summary>
    private void CompareConstraintSet(Dictionary<string, CheckConstraintModel> src, Dictionary<string, CheckConstraintModel> tgt,
        string catalog, string label, string disp, string key, string objId, List<SchemaChangeRecord> changes)
    {
        // A rebuild's IF covers only the DROP CONSTRAINT; the CREATE line that follows runs in any
        // case.
        foreach (var (name, c) in src)
        {
            var existsQ = $"EXISTS (SELECT 1 FROM {catalog} WHERE name = {SqlLiteral.NString(name)} AND parent_object_id = OBJECT_ID({objId}))";
            if (!tgt.ContainsKey(name))
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto, $"Add {label} [{name}]", $"IF NOT {existsQ}\r\n{c.CreateDdl.TrimEnd(';')};"));
            else if (!SameDefinition(c.CanonicalDefinition, tgt[name].CanonicalDefinition))
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto, $"Rebuild {label} [{name}] (definition changed)",
                    $"IF {existsQ}\r\n    ALTER TABLE {disp} DROP CONSTRAINT [{name}];\r\n{c.CreateDdl.TrimEnd(';')};"));
        }
        foreach (var (name, _) in tgt)
        {
            if (!src.ContainsKey(name) && _includeDrops)
                changes.Add(NewChange(disp, key, "constraints", ChangeMode.Auto, $"Drop {label} [{name}] (target-only)",
                    $"IF EXISTS (SELECT 1 FROM {catalog} WHERE name = {SqlLiteral.NString(name)} AND parent_object_id = OBJECT_ID({objId}))\r\n    ALTER TABLE {disp} DROP CONSTRAINT [{name}];"));
        }
    }

    /// <summary>PK datatype cascade merge.</summary>
    public static void MergePkDatatypeChanges(List<SchemaChangeRecord> changes, DatabaseModel srcDb, DatabaseModel tgtDb,
        Func<TableModel, bool>? isIgnored = null)
    {
        // Works in three phases. First it finds tables whose key columns differ in type,
        // nullability or computed flag. Then it builds one ordered Manual script per such table,
        // covering the child tables that reference it. Finally it removes from changes the
        // separate steps that each script already covers and appends the merged records.
        // isIgnored, when given, skips matching source tables.
        var srcTables = srcDb.Tables;
        var tgtTables = tgtDb.Tables;
        // Holds source dictionary keys of tables that exist on both sides and have at least one
        // drifting key column.
        var tablesWithPkColTypeChange = new List<string>();

        foreach (var (tk, tbl) in srcTables)
        {
            if (!tgtTables.TryGetValue(tk, out var tgtTbl) || isIgnored?.Invoke(tbl) == true)
                continue;

            // The target's key columns are preferred; the source's are used only when the target
            // table has no primary key.
            var pkCols = GetPrimaryKeyColumnNames(tgtTbl);
            if (pkCols.Count == 0)
                pkCols = GetPrimaryKeyColumnNames(tbl);
            if (pkCols.Count == 0)
                continue;

            // Each key column is looked up by name in both tables and tested for drift;
            // TestColumnTypeNullDrift gives the same answer in either argument order. One drifting
            // column is enough, and the break keeps the table from being listed twice.
            foreach (var pkCol in pkCols)
            {
                var tgtPkCol = tbl.Columns.FirstOrDefault(c => c.Name.Equals(pkCol, StringComparison.OrdinalIgnoreCase));
                var srcPkCol = tgtTbl.Columns.FirstOrDefault(c => c.Name.Equals(pkCol, StringComparison.OrdinalIgnoreCase));
                if (TestColumnTypeNullDrift(tgtPkCol, srcPkCol))
                {
                    tablesWithPkColTypeChange.Add(tk);
                    break;
                }
            }
        }

        // Without any drifting key column the list is left exactly as it was.
        if (tablesWithPkColTypeChange.Count == 0)
            return;

        // Positions in the original changes list that some merged script covers. The list is not
        // changed until every parent has been processed, so these positions stay valid across
        // parents.
        var completedIndices = new HashSet<int>();
        var mergedPkChanges = new List<SchemaChangeRecord>();

        foreach (var pkTableKey in tablesWithPkColTypeChange)
        {
            // These lookups cannot fail, because phase one only listed keys present in both
            // models.
            var srcParent = srcTables[pkTableKey];
            var tgtParent = tgtTables[pkTableKey];
            var parentDisp = srcParent.DisplayName;
            var pkSafe = SafeKey(pkTableKey);

            // The key columns are chosen the same way as in phase one: the target's first, the
            // source's as a fallback.
            var targetPkColNames = GetPrimaryKeyColumnNames(tgtParent);
            if (targetPkColNames.Count == 0)
                targetPkColNames = GetPrimaryKeyColumnNames(srcParent);

            var pkColsForIndexes = new HashSet<string>(targetPkColNames, StringComparer.OrdinalIgnoreCase);
            var srcPkIndex = srcParent.Indexes.FirstOrDefault(i => i.IndexKeyType == IndexKeyType.PrimaryKey);
            var tgtPkIndex = tgtParent.Indexes.FirstOrDefault(i => i.IndexKeyType == IndexKeyType.PrimaryKey);

            // childPlans holds one entry per referencing FK. coveredFks records FK names already
            // planned. childKeysAdded counts dependent tables. childColSets gathers, per child,
            // every FK column pointing at this parent.
            var childPlans = new List<ChildFkPlan>();
            var coveredFks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var childKeysAdded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var childColSets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Target-side FKs come first: every target table with an FK referencing the parent's
            // schema and name, including the parent itself if it refers to itself.
            var inboundTgt = GetInboundForeignKeys(tgtDb, tgtParent.Schema, tgtParent.Name);
            foreach (var (childTgt, fk) in inboundTgt)
            {
                var childKey = childTgt.Key;
                // FKs are tracked by name alone, so a source FK with the same name is not planned
                // a second time below.
                coveredFks.Add(fk.Name);
                childKeysAdded.Add(childKey);

                if (!childColSets.TryGetValue(childKey, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    childColSets[childKey] = set;
                }
                foreach (var c in fk.ColumnNames)
                    set.Add(c);

                // childSrc stays null when the child table exists only in the target; that child
                // then gets no column alters in Step 5.
                srcTables.TryGetValue(childKey, out var childSrc);
                ForeignKeyModel? srcFk = null;
                if (childSrc != null)
                {
                    // The source FK is matched by name first. Failing that, the first source FK on
                    // the child that references the parent is used.
                    srcFk = childSrc.ForeignKeys.FirstOrDefault(f => f.Name.Equals(fk.Name, StringComparison.OrdinalIgnoreCase))
                            ?? childSrc.ForeignKeys.FirstOrDefault(f => f.ReferencedTable.Equals(srcParent.Name, StringComparison.OrdinalIgnoreCase)
                                                                         && f.ReferencedTableSchema.Equals(srcParent.Schema, StringComparison.OrdinalIgnoreCase));
                }

                childPlans.Add(new ChildFkPlan(childKey, childTgt.DisplayName, childTgt, childSrc, fk.Name, fk.ColumnNames.ToList(), fk, srcFk));
            }

            // Next come source FKs to the parent that have no same-named target FK. They are kept
            // only when the child table also exists in the target, since every statement in the
            // script runs against target tables.
            foreach (var (childKey, childSrc) in srcTables)
            {
                foreach (var fk in childSrc.ForeignKeys)
                {
                    if (!fk.ReferencedTable.Equals(srcParent.Name, StringComparison.OrdinalIgnoreCase)
                        || !fk.ReferencedTableSchema.Equals(srcParent.Schema, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (coveredFks.Contains(fk.Name))
                        continue;
                    if (!tgtTables.TryGetValue(childKey, out var childTgt))
                        continue;

                    coveredFks.Add(fk.Name);
                    childKeysAdded.Add(childKey);

                    if (!childColSets.TryGetValue(childKey, out var set))
                    {
                        set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        childColSets[childKey] = set;
                    }
                    foreach (var c in fk.ColumnNames)
                        set.Add(c);

                    // TgtFk is null for these plans, so Step 1 does not try to drop them.
                    childPlans.Add(new ChildFkPlan(childKey, childSrc.DisplayName, childTgt, childSrc, fk.Name, fk.ColumnNames.ToList(), null, fk));
                }
            }

            // Target non-PK indexes on the parent that contain any key column must be dropped
            // before the key column can be altered.
            var impactedIndexes = GetIndexesTouchingColumns(tgtParent, targetPkColNames);

            var seq = new List<string>
            {
                "-- ============================================================",
                $"-- PK COLUMN DATATYPE CHANGE for {parentDisp}",
                "-- REQUIRED SEQUENCE (do not reorder):",
                "--   1) Drop FK constraints that reference the parent PK",
                "--   2) Drop non-PK indexes on the parent that include PK columns",
                "--   3) Drop the parent primary key",
                "--   4) Alter parent PK column(s) to the source datatype",
                "--   5) On each child: drop indexes on FK columns, then alter FK columns",
                "--   6) Recreate the parent primary key from source",
                "--   7) Recreate child indexes, then recreate foreign keys",
                "-- ============================================================",
                ""
            };

            seq.Add("-- Step 1: Drop foreign keys that reference the parent PK");
            // Only plans that have a target FK are dropped, because source-only FKs do not exist
            // on the target yet. If every plan is source-only, Step 1 has its heading and nothing
            // else.
            if (childPlans.Count == 0)
                seq.Add("-- (no referencing foreign keys found on target)");
            else
                foreach (var p in childPlans.Where(p => p.TgtFk != null))
                {
                    seq.Add($"IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = {SqlLiteral.NString(p.FkName)} AND parent_object_id = OBJECT_ID({SqlLiteral.NString(p.ChildDisp)}))");
                    seq.Add($"    ALTER TABLE {p.ChildDisp} DROP CONSTRAINT [{p.FkName}];");
                }

            seq.Add("");
            seq.Add("-- Step 2: Drop non-PK indexes on parent that include PK column(s)");
            // GetDropIndexOrUniqueSql picks ALTER TABLE DROP CONSTRAINT for a UNIQUE constraint
            // and DROP INDEX for a plain index.
            if (impactedIndexes.Count == 0)
                seq.Add("-- (none)");
            else
                foreach (var ix in impactedIndexes)
                    seq.Add(GetDropIndexOrUniqueSql(parentDisp, ix));

            seq.Add("");
            seq.Add("-- Step 3: Drop the parent primary key");
            // The key is dropped by its target name, with no existence guard.
            if (tgtPkIndex != null)
                seq.Add($"ALTER TABLE {parentDisp} DROP CONSTRAINT [{tgtPkIndex.Name}];");
            else
                seq.Add("-- (no primary key on target)");

            seq.Add("");
            seq.Add("-- Step 4: Alter parent PK column(s) to source datatype");
            // Only key columns that actually drift get an ALTER. A column missing on either side
            // is skipped.
            foreach (var pkCol in targetPkColNames)
            {
                var srcCol = srcParent.Columns.FirstOrDefault(c => c.Name.Equals(pkCol, StringComparison.OrdinalIgnoreCase));
                var tgtCol = tgtParent.Columns.FirstOrDefault(c => c.Name.Equals(pkCol, StringComparison.OrdinalIgnoreCase));
                if (srcCol != null && tgtCol != null && TestColumnTypeNullDrift(srcCol, tgtCol))
                {
                    seq.Add($"-- [{pkCol}]: {tgtCol.TypeNullString} -> {srcCol.TypeNullString}");
                    seq.Add($"ALTER TABLE {parentDisp} ALTER COLUMN [{pkCol}] {srcCol.TypeNullString};");
                }
            }

            seq.Add("");
            seq.Add("-- Step 5: Child tables  -  drop indexes on FK columns, then alter columns");
            // For each child, records the source indexes on its FK columns, so that Step 7 can
            // recreate them.
            var childIndexMap = new Dictionary<string, List<IndexModel>>(StringComparer.OrdinalIgnoreCase);
            foreach (var childKey in childColSets.Keys)
            {
                var cols = childColSets[childKey].ToArray();
                if (!tgtTables.TryGetValue(childKey, out var childTgt))
                    continue;
                srcTables.TryGetValue(childKey, out var childSrc);

                var childDisp = childTgt.DisplayName;
                seq.Add($"-- --- Child {childDisp} ---");

                // Target indexes on the child's FK columns are dropped before those columns are
                // altered.
                var childImpacted = GetIndexesTouchingColumns(childTgt, cols);
                if (childImpacted.Count == 0)
                    seq.Add("-- (no indexes on FK columns to drop)");
                else
                    foreach (var ix in childImpacted)
                        seq.Add(GetDropIndexOrUniqueSql(childDisp, ix));

                // Source indexes on the same columns are kept for Step 7. A child missing from the
                // source contributes an empty list.
                var srcChildIdxList = new List<IndexModel>();
                if (childSrc != null)
                    srcChildIdxList.AddRange(GetIndexesTouchingColumns(childSrc, cols));
                childIndexMap[childKey] = srcChildIdxList;

                // Each FK column gets an ALTER only when it exists on both sides and drifts, which
                // needs the child to exist in the source.
                foreach (var fc in cols)
                {
                    if (childSrc != null)
                    {
                        var srcCol = childSrc.Columns.FirstOrDefault(c => c.Name.Equals(fc, StringComparison.OrdinalIgnoreCase));
                        var tgtCol = childTgt.Columns.FirstOrDefault(c => c.Name.Equals(fc, StringComparison.OrdinalIgnoreCase));
                        if (srcCol != null && tgtCol != null && TestColumnTypeNullDrift(srcCol, tgtCol))
                        {
                            seq.Add($"-- FK column [{fc}]: {tgtCol.TypeNullString} -> {srcCol.TypeNullString}");
                            seq.Add($"ALTER TABLE {childDisp} ALTER COLUMN [{fc}] {srcCol.TypeNullString};");
                        }
                    }
                }
                seq.Add("");
            }

            if (childColSets.Count == 0)
            {
                seq.Add("-- (no child FK columns to update)");
                seq.Add("");
            }

            seq.Add("-- Step 6: Recreate parent primary key from source");
            // The key is recreated from the source DDL, so its name and columns come from the
            // source.
            if (srcPkIndex != null)
                seq.Add(srcPkIndex.CreateDdl.TrimEnd(';') + ";");
            else
                seq.Add("-- (no primary key on source)");

            seq.Add("");
            seq.Add("-- Step 6b: Recreate parent non-PK indexes that included PK column(s)");
            // Indexes are recreated from the source parent, which may not match the set dropped
            // from the target in Step 2.
            var srcImpacted = GetIndexesTouchingColumns(srcParent, targetPkColNames);
            if (srcImpacted.Count == 0)
                seq.Add("-- (none)");
            else
                foreach (var ix in srcImpacted)
                    seq.Add(ix.CreateDdl.TrimEnd(';') + ";");

            seq.Add("");
            seq.Add("-- Step 7: Recreate child indexes, then foreign keys");
            // Children whose list of source indexes is empty add no lines here.
            foreach (var childKey in childIndexMap.Keys)
            {
                if (!tgtTables.TryGetValue(childKey, out var childTgt))
                    continue;
                var idxList = childIndexMap[childKey];
                if (idxList.Count == 0)
                    continue;
                seq.Add("-- Indexes on " + childTgt.DisplayName);
                foreach (var ix in idxList)
                    seq.Add(ix.CreateDdl.TrimEnd(';') + ";");
            }
            foreach (var plan in childPlans)
            {
                // The source FK definition takes precedence, so after the rebuild the child
                // references match the source. A plan with no FK on either side is skipped, and
                // so is a target-only FK whose drop was requested.
                var fk = plan.SrcFk ?? plan.TgtFk;
                // A target-only FK whose drop was requested is recognised by the exact summary
                // that CompareConstraintSet writes for it on this child.
                if (fk == null || (plan.SrcFk == null && changes.Any(c => c.ObjectKeySafe == SafeKey(plan.ChildKey)
                        && c.Summary == $"Drop FK [{plan.FkName}] (target-only)")))
                    continue;
                seq.Add("-- FK [" + plan.FkName + "] on " + plan.ChildDisp);
                // The IF NOT EXISTS guard keeps the FK from being added twice if it already
                // exists.
                seq.Add($"IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = {SqlLiteral.NString(plan.FkName)} AND parent_object_id = OBJECT_ID({SqlLiteral.NString(plan.ChildDisp)}))");
                seq.Add(fk.CreateDdl.TrimEnd(';') + ";");
            }
            if (childPlans.Count == 0)
                seq.Add("-- (no foreign keys to recreate)");

            // childKeysAdded counts distinct child tables, so a child with two FKs to the parent
            // counts once. Orders and OrderLines both referencing a parent with key column Id give
            // "(columns: Id; 2 dependent table(s))".
            var colList = string.Join(", ", targetPkColNames);
            var pkMergeSummary = $"PK datatype change on {parentDisp} (columns: {colList}; {childKeysAdded.Count} dependent table(s))";
            // The merged record is Manual with category pk_datatype_change. It is appended only
            // after every parent has been processed.
            mergedPkChanges.Add(NewChange(parentDisp, pkSafe, "pk_datatype_change", ChangeMode.Manual, pkMergeSummary,
                string.Join("\r\n", seq),
                "Primary-key column datatype changes require dropping referencing FKs and dependent indexes first. Run this single script in order (steps 1-7). Review data conversion risk before applying."));

            // Scans the original list for separate steps this parent's script already performs.
            // Positions claimed by an earlier parent are skipped.
            for (var i = 0; i < changes.Count; i++)
            {
                if (completedIndices.Contains(i))
                    continue;
                var ch = changes[i];
                var osKey = ch.ObjectKeySafe;

                // Only ALTER COLUMN steps on the parent's own PK columns are absorbed, and not those
                // that also carry an identity change the merged script does not make. Changes to
                // other columns on the same table stay as separate steps.
                if (osKey == pkSafe && ch.Category == "column_update")
                {
                    var alteredCol = GetAlterColumnNameFromSummary(ch.Summary);
                    var srcId = srcParent.Columns.FirstOrDefault(c => c.Name.Equals(alteredCol, StringComparison.OrdinalIgnoreCase));
                    var tgtId = tgtParent.Columns.FirstOrDefault(c => c.Name.Equals(alteredCol, StringComparison.OrdinalIgnoreCase));
                    var identityChanged = srcId != null && tgtId != null && (srcId.Identity || tgtId.Identity) &&
                        (srcId.Identity != tgtId.Identity || srcId.IdentitySeed != tgtId.IdentitySeed || srcId.IdentityIncrement != tgtId.IdentityIncrement);
                    if (alteredCol != null && pkColsForIndexes.Contains(alteredCol) && !identityChanged)
                    {
                        completedIndices.Add(i);
                        continue;
                    }
                }
                // The parent's own primary-key step is absorbed, because Steps 3 and 6 drop and
                // recreate the key.
                if (osKey == pkSafe && ch.Category == "pk_change")
                {
                    completedIndices.Add(i);
                    continue;
                }
                // Parent index steps are absorbed when their summary names an affected index in
                // brackets, as in "Rebuild index [IX_Orders_Date] (definition changed)".
                if (osKey == pkSafe && ch.Category == "index" &&
                    (impactedIndexes.Any(ix => ch.Summary.Contains("[" + ix.Name + "]", StringComparison.Ordinal)) ||
                     srcImpacted.Any(ix => ch.Summary.Contains("[" + ix.Name + "]", StringComparison.Ordinal))))
                {
                    completedIndices.Add(i);
                    continue;
                }

                // Child steps are matched by comparing the sanitised child key with the step's
                // ObjectKeySafe.
                foreach (var childKeyRaw in childColSets.Keys)
                {
                    var childOsKey = SafeKey(childKeyRaw);
                    if (osKey != childOsKey)
                        continue;

                    // A child column alter is absorbed when it targets one of that child's FK
                    // columns to this parent.
                    if (ch.Category == "column_update")
                    {
                        var alteredCol = GetAlterColumnNameFromSummary(ch.Summary);
                        if (alteredCol != null && childColSets[childKeyRaw].Contains(alteredCol))
                        {
                            completedIndices.Add(i);
                            break;
                        }
                    }
                    // A child index step is absorbed when it names a source index recreated in
                    // Step 7, or a target index dropped in Step 5.
                    if (ch.Category == "index")
                    {
                        if (childIndexMap.TryGetValue(childKeyRaw, out var idxModels) &&
                            idxModels.Any(ix => ch.Summary.Contains("[" + ix.Name + "]", StringComparison.Ordinal)))
                        {
                            completedIndices.Add(i);
                            break;
                        }
                        if (tgtTables.TryGetValue(childKeyRaw, out var childTgtScan))
                        {
                            foreach (var ix in GetIndexesTouchingColumns(childTgtScan, childColSets[childKeyRaw].ToArray()))
                            {
                                if (ch.Summary.Contains("[" + ix.Name + "]", StringComparison.Ordinal))
                                {
                                    completedIndices.Add(i);
                                    break;
                                }
                            }
                        }
                    }
                    // Only constraints steps with a standalone FK in the summary are considered,
                    // so CHECK steps never match. One is absorbed when it names a planned FK on
                    // this child in brackets.
                    if (ch.Category == "constraints" && Regex.IsMatch(ch.Summary, @"\bFK\b"))
                    {
                        foreach (var plan in childPlans.Where(p => p.ChildKey == childKeyRaw))
                        {
                            if (ch.Summary.Contains("[" + plan.FkName + "]", StringComparison.Ordinal))
                            {
                                completedIndices.Add(i);
                                break;
                            }
                        }
                    }
                }
            }
        }

        if (completedIndices.Count == 0 && mergedPkChanges.Count == 0)
            return;

        // Kept records keep their relative order, and the merged scripts go at the end. Clear and
        // AddRange refill the caller's own list instance, so result.Changes sees the rewrite.
        var finalChanges = new List<SchemaChangeRecord>();
        for (var i = 0; i < changes.Count; i++)
        {
            if (!completedIndices.Contains(i))
                finalChanges.Add(changes[i]);
        }
        finalChanges.AddRange(mergedPkChanges);

        changes.Clear();
        changes.AddRange(finalChanges);
    }

    /// <summary>
    /// Returns the columns of the first index flagged PrimaryKey, or an empty list when the table
    /// has none.
    /// </summary>
    private static List<string> GetPrimaryKeyColumnNames(TableModel table)
    {
        var pk = table.Indexes.FirstOrDefault(i => i.IndexKeyType == IndexKeyType.PrimaryKey);
        return pk?.ColumnNames.ToList() ?? new List<string>();
    }

    /// <summary>
    /// Scans every table in the model, the referenced table included. Each FK whose referenced
    /// table and schema match case-insensitively is returned with its owning table.
    /// </summary>
    private static List<(TableModel Child, ForeignKeyModel Fk)> GetInboundForeignKeys(DatabaseModel db, string schema, string tableName)
    {
        var list = new List<(TableModel, ForeignKeyModel)>();
        foreach (var tbl in db.Tables.Values)
        {
            foreach (var fk in tbl.ForeignKeys)
            {
                if (fk.ReferencedTable.Equals(tableName, StringComparison.OrdinalIgnoreCase)
                    && fk.ReferencedTableSchema.Equals(schema, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add((tbl, fk));
                }
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the non-PK indexes that contain at least one of the given columns. For columns
    /// {CustomerId}, an index on (CustomerId, OrderDate) is included. An empty column list returns
    /// an empty list at once.
    /// </summary>
    private static List<IndexModel> GetIndexesTouchingColumns(TableModel table, IReadOnlyList<string> columnNames)
    {
        if (columnNames.Count == 0)
            return new List<IndexModel>();
        var set = new HashSet<string>(columnNames, StringComparer.OrdinalIgnoreCase);
        var list = new List<IndexModel>();
        foreach (var ix in table.Indexes)
        {
            if (ix.IndexKeyType == IndexKeyType.PrimaryKey)
                continue;
            if (ix.ColumnNames.Any(set.Contains))
                list.Add(ix);
        }
        return list;
    }

    /// <summary>
    /// Builds a guarded drop. UNIQUE constraints are checked in sys.key_constraints and dropped
    /// with ALTER TABLE. Other indexes are checked in sys.indexes and dropped with DROP INDEX.
    /// </summary>
    private static string GetDropIndexOrUniqueSql(string tableDisp, IndexModel index)
    {
        var nameNs = SqlLiteral.NString(index.Name);
        var dispNs = SqlLiteral.NString(tableDisp);
        if (index.IndexKeyType == IndexKeyType.UniqueKey)
        {
            return $"IF EXISTS (SELECT 1 FROM sys.key_constraints WHERE name = {nameNs} AND parent_object_id = OBJECT_ID({dispNs}))\r\n    ALTER TABLE {tableDisp} DROP CONSTRAINT [{index.Name}];";
        }
        return $"IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = {nameNs} AND object_id = OBJECT_ID({dispNs}))\r\n    DROP INDEX [{index.Name}] ON {tableDisp};";
    }

    /// <summary>
    /// Reads the bracketed column name from summaries written by GetTableChangeSet. "Alter column
    /// [Id]: int NOT NULL -&gt; bigint NOT NULL" yields Id; any other summary yields null.
    /// </summary>
    private static string? GetAlterColumnNameFromSummary(string summary)
    {
        var m = Regex.Match(summary ?? "", @"Alter column \[([^\]]+)\]");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Returns false when either column is missing. Otherwise it reports drift in the combined
    /// type-and-nullability text or in the computed flag; identity settings are not considered.
    /// </summary>
    private static bool TestColumnTypeNullDrift(ColumnModel? srcCol, ColumnModel? tgtCol)
    {
        if (srcCol == null || tgtCol == null)
            return false;
        return !string.Equals(srcCol.TypeNullString, tgtCol.TypeNullString, StringComparison.Ordinal)
               || srcCol.Computed != tgtCol.Computed;
    }

    /// <summary>
    /// Counts the differences not marked Ignored, which leaves out both ignore-pattern matches and
    /// protected principals.
    /// </summary>
    public static int CountMaterial(IEnumerable<SchemaDifference> differences) =>
        differences.Count(d => d.Status != "Ignored");

    /// <summary>
    /// An object is ignored when either its display name or its key matches one of the configured
    /// name patterns.
    /// </summary>
    private bool IsIgnored(NamedObjectModel obj) =>
        ObjectIgnoreMatcher.IsIgnored(obj.DisplayName, _ignore.NamePatterns)
        || ObjectIgnoreMatcher.IsIgnored(obj.Key, _ignore.NamePatterns);

    /// <summary>
    /// Uses Status "Ignored", so CountMaterial leaves these entries out.
    /// </summary>
    private static SchemaDifference ProtectedPrincipalDifference(string database, string type, NamedObjectModel obj) => new()
    {
        Database   = database,
        ObjectType = type,
        ObjectName = obj.DisplayName,
        Status     = "Ignored",
        Details    = "Protected principal (sa/dbo/guest/public/fixed role); not scripted"
    };

    /// <summary>
    /// Also uses Status "Ignored"; only the Details text tells it apart from a protected principal.
    /// </summary>
    private static SchemaDifference IgnoredDifference(string database, string type, NamedObjectModel obj) => new()
    {
        Database   = database,
        ObjectType = type,
        ObjectName = obj.DisplayName,
        Status     = "Ignored",
        Details    = "Excluded by object-name ignore pattern"
    };

    /// <summary>
    /// Null counts as empty, so null and "" are equal. With Filegroups set, filegroup clauses are
    /// stripped from both sides before an ordinal, case-sensitive comparison.
    /// </summary>
    private bool SameDefinition(string? left, string? right)
    {
        var a = left ?? "";
        var b = right ?? "";
        if (_ignore.Filegroups)
        {
            a = SqlScriptNormalizer.StripFilegroupClauses(a);
            b = SqlScriptNormalizer.StripFilegroupClauses(b);
        }
        return string.Equals(a, b, StringComparison.Ordinal);
    }

    /// <summary>
    /// Replaces every character other than a word character, dot or hyphen with an underscore.
    /// "[dbo].[Order Items]" becomes "_dbo_._Order_Items_".
    /// </summary>
    private static string SafeKey(string? key) => Regex.Replace(key ?? "", @"[^\w.-]", "_");

    /// <summary>
    /// One FK from a child table to the parent being rebuilt. TgtFk is null for an FK found only in
    /// the source. SrcFk is null when no matching source FK was found.
    /// </summary>
    private sealed record ChildFkPlan(
        string ChildKey,
        string ChildDisp,
        TableModel? ChildTgt,
        TableModel? ChildSrc,
        string FkName,
        List<string> FkCols,
        ForeignKeyModel? TgtFk,
        ForeignKeyModel? SrcFk);
}
