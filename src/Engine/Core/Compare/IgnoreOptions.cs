/*
 * Holds compare ignore settings and turns a comma- or semicolon-separated flag string into
 * IgnoreFlags.
 */
namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public sealed class IgnoreFlags
{
    public bool Whitespace { get; init; }
    public bool Comments { get; init; }
    public bool Filegroups { get; init; }
}

public sealed class CompareIgnoreOptions
{
    public bool Filegroups { get; init; }
    public IReadOnlyList<string> NamePatterns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Shared default with filegroups off and no name patterns; its init-only properties cannot be
    /// reassigned after construction.
    /// </summary>
    public static CompareIgnoreOptions None { get; } = new();
}

public static class IgnoreFlagParser
{
    public static IgnoreFlags Parse(string csv)
    {
        // Tokens are trimmed and matched case-insensitively, and each flag accepts an alias;
        // unknown tokens are ignored, and a null or empty string leaves every flag false, so "WS;
        // comment" sets Whitespace and Comments.
        var set = new HashSet<string>(
            (csv ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
        return new IgnoreFlags
        {
            Whitespace = set.Contains("whitespace") || set.Contains("ws"),
            Comments = set.Contains("comments") || set.Contains("comment"),
            Filegroups = set.Contains("filegroups") || set.Contains("filegroup")
        };
    }
}
