/*
 * Reads the compatibility catalog from an embedded JSON resource once per process and answers
 * lookups by engine major version. LoadEmbedded hands out one shared instance built by Load. An
 * engine major the catalog does not list gives 0 or "".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

/// <summary>
/// Engines and rules of the version compatibility scan, read from the JSON catalog embedded beside
/// this file.
/// </summary>
public sealed class VersionCompatibilityCatalog
{
    private const string Resource = "VelreRo.SchemaCompare.Engine.Core.Compatibility.compatibility_catalog.json";
    /// <summary>
    /// Lazy runs Load at most once and caches a thrown exception too, so a missing resource fails
    /// every later call.
    /// </summary>
    private static readonly Lazy<VersionCompatibilityCatalog> Embedded = new(Load);

    public List<CompatibilityEngine> Engines { get; set; } = new();
    public List<CompatibilityRule> Rules { get; set; } = new();

    /// <summary>
    /// Each caller gets the same instance, so changes to Engines or Rules are seen everywhere.
    /// </summary>
    public static VersionCompatibilityCatalog LoadEmbedded() => Embedded.Value;

    /// <summary>Highest compatibility level of an engine; 0 for an engine the catalog does not know.</summary>
    public int MaxSupportedCompatibility(int engineMajor) =>
        Engines.FirstOrDefault(e => e.Major == engineMajor)?.MaxCompatibility ?? 0;

    /// <summary>
    /// When two entries share a Major, the first wins. SqlEngineIdentity turns "" into "SQL
    /// Server".
    /// </summary>
    public string ProductName(int engineMajor) =>
        Engines.FirstOrDefault(e => e.Major == engineMajor)?.Product ?? "";

    private static VersionCompatibilityCatalog Load()
    {
        using var stream = typeof(VersionCompatibilityCatalog).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException("Embedded resource not found: " + Resource);
        // Enums such as Severity are read from their names. A JSON null document throws.
        return JsonSerializer.Deserialize<VersionCompatibilityCatalog>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        }) ?? throw new InvalidOperationException("Empty compatibility catalog.");
    }
}

public sealed class CompatibilityEngine
{
    public int Major { get; set; }
    public string Product { get; set; } = "";
    public int MaxCompatibility { get; set; }
}
