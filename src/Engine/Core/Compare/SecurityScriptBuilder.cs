/*
 * Generates rerunnable T-SQL for database users, roles, role memberships, permissions and their
 * drops. Each statement is guarded by an IF [NOT] EXISTS check against the catalog views, so
 * running a script again changes nothing once the target already matches. Names are unquoted
 * first, then rebuilt with QuoteIdent for identifiers and SqlLiteral.NString for catalog lookups.
 * Memberships involving principals protected by SecurityPrincipalPolicy are skipped.
 */
using System.Text;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public static class SecurityScriptBuilder
{
    public static string UserSql(UserModel user)
    {
        // Unquoting and then requoting makes "[x]" and "x" produce identical statements.
        var name = NamedObjectModel.UnquoteIdent(user.Name);
        var quoted = NamedObjectModel.QuoteIdent(name);
        var sb = new StringBuilder();
        sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = {SqlLiteral.NString(name)} AND type IN (N'S', N'U', N'G', N'E', N'X'))");
        // A user without a login name is created WITHOUT LOGIN instead of being mapped to a server
        // login.
        if (string.IsNullOrWhiteSpace(user.LoginName))
            sb.AppendLine($"    CREATE USER {quoted} WITHOUT LOGIN;");
        else
            sb.AppendLine($"    CREATE USER {quoted} FOR LOGIN {NamedObjectModel.QuoteIdent(user.LoginName!)};");

        // Protected roles, such as any db_ role, are filtered out, so membership in them is never
        // scripted.
        foreach (var role in user.RoleNames.Where(r => !SecurityPrincipalPolicy.IsProtected(r)))
        {
            var roleQuoted = NamedObjectModel.QuoteIdent(role);
            sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.database_role_members rm");
            sb.AppendLine("    INNER JOIN sys.database_principals r ON r.principal_id = rm.role_principal_id");
            sb.AppendLine("    INNER JOIN sys.database_principals m ON m.principal_id = rm.member_principal_id");
            sb.AppendLine($"    WHERE r.name = {SqlLiteral.NString(role)} AND m.name = {SqlLiteral.NString(name)})");
            sb.AppendLine($"    ALTER ROLE {roleQuoted} ADD MEMBER {quoted};");
        }

        // TrimEnd drops the final newline so callers can join several blocks with their own
        // separators.
        return sb.ToString().TrimEnd();
    }

    public static string RoleSql(RoleModel role)
    {
        var name = NamedObjectModel.UnquoteIdent(role.Name);
        var quoted = NamedObjectModel.QuoteIdent(name);
        var sb = new StringBuilder();
        sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = {SqlLiteral.NString(name)} AND type = N'R')");
        sb.AppendLine($"    CREATE ROLE {quoted};");

        foreach (var member in role.Members.Where(m => !SecurityPrincipalPolicy.IsProtected(m)))
        {
            var memberQuoted = NamedObjectModel.QuoteIdent(member);
            sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.database_role_members rm");
            sb.AppendLine("    INNER JOIN sys.database_principals r ON r.principal_id = rm.role_principal_id");
            sb.AppendLine("    INNER JOIN sys.database_principals m ON m.principal_id = rm.member_principal_id");
            sb.AppendLine($"    WHERE r.name = {SqlLiteral.NString(name)} AND m.name = {SqlLiteral.NString(NamedObjectModel.UnquoteIdent(member))})");
            sb.AppendLine($"    ALTER ROLE {quoted} ADD MEMBER {memberQuoted};");
        }

        return sb.ToString().TrimEnd();
    }

    public static string PermissionSql(PermissionModel perm)
    {
        var grantee = NamedObjectModel.UnquoteIdent(perm.Grantee);
        // A null permission falls back to CONNECT.
        var permissionName = (perm.Permission ?? "CONNECT").Trim();
        // Only a case-insensitive "DENY" produces DENY; null, empty or any other state produces
        // GRANT.
        var state = string.Equals(perm.State, "DENY", StringComparison.OrdinalIgnoreCase) ? "DENY" : "GRANT";
        var granteeQuoted = NamedObjectModel.QuoteIdent(grantee);
        // The existence check matches grantee, permission name and state only.
        return
            $"IF NOT EXISTS (SELECT 1 FROM sys.database_permissions p\r\n" +
            $"    INNER JOIN sys.database_principals g ON g.principal_id = p.grantee_principal_id\r\n" +
            $"    WHERE g.name = {SqlLiteral.NString(grantee)} AND p.permission_name = {SqlLiteral.NString(permissionName)}\r\n" +
            $"      AND p.state_desc = {SqlLiteral.NString(state == "DENY" ? "DENY" : "GRANT")})\r\n" +
            $"    {state} {permissionName} TO {granteeQuoted};";
    }

    /// <summary>
    /// The guard makes dropping a missing user a no-op.
    /// </summary>
    public static string DropUserSql(string name)
    {
        var normalized = NamedObjectModel.UnquoteIdent(name);
        var quoted = NamedObjectModel.QuoteIdent(normalized);
        return
            $"IF EXISTS (SELECT 1 FROM sys.database_principals WHERE name = {SqlLiteral.NString(normalized)} AND type IN (N'S', N'U', N'G', N'E', N'X'))\r\n" +
            $"    DROP USER {quoted};";
    }

    public static string DropRoleSql(string name)
    {
        var normalized = NamedObjectModel.UnquoteIdent(name);
        var quoted = NamedObjectModel.QuoteIdent(normalized);
        return
            $"IF EXISTS (SELECT 1 FROM sys.database_principals WHERE name = {SqlLiteral.NString(normalized)} AND type = N'R')\r\n" +
            $"    DROP ROLE {quoted};";
    }
}
