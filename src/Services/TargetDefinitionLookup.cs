/*
 * Looks up an object by display name in a target DatabaseModel snapshot and returns whether it
 * exists along with its creation DDL. The purpose string chooses which dictionaries are searched,
 * and an unknown purpose searches several of them in a fixed priority order.
 */
using System.Collections.Generic;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// 以 AstDiffLineGenerator diff.objectKey（小寫 schema.object）查詢目標快照對應物件。
/// </summary>
public readonly struct TargetDefinitionHit
{
    public bool Exists { get; }
    public string CreateDdl { get; }

    public TargetDefinitionHit(bool exists, string createDdl)
    {
        Exists = exists;
        // A null DDL is stored as "", so callers never see null.
        CreateDdl = createDdl ?? "";
    }
}

public static class TargetDefinitionLookup
{
    public static TargetDefinitionHit Find(DatabaseModel? model, string objectDisplay, string? purpose)
    {
        // A null model or blank name counts as not found, with empty DDL.
        if (model is null || string.IsNullOrWhiteSpace(objectDisplay))
            return new TargetDefinitionHit(false, null!);

        // 與 DatabaseModelBuilder 快照 key（NamedObjectModel.GetObjectKey）一致
        var key = NamedObjectModel.GetObjectKey("", objectDisplay);

        // Purpose matching ignores surrounding whitespace and case.
        var purposeLower = (purpose ?? "").Trim().ToLowerInvariant();
        switch (purposeLower)
        {
            case "schema":
                return Hit(model.Schemas, key);
            case "type":
                // User-defined types are checked before table types, and the first match wins.
                return FirstHit(model.Types, model.TableTypes, key);
            case "xml_schema":
                return Hit(model.XmlSchemaCollections, key);
            case "sequence":
                return Hit(model.Sequences, key);
            case "function":
                return Hit(model.Functions, key);
            case "synonym":
                return Hit(model.Synonyms, key);
            case "view":
                return Hit(model.Views, key);
            case "stored_procedure":
                return Hit(model.Procedures, key);
            case "db_trigger":
                return Hit(model.DatabaseTriggers, key);
            // Column, trigger, index and constraint purposes resolve against the table map, so
            // objectDisplay must name the owning table.
            case "column_add":
            case "trigger":
            case "table_create":
            case "column_update":
            case "index":
            case "constraints":
                return Hit(model.Tables, key);
            default:
                // Order sets precedence: if a procedure and a view share a key, the procedure is
                // returned.
                return Coalesce(
                    Hit(model.Procedures, key),
                    Hit(model.Views, key),
                    Hit(model.Functions, key),
                    Hit(model.Tables, key),
                    Hit(model.Sequences, key),
                    Hit(model.Synonyms, key),
                    Hit(model.Schemas, key));
        }
    }

    private static TargetDefinitionHit Hit<T>(Dictionary<string, T> map, string key) where T : NamedObjectModel
    {
        if (!map.TryGetValue(key, out var obj) || obj is null)
            return new TargetDefinitionHit(false, null!);

        // The DDL falls back from CreateDdl to CanonicalDefinition, and for tables to
        // CreateDdlWithoutFks; a found object can still carry empty DDL with Exists true.
        var ddl = string.IsNullOrWhiteSpace(obj.CreateDdl) ? obj.CanonicalDefinition : obj.CreateDdl;
        if (obj is TableModel tm && string.IsNullOrWhiteSpace(ddl))
            ddl = tm.CreateDdlWithoutFks;
        return new TargetDefinitionHit(true, ddl);
    }

    private static TargetDefinitionHit FirstHit<T>(Dictionary<string, T> a, Dictionary<string, T> b, string key)
        where T : NamedObjectModel
    {
        var hit = Hit(a, key);
        return hit.Exists ? hit : Hit(b, key);
    }

    /// <summary>
    /// Returns the first hit that exists, or a not-found hit when none does.
    /// </summary>
    private static TargetDefinitionHit Coalesce(params TargetDefinitionHit[] hits)
    {
        foreach (var h in hits)
        {
            if (h.Exists)
                return h;
        }

        return new TargetDefinitionHit(false, null!);
    }
}
