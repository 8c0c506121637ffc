namespace VelreRo.SchemaCompare.Models;

public enum AuthMode
{
    Windows,
    Sql,
    /// <summary>SQL Server only: Microsoft Entra ID user name and password.</summary>
    EntraPassword,
    /// <summary>
    /// EntraIntegrated and EntraDefault take no password.
    /// </summary>
    EntraIntegrated,
    EntraDefault
}
