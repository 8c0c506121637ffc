using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

/// <summary>Engine generation and compatibility level of one side of a compare.</summary>
public sealed class SqlEngineIdentity
{
    public int EngineMajor { get; init; }
    /// <summary>0 when the database settings do not carry the level.</summary>
    public int CompatibilityLevel { get; init; }
    public bool IsUnknown => EngineMajor <= 0;
    public string Label { get; init; } = "";

    public static SqlEngineIdentity From(DatabaseModel model, VersionCompatibilityCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(catalog);
        var engine = SqlVersionInspector.FromVersion(model.ServerVersion).EngineMajor;
        // The options reader stores SMO's enum name, e.g. "Version160".
        var level = 0;
        if (model.DatabaseSettings.TryGetValue("CompatibilityLevel", out var setting))
        {
            var digits = Regex.Match(setting.CanonicalDefinition ?? "", @"\d+");
            if (digits.Success)
                int.TryParse(digits.Value, out level);
        }
        var product = engine > 0 ? catalog.ProductName(engine) : "";
        var label = engine > 0
            ? $"{(product.Length > 0 ? product : "SQL Server")} (engine {engine}, compatibility level {level})"
            : $"Unknown engine ({model.ServerVersion})";
        return new SqlEngineIdentity { EngineMajor = engine, CompatibilityLevel = level, Label = label };
    }
}
