/*
 * Assigns a Low, Medium or High risk level, a reason and fixed change-board text to either a
 * planned change script or a raw compare difference. Both Classify overloads end in Score, which
 * picks the board text from the level alone. Script records go through ClassifyPurpose for the
 * level and ReasonFor for the reason. Raw differences are judged by ordered checks on status,
 * object type and details text. LooksDestructive is the keyword test shared by both paths.
 */
using System;
using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public static class ChangeRisk
{
    public static ChangeRiskScore Classify(SchemaChangeRecord change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The category is trimmed and lower-cased, so ReasonFor falls back to the normalized form;
        // for example, " Index " is reported as "index".
        var cat = (change.Category ?? "").Trim().ToLowerInvariant();
        var summary = change.Summary ?? "";
        var level = ClassifyPurpose(cat, change.Mode, summary);
        return Score(level, ReasonFor(cat, change.Mode, summary));
    }

    /// <summary>Classify a raw diff before Auto/Manual routing.</summary>
    public static ChangeRiskScore Classify(SchemaDifference difference)
    {
        ArgumentNullException.ThrowIfNull(difference);
        var status = difference.Status ?? "";
        var objectType = difference.ObjectType ?? "";
        var details = difference.Details ?? "";

        // Checks run in order and the first match wins: an ignored difference is Low even for a
        // security principal, and a security type is High before its status is looked at.
        if (status.Equals("Ignored", StringComparison.OrdinalIgnoreCase))
            return Score(ChangeRiskLevel.Low, "Ignored by compare rules; not deployed.");
        if (SecurityPrincipalPolicy.IsSecurityType(objectType))
            return Score(ChangeRiskLevel.High, "Security principal change; Manual only.");

        if (status.Equals("Extra in Target", StringComparison.OrdinalIgnoreCase))
            return Score(ChangeRiskLevel.High, "Object exists only on target (DROP / extra).");

        // The keyword test runs before the Missing in Target branch, so a missing table whose
        // details mention DROP or rebuild scores High rather than Medium.
        if (LooksDestructive(details) || LooksDestructive(status))
            return Score(ChangeRiskLevel.High, details);

        if (status.Equals("Missing in Target", StringComparison.OrdinalIgnoreCase))
        {
            if (objectType.Contains("Table", StringComparison.OrdinalIgnoreCase))
                return Score(ChangeRiskLevel.Medium, "Table create takes a schema lock.");
            return Score(ChangeRiskLevel.Low, "Create-only object.");
        }

        if (status.Equals("Definition Mismatch", StringComparison.OrdinalIgnoreCase))
            return Score(ChangeRiskLevel.Medium, "Definition change; review Auto vs Manual scripts.");

        return Score(ChangeRiskLevel.Low, "Informational.");
    }

    /// <summary>
    /// Risk for one change script, before or independent of mode.
    /// If Mode is Auto, purposes that are destructive by nature are still treated as Manual.
    /// </summary>
    public static ChangeRiskLevel ClassifyPurpose(
        string? purpose,
        ChangeMode mode,
        string? summary = null)
    {
        var p = (purpose ?? "").Trim().ToLowerInvariant();
        var text = summary ?? "";
        // Manual mode, or any listed purpose in either mode, makes the change High; the purpose is
        // normalized again here because callers other than Classify can pass it raw.
        var effectiveManual = mode == ChangeMode.Manual
            || p is "cleanup_drop" or "column_remove" or "table_rebuild" or "security_user"
                or "security_role" or "pk_change" or "pk_datatype_change" or "security_permission";

        if (effectiveManual)
            return ChangeRiskLevel.High;

        // Only column_update looks at the summary: a reason such as "length shrink (50 -> 20)
        // risks truncation" contains shrink and becomes High, while a plain widening stays Medium.
        if (p == "column_update" && LooksDestructive(text))
            return ChangeRiskLevel.High;

        if (p == "index" || p == "constraints" || p == "trigger" || p == "column_update")
            return ChangeRiskLevel.Medium;

        return ChangeRiskLevel.Low;
    }

    private static bool LooksDestructive(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // These are case-insensitive substring tests, so "truncat" covers truncate and truncation,
        // and "DROP" also matches text like drop/recreate.
        return text.Contains("shrink", StringComparison.OrdinalIgnoreCase)
               || text.Contains("DROP", StringComparison.OrdinalIgnoreCase)
               || text.Contains("rebuild", StringComparison.OrdinalIgnoreCase)
               || text.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase)
               || text.Contains("primary key", StringComparison.OrdinalIgnoreCase)
               || text.Contains("pk_change", StringComparison.OrdinalIgnoreCase)
               || text.Contains("truncat", StringComparison.OrdinalIgnoreCase)
               || text.Contains("data loss", StringComparison.OrdinalIgnoreCase);
    }

    private static string ReasonFor(string category, ChangeMode mode, string summary)
    {
        // A Manual change with a blank summary gets a fixed message; otherwise the summary is
        // used, and the category only when the summary is blank.
        if (mode == ChangeMode.Manual)
            return string.IsNullOrWhiteSpace(summary) ? "Manual / destructive change." : summary;
        if (!string.IsNullOrWhiteSpace(summary))
            return summary;
        return category;
    }

    /// <summary>
    /// The change-board text depends only on the level; any level other than High or Medium gets
    /// the Low wording.
    /// </summary>
    private static ChangeRiskScore Score(ChangeRiskLevel level, string reason) => new()
    {
        Level = level,
        Reason = reason,
        CabCopy = level switch
        {
            ChangeRiskLevel.High =>
                "High risk. Possible data loss, table rebuild, or DROP. Review Manual scripts; do not treat Auto as zero downtime.",
            ChangeRiskLevel.Medium =>
                "Medium risk. May take schema locks. Schedule in a maintenance window.",
            _ =>
                "Low risk. Brief schema lock expected. No expected data loss from this Auto change."
        }
    };
}
