namespace VelreRo.SchemaCompare.Engine.Reporting;

/// <summary>
/// CI exit code policy.
/// </summary>
public static class CompareExit
{
    /// <summary>Success; no failOnDiff violation (or failOnDiff not set).</summary>
    public const int Ok = 0;

    /// <summary>Compare failed.</summary>
    public const int Fail = 1;

    /// <summary>Usage error.</summary>
    public const int Usage = 2;

    /// <summary>Success but differences found while failOnDiff is set.</summary>
    public const int Drift = 3;

    /// <summary>
    /// A failed compare wins over drift, so a broken run never reports exit code 3.
    /// </summary>
    public static int ForCompare(bool success, int materialDifferenceCount, bool failOnDiff)
    {
        if (!success)
            return Fail;

        // Pass the count without Ignored rows here; counting them would raise drift for
        // differences the user chose to ignore.
        if (failOnDiff && materialDifferenceCount > 0)
            return Drift;

        return Ok;
    }
}
