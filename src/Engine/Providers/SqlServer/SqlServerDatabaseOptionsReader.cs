/*
 * Copies a database's settings, plus two instance-wide parallelism settings, into the model's
 * DatabaseSettings map as name-to-text entries. Read runs the fixed properties first, then query
 * store options, database-scoped configurations and instance configuration. Each read is wrapped
 * so that a property or section that throws is skipped rather than stopping the rest. Every entry
 * passes through AddValue, so a later write under the same name replaces an earlier one.
 */
using System;
using Microsoft.SqlServer.Management.Smo;
using VelreRo.SchemaCompare.Engine.Core.Models;

namespace VelreRo.SchemaCompare.Engine.Providers.SqlServer;

internal static class SqlServerDatabaseOptionsReader
{
    /// <summary>
    /// The server may be null; only the instance-level entries need it, and TryInstanceParallelism
    /// returns early without it.
    /// </summary>
    public static void Read(Server server, Database db, DatabaseModel model)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(model);

        Add(model, "CompatibilityLevel", () => db.CompatibilityLevel.ToString());
        Add(model, "Collation", () => db.Collation);
        Add(model, "RecoveryModel", () => db.RecoveryModel.ToString());
        Add(model, "AutoClose", () => db.AutoClose.ToString());
        Add(model, "AutoShrink", () => db.AutoShrink.ToString());
        Add(model, "AutoCreateStatistics", () => db.AutoCreateStatisticsEnabled.ToString());
        Add(model, "AutoUpdateStatistics", () => db.AutoUpdateStatisticsEnabled.ToString());
		Add(model, "ReadCommittedSnapshot", () => db.IsReadCommittedSnapshotOn.ToString());
		Add(model, "SnapshotIsolation", () => db.SnapshotIsolationState.ToString());
		Add(model, "DelayedDurability", () => db.DelayedDurability.ToString());
        Add(model, "Owner", () => db.Owner);

        TryQueryStore(db, model);
        TryScopedConfigurations(db, model);
        TryInstanceParallelism(server, model);
    }

    private static void TryQueryStore(Database db, DatabaseModel model)
    {
        // If fetching QueryStoreOptions throws, the outer catch skips all five entries; a failing
        // single property drops only that entry, since Add catches it.
        try
        {
            var qs = db.QueryStoreOptions;
            if (qs is null) return;

            Add(model, "QueryStoreDesiredState", () => qs.DesiredState.ToString());
            Add(model, "QueryStoreActualState", () => qs.ActualState.ToString());
            Add(model, "QueryStoreCaptureMode", () => qs.QueryCaptureMode.ToString());
            Add(model, "QueryStoreMaxStorageMB", () => qs.MaxStorageSizeInMB.ToString());
            Add(model, "QueryStoreFlushIntervalSeconds", () => qs.DataFlushIntervalInSeconds.ToString());
        }
        catch
        {
            // SMO version / SQL version differences
        }
    }

    private static void TryScopedConfigurations(Database db, DatabaseModel model)
    {
        try
        {
            foreach (DatabaseScopedConfiguration c in db.DatabaseScopedConfigurations)
            {
                var n = c.Name ?? "";
                if (string.IsNullOrWhiteSpace(n)) continue;
                // MAXDOP in any casing is stored as MaxDop so it matches the fallback below; other
                // names get a prefix, e.g. LEGACY_CARDINALITY_ESTIMATION becomes
                // Scoped:LEGACY_CARDINALITY_ESTIMATION.
                if (n.Equals("MAXDOP", StringComparison.OrdinalIgnoreCase))
                    AddValue(model, "MaxDop", c.Value);
                else
                    AddValue(model, "Scoped:" + n, c.Value);
            }
        }
        catch
        {
            // permissions / version
        }

        // Runs even when enumeration threw, so MaxDop falls back to the database property whenever
        // no scoped MAXDOP entry was recorded.
        if (!model.DatabaseSettings.ContainsKey("MaxDop"))
            Add(model, "MaxDop", () => db.MaxDop.ToString());
    }

    private static void TryInstanceParallelism(Server? server, DatabaseModel model)
    {
        if (server is null) return;
        try
        {
            Add(model, "CostThresholdForParallelism", () => server.Configuration.CostThresholdForParallelism.RunValue.ToString());
            Add(model, "InstanceMaxDegreeOfParallelism", () => server.Configuration.MaxDegreeOfParallelism.RunValue.ToString());
        }
        catch
        {
            // permissions
        }
    }

    private static void Add(DatabaseModel model, string name, Func<string> read)
    {
        try
        {
            // A null read is stored as an empty string.
            AddValue(model, name, read() ?? "");
        }
        catch
        {
            // missing on older versions
        }
    }

    private static void AddValue(DatabaseModel model, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // Indexer assignment lets a repeated name overwrite the earlier entry instead of throwing.
        model.DatabaseSettings[name] = new DatabaseSettingModel { Name = name, CanonicalDefinition = value ?? "" };
    }
}
