/*
 * Holds every object read from one database, one dictionary per object kind.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Models;

/// <summary>
/// Dialect-neutral database model.
/// </summary>
public sealed class DatabaseModel
{
    public DbEngineKind EngineKind { get; set; }
    public string Name { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string ServerVersion { get; set; } = "";
    /// <summary>
    /// Every dictionary uses OrdinalIgnoreCase, so "dbo.Orders" and "DBO.orders" resolve to the
    /// same entry, and adding both throws on the duplicate key.
    /// </summary>
    public Dictionary<string, SchemaModel> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Types, TableTypes and XmlSchemaCollections all hold TypeModel, and Views, Procedures,
    /// Functions and DatabaseTriggers all hold RoutineModel, so only the dictionary an object sits
    /// in tells its kind.
    /// </summary>
    public Dictionary<string, TypeModel> Types { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TypeModel> TableTypes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TypeModel> XmlSchemaCollections { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SequenceModel> Sequences { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SynonymModel> Synonyms { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The dictionaries have only getters: each instance owns its collections, which are filled by
    /// adding to them and cannot be swapped out.
    /// </summary>
    public Dictionary<string, TableModel> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RoutineModel> Views { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RoutineModel> Procedures { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RoutineModel> Functions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RoutineModel> DatabaseTriggers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, UserModel> Users { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RoleModel> Roles { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PermissionModel> Permissions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DatabaseSettingModel> DatabaseSettings { get; } = new(StringComparer.OrdinalIgnoreCase);
}
