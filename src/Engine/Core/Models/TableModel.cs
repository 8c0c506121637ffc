/*
 * Concrete model types. Schema, type, sequence, synonym, routine and setting objects are
 * NamedObjectModel subclasses that add no members. TableModel adds child lists of columns,
 * indexes, foreign keys, checks and triggers. These child classes are plain types rather than
 * NamedObjectModel, so they have a Name but no schema, Key or DisplayName. ColumnModel builds its
 * T-SQL type text from its length, precision and scale fields. The user, role and permission
 * models add login, membership and grant data.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

/// <summary>Schema namespace; held by DatabaseModel.</summary>
public sealed class SchemaModel : NamedObjectModel;

public sealed class TypeModel : NamedObjectModel;
public sealed class SequenceModel : NamedObjectModel;
public sealed class SynonymModel : NamedObjectModel;
public sealed class RoutineModel : NamedObjectModel;

public sealed class TableModel : NamedObjectModel
{
    /// <summary>
    /// Child collections are getter-only and start empty, so they are never null.
    /// </summary>
    public List<ColumnModel> Columns { get; } = new();
    public List<IndexModel> Indexes { get; } = new();
    public List<ForeignKeyModel> ForeignKeys { get; } = new();
    public List<CheckConstraintModel> Checks { get; } = new();
    public List<TriggerModel> Triggers { get; } = new();
    /// <summary>FK-free CREATE statement.</summary>
    public string CreateDdlWithoutFks { get; set; } = "";
}

public sealed class ColumnModel
{
    public string Name { get; set; } = "";
    public string DataTypeName { get; set; } = "";
    public int MaxLength { get; set; }
    public int Precision { get; set; }
    public int Scale { get; set; }
    public bool Nullable { get; set; }
    public bool Identity { get; set; }
    public long IdentitySeed { get; set; }
    public long IdentityIncrement { get; set; }
    public bool Computed { get; set; }
    public bool IsPersisted { get; set; }
    public string? DefaultName { get; set; }
    public string? DefaultText { get; set; }
    public string ComputedText { get; set; } = "";

    /// <summary>Display / fingerprint type: [int], [nvarchar](50) with max-length suffix.</summary>
    public string TypeString
    {
        get
        {
            // A null DataTypeName becomes "". The switch compares in lowercase, but the bracketed
            // name keeps the stored casing.
            var dn = DataTypeName ?? "";
            var typeStr = "[" + dn + "]";
            switch (dn.ToLowerInvariant())
            {
                case "char":
                case "nchar":
                case "binary":
                case "varchar":
                case "nvarchar":
                case "varbinary":
                    // MaxLength is written as stored, with -1 rendered as max: nvarchar with 50
                    // gives "[nvarchar](50)", and with -1 gives "[nvarchar](max)".
                    typeStr += "(" + (MaxLength != -1 ? MaxLength.ToString() : "max") + ")";
                    break;
                case "decimal":
                case "numeric":
                    // For example, precision 18 and scale 2 give "[decimal](18,2)".
                    typeStr += $"({Precision},{Scale})";
                    break;
                case "datetime2":
                case "datetimeoffset":
                case "time":
                    // A fractional-seconds scale is added only when it is 0–7, e.g.
                    // "[datetime2](7)". Any other value leaves just "[datetime2]", and types not
                    // listed, such as int, stay bare.
                    if (Scale >= 0 && Scale <= 7)
                    {
                        typeStr += $"({Scale})";
                    }

                    break;
            }

            return typeStr;
        }
    }

    /// <summary>ALTER COLUMN type+null segment: [type] NOT NULL|NULL.</summary>
    public string TypeNullString =>
        TypeString + " " + (Nullable ? "NULL" : "NOT NULL");
}

public sealed class IndexModel
{
    public string Name { get; set; } = "";
    public IndexKeyType IndexKeyType { get; set; }
    public bool IsClustered { get; set; }
    /// <summary>
    /// Column names are kept as an ordered list, so reordering the key columns changes the list.
    /// </summary>
    public List<string> ColumnNames { get; } = new();
    public string CanonicalDefinition { get; set; } = "";
    public string CreateDdl { get; set; } = "";
}

public sealed class ForeignKeyModel
{
    public string Name { get; set; } = "";
    /// <summary>
    /// The referenced table is held as separate schema and name strings, not as a TableModel
    /// reference.
    /// </summary>
    public string ReferencedTableSchema { get; set; } = "";
    public string ReferencedTable { get; set; } = "";
    public List<string> ColumnNames { get; } = new();
    public string CanonicalDefinition { get; set; } = "";
    public string CreateDdl { get; set; } = "";
}

public sealed class CheckConstraintModel
{
    public string Name { get; set; } = "";
    public string CanonicalDefinition { get; set; } = "";
    public string CreateDdl { get; set; } = "";
}

public sealed class TriggerModel
{
    public string Name { get; set; } = "";
    public string CanonicalDefinition { get; set; } = "";
    public string CreateDdl { get; set; } = "";
}

public sealed class UserModel : NamedObjectModel
{
    public string LoginName { get; set; } = "";
    public List<string> RoleNames { get; } = new();
}

public sealed class RoleModel : NamedObjectModel
{
    public List<string> Members { get; } = new();
}

public sealed class DatabaseSettingModel : NamedObjectModel;

public sealed class PermissionModel : NamedObjectModel
{
    public string Grantee { get; set; } = "";
    public string Permission { get; set; } = "";
    /// <summary>
    /// A new permission defaults to the GRANT state unless State is set.
    /// </summary>
    public string State { get; set; } = "GRANT";
}
