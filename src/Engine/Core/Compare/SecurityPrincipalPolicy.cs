/*
 * Decides which principal names security scripting must leave alone. After unquoting, a name is
 * protected if it is blank, is in the built-in list, or starts with db_, all matched
 * case-insensitively. IsSecurityType flags the Users, Roles and Permissions object families.
 */
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public static class SecurityPrincipalPolicy
{
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "dbo",
        "sa",
        "guest",
        "public",
        "INFORMATION_SCHEMA",
        "sys"
    };

    public static bool IsProtected(string? name)
    {
        var normalized = NamedObjectModel.UnquoteIdent(name);
        if (string.IsNullOrWhiteSpace(normalized))
            return true;
        if (Protected.Contains(normalized))
            return true;
        return normalized.StartsWith("db_", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSecurityType(string objectType) =>
        objectType == SchemaObjectKind.Users ||
        objectType == SchemaObjectKind.Roles ||
        objectType == SchemaObjectKind.Permissions;
}
