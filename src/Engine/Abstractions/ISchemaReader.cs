using VelreRo.SchemaCompare.Engine.Core.Models;
using ConnectionInfo = VelreRo.SchemaCompare.Models.ConnectionInfo;

namespace VelreRo.SchemaCompare.Engine.Abstractions;

/// <summary>Read a database's schema into the in-memory DatabaseModel tree.</summary>
public interface ISchemaReader
{
    DbEngineKind Kind { get; }

    /// <summary>
    /// Reads schema for <paramref name="database"/> on the supplied connection. Schemas listed in
    /// <paramref name="excludeSchemas"/> are skipped. Only object families in
    /// <paramref name="includeObjectTypes"/> (SchemaObjectKind values) are read.
    /// </summary>
    DatabaseModel Read(
        ConnectionInfo info,
        string database,
        IReadOnlyList<string> excludeSchemas,
        IReadOnlyList<string> includeObjectTypes,
        IProgress<string>? progress,
        CancellationToken ct);

    /// <summary>Drop any cached metadata for the given database so the next read is fresh.</summary>
    void Refresh(ConnectionInfo info, string database);
}
