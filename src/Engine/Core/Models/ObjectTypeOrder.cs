/*
 * Fixes the order in which object-type phases are listed and decides which types a run includes.
 * Security types (users, roles, permissions) are excluded unless asked for by flag or by name.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

/// <summary>
/// Canonical object type order plus security opt-in.
/// </summary>
public static class ObjectTypeOrder
{
    /// <summary>Default phase order without security objects.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Schemas",
        "UserDefinedDataTypes",
        "UserDefinedTableTypes",
        "XmlSchemaCollections",
        "Sequences",
        "UserDefinedFunctions",
        "Tables",
        "Views",
        "StoredProcedures",
        "Synonyms",
        "DatabaseTriggers",
    ];

    public static readonly IReadOnlyList<string> OptInSecurity = ["Users", "Roles", "Permissions"];

    public static IReadOnlyList<string> Resolve(IReadOnlyList<string>? include, bool includeSecurity = false)
    {
        // The output always follows this canonical order, whatever order the caller listed types
        // in.
        var defaultOrder = All.Concat(OptInSecurity).ToList();
        // A null or empty include list means every default type, with the three security types
        // appended only when includeSecurity is set.
        if ((include == null || include.Count == 0) && !includeSecurity)
        {
            return All;
        }

        if ((include == null || include.Count == 0) && includeSecurity)
        {
            return defaultOrder;
        }

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in include!)
        {
            // "Security" and "SecurityPrincipals" are aliases that expand to all three security
            // types.
            if (string.Equals(t, "Security", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "SecurityPrincipals", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var s in OptInSecurity)
                {
                    set.Add(s);
                }

                continue;
            }

            set.Add(t);
        }

        if (includeSecurity)
        {
            foreach (var s in OptInSecurity)
            {
                set.Add(s);
            }
        }

        // Names are matched case-insensitively, and unknown names are silently dropped. For
        // example, ["Views", "tables", "Security"] gives Tables, Views, Users, Roles, Permissions,
        // using the canonical spelling.
        return defaultOrder.Where(t => set.Contains(t)).ToArray();
    }
}
