using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Engine.Core.Compatibility;

/// <summary>
/// Compatibility hits are never auto-applied: every change of an object named in a hit becomes
/// Manual and carries the rule in its risk note.
/// </summary>
public static class VersionCompatibilityAdvisor
{
    public static void Apply(CompareDatabaseResult result, IReadOnlyList<CompatibilityHit> hits)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (hits is null || hits.Count == 0)
            return;
        foreach (var change in result.Changes)
        {
            var hit = hits.FirstOrDefault(h =>
                string.Equals(h.ObjectName, change.ObjectDisplay, StringComparison.OrdinalIgnoreCase));
            if (hit is null)
                continue;
            change.Mode = ChangeMode.Manual;
            var note = $"Compatibility: {hit.Title} ({hit.RuleId}).";
            change.RiskNote = string.IsNullOrWhiteSpace(change.RiskNote) ? note : change.RiskNote + " " + note;
        }
    }
}
