using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Services;

public sealed class RollbackScript
{
    public RollbackKind Kind { get; init; }
    public bool CanAutoRollback { get; init; }
    public string Sql { get; init; } = "";
    public string Note { get; init; } = "";
}

/// <summary>
/// Builds safe, reversible (schema-only) rollback DDL for applied actions.
/// Destructive data operations are never generated.
/// </summary>
public static class RollbackScriptBuilder
{
    /// <summary>
    /// Purposes that always need a manual rollback because undoing them could lose data or needs a
    /// rebuild.
    /// </summary>
    private static readonly HashSet<string> ManualPurposes = new(StringComparer.OrdinalIgnoreCase)
    {
        "column_add", "column_update", "pk_datatype_change", "pk_change", "column_remove",
        "table_rebuild", "cleanup_drop", "table_create", "schema",
    };

    /// <summary>
    /// Order matters: manual purposes first, then restoring a prior module definition, then
    /// dropping an object that did not exist before.
    /// </summary>
    public static RollbackScript Build(string purpose, string objectDisplay, string? priorCreateDdl)
    {
        string p = (purpose ?? "").Trim();
        string obj = string.IsNullOrWhiteSpace(objectDisplay) ? "" : objectDisplay.Trim();
        string? prior = string.IsNullOrWhiteSpace(priorCreateDdl) ? null : priorCreateDdl!.Trim();

        if (ManualPurposes.Contains(p))
        {
            string note = p == "table_create" || p == "schema"
                ? "DROP TABLE/SCHEMA is irreversible and is not data-safe. Auto rollback will not drop tables or schemas. Review manually after backup."
                : "This change cannot be safely auto-rolled back (column/table rebuild). Review manually.";
            return new RollbackScript { Kind = RollbackKind.Manual, CanAutoRollback = false, Note = note };
        }

        // Captured DDL is restored only for modules; tables and constraints with prior DDL stay
        // manual.
        if (!string.IsNullOrEmpty(prior))
        {
            if (IsModulePurpose(p))
            {
                string sql = Wrap(ToCreateOrAlter(prior!));
                return new RollbackScript
                {
                    Kind = RollbackKind.RestoreDefinition,
                    CanAutoRollback = true,
                    Sql = sql,
                    Note = "Restores the previous module definition from target metadata.",
                };
            }

            return new RollbackScript
            {
                Kind = RollbackKind.Manual,
                CanAutoRollback = false,
                Note = "Prior table/constraint DDL was captured but auto-restore is not applied for this purpose.",
            };
        }

        if (string.IsNullOrEmpty(obj))
            return new RollbackScript { Kind = RollbackKind.Manual, CanAutoRollback = false, Note = "Object name missing; cannot generate DROP." };

        string? drop = DropSql(p, obj);
        if (drop == null)
            return new RollbackScript { Kind = RollbackKind.Manual, CanAutoRollback = false, Note = "No automatic DROP mapping for this purpose." };
        return new RollbackScript
        {
            Kind = RollbackKind.DropCreated,
            CanAutoRollback = true,
            Sql = Wrap(drop),
            Note = "Object did not exist on target before deploy; rollback drops the created object (schema only).",
        };
    }

    /// <summary>
    /// Purposes whose prior definition can be reapplied as CREATE OR ALTER.
    /// </summary>
    private static bool IsModulePurpose(string p) => p is "view" or "stored_procedure" or "function" or "db_trigger" or "trigger";

    /// <summary>
    /// Each DROP is guarded by OBJECT_ID or sys.triggers, so rerunning it when the object is already gone does
    /// nothing. Unlisted purposes return null.
    /// </summary>
    private static string? DropSql(string purpose, string objectDisplay)
    {
        string q = Quote(objectDisplay);
        return purpose.ToLowerInvariant() switch
        {
            "stored_procedure" => $"IF OBJECT_ID({SqlLiteral.NString(q)}, N'P') IS NOT NULL{Environment.NewLine}    DROP PROCEDURE {q};",
            "view" => $"IF OBJECT_ID({SqlLiteral.NString(q)}, N'V') IS NOT NULL{Environment.NewLine}    DROP VIEW {q};",
            "function" => $"IF OBJECT_ID({SqlLiteral.NString(q)}) IS NOT NULL{Environment.NewLine}    DROP FUNCTION {q};",
            "synonym" => $"IF OBJECT_ID({SqlLiteral.NString(q)}) IS NOT NULL{Environment.NewLine}    DROP SYNONYM {q};",
            "sequence" => $"IF OBJECT_ID({SqlLiteral.NString(q)}) IS NOT NULL{Environment.NewLine}    DROP SEQUENCE {q};",
            "trigger" => $"IF OBJECT_ID({SqlLiteral.NString(q)}) IS NOT NULL{Environment.NewLine}    DROP TRIGGER {q};",
            // A database trigger has no OBJECT_ID and is dropped in database scope.
            "db_trigger" => $"IF EXISTS (SELECT 1 FROM sys.triggers WHERE name = {SqlLiteral.NString(NamedObjectModel.UnquoteIdent(q))} AND parent_class = 0){Environment.NewLine}    DROP TRIGGER {q} ON DATABASE;",
            _ => null,
        };
    }

    private static string Quote(string objectDisplay)
    {
        // A name that already contains a bracket is taken as already quoted and used unchanged.
        if (objectDisplay.Contains('[', StringComparison.Ordinal))
            return objectDisplay;
        return NamedObjectModel.GetDisplayName("", objectDisplay);
    }

    /// <summary>
    /// Rewrites a leading CREATE of a module, after any comment header, to CREATE OR ALTER so it
    /// runs whether or not the object exists; other DDL is returned trimmed.
    /// </summary>
    internal static string ToCreateOrAlter(string ddl)
    {
        string t = ddl.Trim();
        if (Regex.IsMatch(t, @"^\s*CREATE\s+OR\s+ALTER\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return t;
        return Regex.Replace(
            t,
            @"^((?:\s*(?:--[^\r\n]*|/\*.*?\*/))*\s*)CREATE\s+(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
            "${1}CREATE OR ALTER $2",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
    }

    /// <summary>
    /// The header SETs form their own batch, because CREATE OR ALTER of a module must be first in
    /// its batch; LeadingKeyword skips SET lines, so the guard checks the statement below them.
    /// </summary>
    private static string Wrap(string body) =>
        "SET ANSI_NULLS ON;" + Environment.NewLine +
        "SET QUOTED_IDENTIFIER ON;" + Environment.NewLine +
        "SET NOCOUNT ON;" + Environment.NewLine +
        "GO" + Environment.NewLine + body.Trim();
}
