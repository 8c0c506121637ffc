/*
 * String keys for object families, each equal to its own constant name. They can therefore be
 * matched against type names held as text, such as the includeObjectTypes list given to
 * ISchemaReader.Read. SecurityPrincipalPolicy.IsSecurityType compares against Users, Roles and
 * Permissions.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

/// <summary>
/// Object-type keys naming the schema object families that can be compared.
/// </summary>
public static class SchemaObjectKind
{
    public const string Schemas = "Schemas";
    public const string UserDefinedDataTypes = "UserDefinedDataTypes";
    public const string UserDefinedTableTypes = "UserDefinedTableTypes";
    public const string XmlSchemaCollections = "XmlSchemaCollections";
    public const string Sequences = "Sequences";
    public const string Synonyms = "Synonyms";
    public const string Tables = "Tables";
    public const string Views = "Views";
    public const string StoredProcedures = "StoredProcedures";
    public const string UserDefinedFunctions = "UserDefinedFunctions";
    public const string DatabaseTriggers = "DatabaseTriggers";
    public const string Users = "Users";
    public const string Roles = "Roles";
    public const string Permissions = "Permissions";
}
