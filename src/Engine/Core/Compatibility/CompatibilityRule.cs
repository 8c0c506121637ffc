using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

/// <summary>One rule of the version compatibility catalog.</summary>
public sealed class CompatibilityRule
{
    private Regex[]? _regexes;

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public CompatibilitySeverity Severity { get; set; }
    public string Category { get; set; } = "";
    /// <summary>A database setting makes the rule database-level.</summary>
    public string DatabaseSetting { get; set; } = "";
    /// <summary>Pattern strings of the catalog, matched against an object's definition text.</summary>
    public List<string> DefinitionPatterns { get; set; } = new();
    public List<string> DataTypes { get; set; } = new();
    /// <summary>ObjectTypeOrder names; empty means every kind.</summary>
    public List<string> ObjectKinds { get; set; } = new();
    public List<string> DeployInstructions { get; set; } = new();
    public int? MinCompatibilityLevel { get; set; }
    public int? IntroducedEngineMajor { get; set; }
    public int? RemovedEngineMajor { get; set; }
    public int? DeprecatedEngineMajor { get; set; }
    public string WhyItBreaks { get; set; } = "";
    public string WhenSourceNewer { get; set; } = "";
    public string WhenTargetNewer { get; set; } = "";
    public string LegacyExample { get; set; } = "";
    public string ModernExample { get; set; } = "";

    /// <summary>DefinitionPatterns compiled once, case-insensitive, with a match timeout.</summary>
    [JsonIgnore]
    public IReadOnlyList<Regex> DefinitionRegexes => _regexes ??= DefinitionPatterns
        .Select(p => new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250)))
        .ToArray();
}
