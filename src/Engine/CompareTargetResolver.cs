using VelreRo.SchemaCompare.Models;

namespace VelreRo.SchemaCompare.Engine;

/// <summary>Turns the compare mode, the names given and a destination list file into the targets of a run.</summary>
public static class CompareTargetResolver
{
    /// <summary>
    /// OneToOne compares one target: the first non-blank name given, else the source database's
    /// own name, and never a list file. OneToMany returns the list file when one is given (it then
    /// replaces the names), else the names given.
    /// </summary>
    public static (IReadOnlyList<string> Targets, string? ListPath) Resolve(
        CompareMode mode,
        string sourceDb,
        IReadOnlyList<string>? targetDatabases,
        string? destinationListFile)
    {
        var names = targetDatabases ?? Array.Empty<string>();
        if (mode == CompareMode.OneToOne)
        {
            var first = names.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim();
            return (new[] { first ?? sourceDb }, null);
        }

        if (!string.IsNullOrWhiteSpace(destinationListFile))
            return (Array.Empty<string>(), destinationListFile.Trim());
        return (names, null);
    }
}
