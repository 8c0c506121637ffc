/*
 * Holds a schema object's identity and a parsed server-version probe, whose display strings are
 * derived from the raw version text.
 */
using System;

namespace VelreRo.SchemaCompare.Services;

public sealed record SchemaObjectInfo(
    string ObjectType,
    string SchemaName,
    string ObjectName)
{
    /// <summary>
    /// A blank schema yields the bare object name, otherwise "schema.object".
    /// </summary>
    public string FullName => string.IsNullOrWhiteSpace(SchemaName)
        ? ObjectName
        : $"{SchemaName}.{ObjectName}";
}

public sealed class ConnectionProbe
{
    public string VersionText { get; init; } = "";
    public bool IsAzureSql { get; init; }
    public int EngineMajor { get; init; }
    public int ProductYear { get; init; }
    public string EditionLabel => IsAzureSql ? "Azure SQL" : "SQL Server";

    public string FirstLine
    {
        get
        {
            // Carriage returns are removed so that both CRLF and LF text split at the first '\n';
            // the trimmed first line is capped at 120 characters plus an ellipsis.
            var text = VersionText.Replace("\r", "", StringComparison.Ordinal);
            var idx = text.IndexOf('\n');
            var line = (idx < 0 ? text : text.Substring(0, idx)).Trim();
            if (line.Length > 120) return line.Substring(0, 120) + "…";
            return line;
        }
    }

    public string Summary => string.IsNullOrWhiteSpace(FirstLine) ? EditionLabel : $"{EditionLabel} · {FirstLine}";
}
