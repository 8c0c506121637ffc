/*
 * Reads one SQL Server database through SMO into the provider-neutral DatabaseModel that the
 * compare engine works on. Read connects, fills database settings, then walks the requested object
 * types in the order ObjectTypeOrder.Resolve returns and sends each to a reader method that fills
 * one dictionary on the shared model. Each object is skipped if it is a system object or sits in
 * an excluded schema; otherwise it is stored under its Key with a canonical script for comparison
 * and a cleaned CREATE script for deployment. Security readers build their SQL through
 * SecurityScriptBuilder instead of SMO scripting. Refresh separately asks SMO to reload its cached
 * collections so a later Read sees current metadata.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Models;
using Index = Microsoft.SqlServer.Management.Smo.Index;
using IndexKeyType = VelreRo.SchemaCompare.Engine.Core.Models.IndexKeyType;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

/// <summary>
/// SQL Server <see cref="ISchemaReader"/>. Reads a database schema through SMO
/// plus the database-settings reader, and produces the provider-neutral
/// canonical <see cref="DatabaseModel"/> graph.
/// </summary>
public sealed class SqlServerSmoReader : ISchemaReader
{
    /// <summary>Always <see cref="DbEngineKind.SqlServer"/>.</summary>
    public DbEngineKind Kind => DbEngineKind.SqlServer;

    // ------------------------------------------------------------------ read ---
    public DatabaseModel Read(ConnectionInfo info, string database,
        IReadOnlyList<string> excludeSchemas, IReadOnlyList<string> includeObjectTypes,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Cancellation is checked before any connection is opened, again before each object type,
        // and inside the table loop, which is where most of the scripting time goes.
        ct.ThrowIfCancellationRequested();

        // A null exclude list becomes an empty set, and matching ignores case, so excluding
        // "Audit" also drops objects in schema "audit".
        var exclude = new HashSet<string>(excludeSchemas ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        // includeSecurity is false, so whether "Users", "Roles" or "Permissions" reach the switch
        // below depends on what Resolve returns for that flag.
        var types = ResolveTypes(includeObjectTypes);

        progress?.Report($"Connecting to read [{database}] ...");
        var server = SmoConnectionFactory.Connect(info);
        // The indexer yields null for an unknown database name; that is turned into an exception
        // naming the database and server instead of failing later on a null reference.
        var db = server.Databases[database]
            ?? throw new InvalidOperationException($"Database '{database}' not found on {server.Name}.");

        var model = new DatabaseModel
        {
            Name = database,
            ServerName = server.Name,
            ServerVersion = server.VersionString,
            EngineKind = DbEngineKind.SqlServer
        };

        // Database-level settings come from the SQL Server options reader.
        progress?.Report($"  Reading database settings from [{database}] ...");
        // Settings are written straight onto the model before any object type is read.
        SqlServerDatabaseOptionsReader.Read(server, db, model);

        // Two option sets are built once and shared by every reader: opts keeps foreign keys in
        // scripts, and optsNoFk is used only by ReadTables for its FK-less CREATE text.
        var opts = SmoScripting.NewScriptingOptions(noForeignKeys: false);
        var optsNoFk = SmoScripting.NewScriptingOptions(noForeignKeys: true);

        foreach (var type in types)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report($"  Reading {type} from [{database}] ...");
            // Type names that match no case fall through and are silently ignored, so the string
            // list must use exactly these spellings.
            switch (type)
            {
                case "Schemas":
                    ReadSchemas(db, model, exclude, opts); break;
                case "UserDefinedDataTypes":
                    ReadTypes(db.UserDefinedDataTypes, model.Types, exclude, opts); break;
                case "UserDefinedTableTypes":
                    ReadTypes(db.UserDefinedTableTypes, model.TableTypes, exclude, opts); break;
                case "XmlSchemaCollections":
                    ReadXmlSchemaCollections(db, model, exclude, opts); break;
                case "Sequences":
                    ReadNamed(db.Sequences, model.Sequences, exclude, opts,
                        () => new SequenceModel()); break;
                case "Synonyms":
                    ReadNamed(db.Synonyms, model.Synonyms, exclude, opts,
                        () => new SynonymModel()); break;
                case "Tables":
                    ReadTables(db, model, exclude, opts, optsNoFk, ct); break;
                case "Views":
                    ReadViews(db, model, exclude, opts); break;
                case "StoredProcedures":
                    ReadRoutines(db.StoredProcedures, model.Procedures, exclude, opts); break;
                case "UserDefinedFunctions":
                    ReadRoutines(db.UserDefinedFunctions, model.Functions, exclude, opts); break;
                case "DatabaseTriggers":
                    ReadDatabaseTriggers(db, model, opts); break;
                case "Users":
                    ReadUsers(db, model); break;
                case "Roles":
                    ReadRoles(db, model); break;
                case "Permissions":
                    ReadPermissions(db, model); break;
            }
        }

        // Each reader assigns into its dictionary by Key, so an object whose Key repeats replaces
        // the earlier entry instead of adding a duplicate.
        return model;
    }

    // --------------------------------------------------------------- refresh ---
    public void Refresh(ConnectionInfo info, string database)
    {
        // All failures are swallowed: a connect error, a missing database or a collection that
        // cannot refresh leaves Refresh returning quietly with no signal to the caller.
        try
        {
            var server = SmoConnectionFactory.Connect(info);
            var db = server.Databases[database];
            if (db is null) return;
            db.Refresh();
            // The collections are reached by property name through reflection, so a name with no
            // matching property on Database, or a property type without a parameterless Refresh,
            // is skipped because of the null-conditional calls.
            foreach (var coll in new[] { "Schemas", "UserDefinedDataTypes", "UserDefinedTableTypes",
                "XmlSchemaCollections", "Sequences", "Synonyms", "Tables", "Views",
                "UserDefinedFunctions", "StoredProcedures", "Triggers", "Users", "Roles" })
            {
                // Each collection has its own try, so one failing refresh does not stop the
                // remaining ones from being refreshed.
                try
                {
                    var c = db.GetType().GetProperty(coll)?.GetValue(db);
                    c?.GetType().GetMethod("Refresh", Type.EmptyTypes)?.Invoke(c, null);
                }
                catch { /* best effort */ }
            }
        }
        catch { /* best effort */ }
    }

    // ----------------------------------------------------------- object types ---
    private static IReadOnlyList<string> ResolveTypes(IReadOnlyList<string> includeObjectTypes) =>
        ObjectTypeOrder.Resolve(includeObjectTypes, includeSecurity: false);

    /// <summary>
    /// Case-insensitive names of schemas that ship with every database: sys, INFORMATION_SCHEMA,
    /// guest and the fixed database role schemas. They are never read as user schemas.
    /// </summary>
    private static readonly HashSet<string> BuiltInSchemas = new(StringComparer.OrdinalIgnoreCase)
    {
        "sys", "INFORMATION_SCHEMA", "guest",
        "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin",
        "db_backupoperator", "db_datareader", "db_datawriter",
        "db_denydatareader", "db_denydatawriter"
    };

    /// <summary>
    /// A null or empty schema is never excluded, so schema-less objects such as database triggers
    /// always pass this test.
    /// </summary>
    private static bool IsExcluded(string? schema, HashSet<string> exclude) =>
        !string.IsNullOrEmpty(schema) && exclude.Contains(schema);

    /// <summary>True for Microsoft-shipped system objects we never want to compare.</summary>
    private static bool IsSystemObject(SqlSmoObject obj)
    {
        try
        {
            // SMO's own IsSystemObject flag wins when it is present and boolean; if reading the
            // property throws, or it holds no bool, the check falls through to the name list.
            if (obj.Properties["IsSystemObject"]?.Value is bool b) return b;
        }
        catch { /* fall through */ }
        // Only Schema objects get the name-list fallback; any other object without a usable flag
        // counts as a user object.
        if (obj is Schema s) return BuiltInSchemas.Contains(s.Name);
        return false;
    }

    // ------------------------------------------------------------------ readers ---

    private static void ReadSchemas(Database db, DatabaseModel model, HashSet<string> exclude,
        ScriptingOptions opts)
    {
        foreach (Schema s in db.Schemas)
        {
            // The name list is tested here as well as inside IsSystemObject, because a schema
            // whose flag reads false is still dropped if its name is built in, such as db_owner.
            if (IsSystemObject(s) || BuiltInSchemas.Contains(s.Name) || exclude.Contains(s.Name)) continue;
            var m = new SchemaModel
            {
                Name = s.Name,
                Schema = "",
                CanonicalDefinition = SqlScriptNormalizer.NormalizeSchemaDefinition(s.Name),
                CreateDdl = "CREATE SCHEMA [" + s.Name.Replace("]", "]]", StringComparison.Ordinal) + "]"
            };
            model.Schemas[m.Key] = m;
        }
    }

    /// <summary>
    /// Shared by user-defined data types and table types, which differ only in the source
    /// collection and the destination dictionary passed in.
    /// </summary>
    private static void ReadTypes(System.Collections.ICollection collection, Dictionary<string, TypeModel> dest,
        HashSet<string> exclude, ScriptingOptions opts)
    {
        foreach (SqlSmoObject t in collection)
        {
            if (IsSystemObject(t)) continue;
            var schema = GetSchema(t);
            if (IsExcluded(schema, exclude)) continue;
            // Objects that cannot be scripted are skipped entirely, since both stored definitions
            // come from scripting.
            if (t is not IScriptable script) continue;
            var name = GetName(t);
            var m = new TypeModel
            {
                Name = name,
                Schema = schema,
                CanonicalDefinition = SmoScripting.GetCanonicalScript(script, opts),
                CreateDdl = SmoScripting.GetCleanDdl(script)
            };
            dest[m.Key] = m;
        }
    }

    /// <summary>
    /// Generic reader for schema-scoped objects that need nothing beyond name, schema and scripts;
    /// the factory supplies the concrete model type, as Read does for sequences and synonyms.
    /// </summary>
    private static void ReadNamed<TModel>(System.Collections.ICollection collection, Dictionary<string, TModel> dest,
        HashSet<string> exclude, ScriptingOptions opts, Func<TModel> factory)
        where TModel : NamedObjectModel
    {
        foreach (SqlSmoObject o in collection)
        {
            if (IsSystemObject(o)) continue;
            var schema = GetSchema(o);
            if (IsExcluded(schema, exclude)) continue;
            if (o is not IScriptable script) continue;
            var m = factory();
            m.Name = GetName(o);
            m.Schema = schema;
            m.CanonicalDefinition = SmoScripting.GetCanonicalScript(script, opts);
            m.CreateDdl = SmoScripting.GetCleanDdl(script);
            dest[m.Key] = m;
        }
    }

    private static void ReadViews(Database db, DatabaseModel model, HashSet<string> exclude, ScriptingOptions opts)
    {
        foreach (View v in db.Views)
        {
            // Views read Schema directly instead of going through GetSchema, since the loop
            // already types each item as View.
            if (IsSystemObject(v) || IsExcluded(v.Schema, exclude)) continue;
            var m = new RoutineModel
            {
                Name = v.Name,
                Schema = v.Schema,
                CanonicalDefinition = SmoScripting.GetCanonicalScript(v, opts),
                CreateDdl = SmoScripting.GetCleanDdl(v)
            };
            model.Views[m.Key] = m;
        }
    }

    private static void ReadRoutines(System.Collections.ICollection collection, Dictionary<string, RoutineModel> dest,
        HashSet<string> exclude, ScriptingOptions opts)
    {
        foreach (SqlSmoObject o in collection)
        {
            if (IsSystemObject(o)) continue;
            var schema = GetSchema(o);
            if (IsExcluded(schema, exclude)) continue;
            if (o is not IScriptable script) continue;
            var m = new RoutineModel
            {
                Name = GetName(o),
                Schema = schema,
                CanonicalDefinition = SmoScripting.GetCanonicalScript(script, opts),
                CreateDdl = SmoScripting.GetCleanDdl(script)
            };
            dest[m.Key] = m;
        }
    }

    private static void ReadXmlSchemaCollections(Database db, DatabaseModel model,
        HashSet<string> exclude, ScriptingOptions opts)
    {
        // Skip collections in the sys schema and any collection named sys.
        foreach (XmlSchemaCollection x in db.XmlSchemaCollections)
        {
            if (IsSystemObject(x) || IsExcluded(x.Schema, exclude)) continue;
            // Besides the flag check, any collection in the sys schema or itself named sys is
            // dropped, whatever its flag says.
            if (string.Equals(x.Schema, "sys", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(x.Name, "sys", StringComparison.OrdinalIgnoreCase)) continue;
            var m = new TypeModel
            {
                Name = x.Name,
                Schema = x.Schema ?? "",
                CanonicalDefinition = SmoScripting.GetCanonicalScript(x, opts),
                CreateDdl = SmoScripting.GetCleanDdl(x)
            };
            model.XmlSchemaCollections[m.Key] = m;
        }
    }

    /// <summary>True for SMO's <see cref="DatabaseDdlTrigger"/> (database-scoped only).</summary>
    internal static bool IsDatabaseDdlTrigger(SqlSmoObject obj) => obj is DatabaseDdlTrigger;

    private static void ReadDatabaseTriggers(Database db, DatabaseModel model, ScriptingOptions opts)
    {
        foreach (SqlSmoObject tr in db.Triggers)
        {
            // The Triggers collection can hold more than database DDL triggers; anything else is
            // skipped here, and table triggers are read per table in ReadTables.
            if (tr is not DatabaseDdlTrigger ddl) continue;
            if (IsSystemObject(ddl)) continue;
            var m = new RoutineModel
            {
                Name = ddl.Name,
                Schema = "", // database-scoped triggers live in no schema
                CanonicalDefinition = SmoScripting.GetCanonicalScript(ddl, opts),
                CreateDdl = SmoScripting.GetCleanDdl(ddl)
            };
            model.DatabaseTriggers[m.Key] = m;
        }
    }

    /// <summary>
    /// Tables. <see cref="TableModel.CreateDdlWithoutFks"/> is scripted in a
    /// separate pass with foreign keys suppressed, which powers the
    /// "create with FKs deferred" plan for circular dependencies.
    /// </summary>
    private static void ReadTables(Database db, DatabaseModel model, HashSet<string> exclude,
        ScriptingOptions opts, ScriptingOptions optsNoFk, CancellationToken ct)
    {
        // The table loop checks cancellation on every table because scripting a table and all its
        // children is slow.
        foreach (Table t in db.Tables)
        {
            ct.ThrowIfCancellationRequested();
            if (IsSystemObject(t) || IsExcluded(t.Schema, exclude)) continue;
            var m = new TableModel
            {
                Name = t.Name,
                Schema = t.Schema,
                CanonicalDefinition = SmoScripting.GetCanonicalScript(t, opts)
            };

            // Script without FK constraints (for create-with-deferred-FKs plan)
            try
            {
                // The script comes back as a collection of statements; a null or empty result
                // yields "" and the rest are joined with newlines, then normalized, trailing
                // semicolons trimmed, and batch-only statements stripped.
                var noFkLines = t.Script(optsNoFk);
                var ddl = noFkLines is { Count: > 0 } ? string.Join("\n", noFkLines.Cast<string>()) : "";
                m.CreateDdlWithoutFks = SmoScripting.StripBatchOnlyDdlFromTableScript(
                    SmoScripting.NormalizeSqlScriptText(ddl).TrimEnd(';'));
            }
            catch
            {
                try
                {
                    // If the first attempt throws, scripting is tried once more; if that also
                    // throws, the DDL becomes a comment line with the exception text so the table
                    // is still added to the model.
                    var ddl = string.Join("\n", t.Script(optsNoFk).Cast<string>());
                    m.CreateDdlWithoutFks = SmoScripting.StripBatchOnlyDdlFromTableScript(
                        SmoScripting.NormalizeSqlScriptText(ddl).TrimEnd(';'));
                }
                catch (Exception ex) { m.CreateDdlWithoutFks = "-- UNSCRIPTABLE: " + ex.Message; }
            }
            // Foreign key text is stripped again after scripting, and this pass also runs on the
            // fallback comment line.
            m.CreateDdlWithoutFks = SmoScripting.StripForeignKeyDdl(m.CreateDdlWithoutFks);

            // CreateDdl is the FK-less variant; FKs are kept separately in
            // the ForeignKey models.
            m.CreateDdl = m.CreateDdlWithoutFks;

            // Child objects are added in SMO collection order; columns go through the shared
            // column mapper, the rest get their own model type here.
            foreach (Column c in t.Columns)
                m.Columns.Add(SmoScripting.ToColumnModel(c));

            foreach (Index ix in t.Indexes)
            {
                var im = new IndexModel
                {
                    Name = ix.Name,
                    IndexKeyType = MapIndexKeyType(ix.IndexKeyType),
                    IsClustered = ix.IsClustered,
                    CanonicalDefinition = SmoScripting.GetCanonicalScript(ix, opts),
                    CreateDdl = SmoScripting.GetCleanDdl(ix)
                };
                // Indexed columns are recorded by name only, in SMO's order.
                foreach (IndexedColumn ic in ix.IndexedColumns) im.ColumnNames.Add(ic.Name);
                m.Indexes.Add(im);
            }

            foreach (ForeignKey fk in t.ForeignKeys)
            {
                var fm = new ForeignKeyModel
                {
                    Name = fk.Name,
                    ReferencedTableSchema = fk.ReferencedTableSchema,
                    ReferencedTable = fk.ReferencedTable,
                    CanonicalDefinition = SmoScripting.GetCanonicalScript(fk, opts),
                    CreateDdl = SmoScripting.GetCleanDdl(fk)
                };
                foreach (ForeignKeyColumn c in fk.Columns) fm.ColumnNames.Add(c.Name);
                m.ForeignKeys.Add(fm);
            }

            foreach (Check ck in t.Checks)
                m.Checks.Add(new CheckConstraintModel
                {
                    Name = ck.Name,
                    CanonicalDefinition = SmoScripting.GetCanonicalScript(ck, opts),
                    CreateDdl = SmoScripting.GetCleanDdl(ck)
                });

            foreach (Trigger tr in t.Triggers)
                m.Triggers.Add(new TriggerModel
                {
                    Name = tr.Name,
                    CanonicalDefinition = SmoScripting.GetCanonicalScript(tr, opts),
                    CreateDdl = SmoScripting.GetCleanDdl(tr)
                });

            // The table is stored only after all its children are filled, so a cancellation thrown
            // mid-table leaves no half-built entry.
            model.Tables[m.Key] = m;
        }
    }

    /// <summary>
    /// Only primary and unique keys are mapped; every other SMO key type, including an ordinary
    /// index, becomes None.
    /// </summary>
    private static IndexKeyType MapIndexKeyType(Microsoft.SqlServer.Management.Smo.IndexKeyType kind) => kind switch
    {
        Microsoft.SqlServer.Management.Smo.IndexKeyType.DriPrimaryKey => IndexKeyType.PrimaryKey,
        Microsoft.SqlServer.Management.Smo.IndexKeyType.DriUniqueKey => IndexKeyType.UniqueKey,
        _ => IndexKeyType.None
    };

    // ---------------------------------------------------------------- security ---

    /// <summary>
    /// Database users. Protected principals (dbo/guest/sys/system roles) are
    /// never compared, created, or dropped.
    /// </summary>
    private static void ReadUsers(Database db, DatabaseModel model)
    {
        foreach (User u in db.Users)
        {
            if (IsSystemObject(u)) continue;
            // Protected names are dropped both as users and, below, from each user's role list, so
            // they never appear anywhere in the model.
            if (SecurityPrincipalPolicy.IsProtected(u.Name)) continue;
            var m = new UserModel
            {
                Name = u.Name,
                LoginName = u.Login ?? ""
            };
            try
            {
                // If role enumeration throws, the user is still added, with whatever roles were
                // collected before the failure.
                foreach (string r in u.EnumRoles())
                {
                    if (string.IsNullOrEmpty(r)) continue;
                    if (SecurityPrincipalPolicy.IsProtected(r)) continue;
                    m.RoleNames.Add(r);
                }
            }
            catch { /* optional in restricted contexts */ }
            m.CreateDdl = SecurityScriptBuilder.UserSql(m);
            // There is no SMO script for users here, so the generated SQL is both the DDL and the
            // text compared.
            m.CanonicalDefinition = m.CreateDdl;
            model.Users[m.Key] = m;
        }
    }

    private static void ReadRoles(Database db, DatabaseModel model)
    {
        foreach (DatabaseRole r in db.Roles)
        {
            if (IsSystemObject(r)) continue;
            if (SecurityPrincipalPolicy.IsProtected(r.Name)) continue;
            // Fixed roles are skipped even when neither the system flag nor the protected-name
            // policy catches them.
            if (r.IsFixedRole) continue;
            var m = new RoleModel { Name = r.Name };
            try
            {
                // Member enumeration failures are swallowed, as for user roles, leaving a role
                // with a partial or empty member list.
                foreach (string mb in r.EnumMembers())
                {
                    if (string.IsNullOrEmpty(mb)) continue;
                    if (SecurityPrincipalPolicy.IsProtected(mb)) continue;
                    m.Members.Add(mb);
                }
            }
            catch { }
            m.CreateDdl = SecurityScriptBuilder.RoleSql(m);
            m.CanonicalDefinition = m.CreateDdl;
            model.Roles[m.Key] = m;
        }
    }

    /// <summary>
    /// Database-level permissions via <see cref="Database.EnumDatabasePermissions()"/>.
    /// Each entry is normalized to a compact "&lt;STATE&gt;:&lt;Permission&gt;:&lt;grantee&gt;"
    /// identity; protected grantees are skipped so they're never compared,
    /// granted, revoked or denied.
    /// </summary>
    private static void ReadPermissions(Database db, DatabaseModel model)
    {
        DatabasePermissionInfo[]? perms = null;
        // A failed enumeration or a null result means no permissions are added, with no error
        // reported.
        try { perms = db.EnumDatabasePermissions(); }
        catch { return; }
        if (perms is null) return;
        foreach (var p in perms)
        {
            // A null grantee is treated as "" before the protected-name check.
            var grantee = p.Grantee ?? "";
            if (SecurityPrincipalPolicy.IsProtected(grantee)) continue;
            var perm = p.PermissionType.ToString();
            var state = p.PermissionState.ToString();
            // SMO uses a handful of synonymous state names ("GrantWithGrant" ~ GRANT).
            if (string.Equals(state, "GrantWithGrant", StringComparison.OrdinalIgnoreCase)) state = "GRANT";
            else if (state.StartsWith("Deny", StringComparison.OrdinalIgnoreCase)) state = "DENY";
            else state = "GRANT";
            var m = new PermissionModel
            {
                Name = $"{state}:{perm}:{grantee}",
                Grantee = grantee,
                Permission = perm,
                State = state
            };
            m.CreateDdl = SecurityScriptBuilder.PermissionSql(m);
            // Canonical text equals the generated GRANT or DENY statement, so two permissions
            // compare equal when they produce the same SQL.
            m.CanonicalDefinition = m.CreateDdl;
            model.Permissions[m.Key] = m;
        }
    }

    // ---------------------------------------------------------- SMO accessors ---

    private static string GetSchema(SqlSmoObject obj)
    {
        // Any schema-owned SMO object is caught by the base-class test first, with null mapped to
        // ""; the type switch covers the listed types and yields "" for everything else.
        if (obj is ScriptSchemaObjectBase s) return s.Schema ?? "";
        return obj switch
        {
            Table t => t.Schema,
            View v => v.Schema,
            StoredProcedure sp => sp.Schema,
            UserDefinedFunction f => f.Schema,
            Sequence q => q.Schema,
            Synonym syn => syn.Schema,
            UserDefinedDataType u => u.Schema,
            UserDefinedTableType ut => ut.Schema,
            _ => ""
        };
    }

    /// <summary>
    /// The first arm returns the name for any named SMO object with a non-empty name; the typed
    /// arms after it are reached only when that name is null or empty, and any other type gives "".
    /// </summary>
    private static string GetName(SqlSmoObject obj) => obj switch
    {
        NamedSmoObject n when !string.IsNullOrEmpty(n.Name) => n.Name,
        Table t => t.Name,
        View v => v.Name,
        StoredProcedure sp => sp.Name,
        UserDefinedFunction f => f.Name,
        Sequence q => q.Name,
        Synonym s => s.Name,
        UserDefinedDataType u => u.Name,
        UserDefinedTableType ut => ut.Name,
        Schema s => s.Name,
        _ => ""
    };
}
