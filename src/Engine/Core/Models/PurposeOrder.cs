/*
 * Maps change category strings to numeric ranks. Creation and alter categories sit at 10–147,
 * ahead of pk_change, column_remove, table_rebuild and cleanup_drop at 200–230.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

public static class PurposeOrder
{
    /// <summary>
    /// An unknown or misspelled category gets 999, which ranks after every listed category.
    /// Matching ignores case.
    /// </summary>
    public static int Get(string category) =>
        All.TryGetValue(category, out var o) ? o : 999;

    public static readonly IReadOnlyDictionary<string, int> All = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["schema"] = 10,
        ["type"] = 20,
        ["xml_schema"] = 25,
        ["sequence"] = 30,
        ["function"] = 35,
        ["table_create"] = 50,
        ["pk_datatype_change"] = 55,
        ["column_add"] = 60,
        ["column_update"] = 70,
        ["index"] = 80,
        ["constraints"] = 90,
        ["trigger"] = 100,
        ["synonym"] = 105,
        ["view"] = 110,
        ["stored_procedure"] = 130,
        ["db_trigger"] = 140,
        ["security_user"] = 145,
        ["security_role"] = 146,
        ["security_permission"] = 147,
        ["pk_change"] = 200,
        ["column_remove"] = 210,
        ["table_rebuild"] = 220,
        ["cleanup_drop"] = 230,
    };
}
