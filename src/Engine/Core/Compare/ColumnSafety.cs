/*
 * Decides whether changing a column from its target definition to its source definition can run as
 * an Auto in-place change or needs a Manual script, and returns the mode with a reason. Checks run
 * from the most to the least disruptive, and the first one that fails returns. The reason strings
 * contain words such as shrink, truncation and NOT NULL that ChangeRisk's keyword test treats as
 * destructive.
 */
using System.Text.RegularExpressions;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Core.Compare;

public static class ColumnSafety
{
    private static readonly Regex LengthTypeRegex =
        new("^(n?char|n?varchar|binary|varbinary)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex DecimalTypeRegex =
        new("^(decimal|numeric)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static (ChangeMode Mode, string Reason) TestColumnChangeSafe(ColumnModel src, ColumnModel tgt)
    {
        if (src.Computed || tgt.Computed)
            return (ChangeMode.Manual, "computed column change requires drop/recreate");
        if (src.Identity || tgt.Identity)
        {
            // This runs only when either side is IDENTITY; any difference in the flag, seed or
            // increment forces Manual, and equal identity settings fall through to the later
            // checks.
            if (src.Identity != tgt.Identity || src.IdentitySeed != tgt.IdentitySeed || src.IdentityIncrement != tgt.IdentityIncrement)
                return (ChangeMode.Manual, "IDENTITY property/seed/increment change requires data-moving table rebuild");
        }
        // The reason strings treat tgt as the existing column and src as the new one, so this
        // fires when a nullable column becomes NOT NULL.
        if (tgt.Nullable && !src.Nullable)
            return (ChangeMode.Manual, "NULL -> NOT NULL may fail on existing NULL rows");
        if (!string.Equals(src.DataTypeName, tgt.DataTypeName, StringComparison.OrdinalIgnoreCase))
            return (ChangeMode.Manual, $"data type change {tgt.DataTypeName} -> {src.DataTypeName} risks conversion/data loss");

        var st = (src.DataTypeName ?? "").ToLowerInvariant();
        // MaxLength -1 is treated as max: a new max length is never a shrink, but going from max
        // to a fixed length, or to a smaller fixed length, is; varchar(max) to varchar(100) or 50
        // to 20 is Manual, while 50 to 100 is Auto.
        if (LengthTypeRegex.IsMatch(st) && src.MaxLength != -1 && (tgt.MaxLength == -1 || src.MaxLength < tgt.MaxLength))
            return (ChangeMode.Manual, $"length shrink ({tgt.MaxLength} -> {src.MaxLength}) risks truncation");
        // Precision, scale or integer digits shrinking is enough: decimal(10,4) to decimal(12,2)
        // and decimal(10,2) to decimal(10,4) are Manual.
        if (DecimalTypeRegex.IsMatch(st) && (src.Precision < tgt.Precision || src.Scale < tgt.Scale
            || src.Precision - src.Scale < tgt.Precision - tgt.Scale))
            return (ChangeMode.Manual, "precision/scale reduction risks data loss");
        return (ChangeMode.Auto, "safe in-place widening / nullability loosen");
    }
}
