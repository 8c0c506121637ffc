namespace VelreRo.SchemaCompare.Engine.Core.Compare;

/// <summary>N&apos;…&apos; literal with internal single quotes doubled.</summary>
public static class SqlLiteral
{
    /// <summary>
    /// Null gives N'' and "O'Brien" gives N'O''Brien'.
    /// </summary>
    public static string NString(string? value)
    {
        var v = value ?? "";
        return "N'" + v.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
