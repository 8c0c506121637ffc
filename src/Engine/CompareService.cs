/*
 * Compares a source database schema with one or more target databases on a provider, which
 * defaults to SQL Server, and can also script, back up, apply and verify the changes. RunAsync
 * reads the source once. For each target it reads, compares and scans for version compatibility,
 * and may write auto_/manual_ scripts into a timestamped run folder. It can then back up the
 * target, apply the Auto scripts and re-compare. After the loop it writes the combined manifest,
 * the deploy plan, the deploy report and the HTML and compatibility reports. ApplyConfirmedAsync
 * takes a CompareResult from an earlier RunAsync and binds its scripts to the plan file in that
 * run's folder, so it depends on that run having written one. The only state shared between calls
 * is the provider.
 */
using System.Text;
using VelreRo.SchemaCompare.Engine.Abstractions;
using VelreRo.SchemaCompare.Engine.Core.Compare;
using VelreRo.SchemaCompare.Engine.Core.Compatibility;
using VelreRo.SchemaCompare.Engine.Core.Differences;
using VelreRo.SchemaCompare.Engine.Core.Models;
using VelreRo.SchemaCompare.Engine.Providers.SqlServer;
using VelreRo.SchemaCompare.Engine.Reporting;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;
using ConnectionInfo = VelreRo.SchemaCompare.Models.ConnectionInfo;

namespace VelreRo.SchemaCompare.Engine;

public sealed class CompareService
{
    /// <summary>
    /// Supplies the reader, the script generator and the deploy service used by every method. It is
    /// set once in the constructor and never replaced.
    /// </summary>
    private readonly IDbEngineProvider _provider;

    public CompareService(IDbEngineProvider? provider = null)
    {
        // Without an injected provider the factory's SQL Server provider is used, so the
        // parameterless constructor always targets SQL Server.
        _provider = provider ?? DbEngineProviderFactory.Create(DbEngineKind.SqlServer);
    }

    /// <summary>
    /// Pre-compare safety check: reads the backup history of each requested
    /// database on the target instance and returns one
    /// <see cref="BackupHistoryReport"/> per database.
    /// </summary>
    public async Task<IReadOnlyList<BackupHistoryReport>> GetBackupHistoryAsync(
        ConnectionInfo target,
        IReadOnlyList<string> databases,
        CancellationToken ct)
    {
        // Only target is checked. A null databases list is treated as empty below, which gives an
        // empty report list rather than an error.
        ArgumentNullException.ThrowIfNull(target);

        // Names are trimmed, blanks dropped and case-insensitive duplicates removed, so " Sales",
        // "sales" and "" lead to a single lookup.
        var list = (databases ?? Array.Empty<string>())
            .Select(d => d?.Trim() ?? "")
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var reports = new List<BackupHistoryReport>();
        foreach (var db in list)
        {
            // Cancellation is checked before each database, so a cancel throws out of the method
            // instead of returning the reports gathered so far.
            ct.ThrowIfCancellationRequested();
            // A failed lookup for one database does not stop the loop. That database still gets a
            // report, evaluated with no rows and the error message. Cancellation is passed on.
            try
            {
                var rows = await _provider.DeployService.ListBackupSetsAsync(target, db, ct).ConfigureAwait(false);
                reports.Add(BackupHistoryAdvisor.Evaluate(db, rows, null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                AppLogger.Error(ex, $"backupset lookup [{db}]");
                reports.Add(BackupHistoryAdvisor.Evaluate(db,
                    Array.Empty<BackupSetRow>(), ex.Message));
            }
        }
        // One report per distinct cleaned name, whether its lookup worked or failed.
        return reports;
    }

    /// <summary>
    /// Runs a whole compare and never throws for run failures: cancellation and any other exception
    /// inside the try come back as a CompareResult with Success false and the log collected so far.
    /// Files already written for earlier pairs are left in place.
    /// </summary>
    public async Task<CompareResult> RunAsync(
        ConnectionInfo source,
        ConnectionInfo target,
        CompareMode mode,
        IReadOnlyList<string>? targetDatabases,
        string? destinationListFile,
        CompareOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Collects every message for CompareResult.Log, including on failure. Log also forwards
        // each line to progress, so both see the same text, including the ##GUI: marker lines.
        var log = new StringBuilder();
        void Log(string msg)
        {
            log.AppendLine(msg);
            progress?.Report(msg);
        }

        try
        {
            // Apply consumes the manifest produced by script generation, so Apply without
            // GenerateSyncScript is rejected before any database is read.
            if (options.Apply && !options.GenerateSyncScript)
                throw new InvalidOperationException("Apply requires GenerateSyncScript.");

            // Transport settings from the options are put onto both connections before anything
            // reads through them.
            ApplyConnectionOptions(source, options);
            ApplyConnectionOptions(target, options);

            var sourceDb = source.Database?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(sourceDb))
                throw new InvalidOperationException("Source database is required.");

            // When the resolver returns a destination list file path, that file's contents replace
            // the explicit target list entirely.
            var (explicitTargets, destListPath) = CompareTargetResolver.Resolve(mode, sourceDb, targetDatabases, destinationListFile);
            IReadOnlyList<string> resolvedTargets = explicitTargets;
            if (!string.IsNullOrWhiteSpace(destListPath))
                resolvedTargets = DestinationListResolver.Resolve(destListPath);
            if (resolvedTargets.Count == 0)
                throw new InvalidOperationException("No target databases to compare.");

            // Every pair uses the single source database. Target names are trimmed and blanks
            // dropped, but duplicates are kept here. If every name is blank the list is empty, and
            // the run goes on with no comparisons and names its files with "0db".
            var pairs = resolvedTargets
                .Select(t => (source: sourceDb, target: t.Trim()))
                .Where(p => !string.IsNullOrWhiteSpace(p.target))
                .ToList();

            // Without an OutputPath, output goes to VelreRo\SchemaCompare under the user's
            // Documents folder. The folder is created even when no scripts are written, because
            // reports can land here.
            var outputPath = string.IsNullOrWhiteSpace(options.OutputPath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelreRo", "SchemaCompare")
                : options.OutputPath;
            Directory.CreateDirectory(outputPath);

            // Stays null unless scripts are generated. Later steps use that null to put reports
            // straight into outputPath and to skip the manifest, plan, deploy report and script
            // preview.
            string? runDir = null;

            // One local-time stamp names both the run folder and the report files, so a run's
            // files match.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            if (options.GenerateSyncScript)
            {
                // With one pair the folder is named after its target, otherwise after the pair
                // count, e.g. three targets give "3db".
                var firstTarget = pairs.Count == 1 ? pairs[0].target : $"{pairs.Count}db";
                var folderName = RunFolderNaming.Build(stamp, source, target, sourceDb, firstTarget);
                runDir = Path.Combine(outputPath, folderName);
                Directory.CreateDirectory(runDir);
            }

            // Exclusions, ignore rules and included types are built once and reused for the source
            // read, every target read and every verify read, so all comparisons in the run use the
            // same filter.
            var excludeSchemas = ParseExcludeSchemas(options.ExcludeSchemas);
            var ignore = ToIgnore(options);
            // An empty IncludeObjectTypes list is passed as null, the same as leaving it unset.
            var includeTypes = ObjectTypeOrder.Resolve(
                options.IncludeObjectTypes is { Count: > 0 } ? options.IncludeObjectTypes : null,
                options.IncludeSecurityPrincipals);

            Log($"Connecting / reading source [{source.BuildDataSource()}] / [{sourceDb}] ...");
            // Lines starting with ##GUI: are pipe-separated markers: a kind, a database name, then
            // values. They also end up in the text log.
            Log("##GUI:PHASE|" + sourceDb + "|read_source");
            // The source is read once, on the thread pool, and that model is compared against
            // every target in the loop and again during verification.
            var sourceModel = await Task.Run(() =>
                _provider.Reader.Read(source, sourceDb, excludeSchemas, includeTypes, progress, ct), ct).ConfigureAwait(false);
            Log($"  Source: {sourceModel.ServerName} ({sourceModel.ServerVersion})");

            var allDiffs = new List<SchemaDifference>();
            var summaries = new List<CompareSummary>();
            var allManifest = new List<ManifestEntry>();
            var pairReports = new List<ComparisonReport>();
            var allCompatHits = new List<CompatibilityHit>();
            // Per-database subfolders are used only with more than one pair. The same flag decides
            // the manifest's RelativeFolder column and whether the multi-database index is
            // written.
            var usePerDbDirs = pairs.Count > 1;
            // 1-based for the ##GUI:DB marker, e.g. the second of three targets reports "|2|3".
            var pairIndex = 0;
            var pairTotal = pairs.Count;

            foreach (var (srcDbName, tgtDbName) in pairs)
            {
                // Checked at the top of each pair. The resulting OperationCanceledException is
                // turned into a "Cancelled" result by the catch at the end.
                ct.ThrowIfCancellationRequested();
                pairIndex++;
                Log($"##GUI:DB|{tgtDbName}|{pairIndex}|{pairTotal}");
                Log("##GUI:PHASE|" + tgtDbName + "|compare");
                Log("");
                Log($"=== Comparing [{srcDbName}] -> [{tgtDbName}] ===");

                // For a single pair this is the run folder itself; for several it is a subfolder
                // named after the target. It is null when no scripts are generated.
                var dbOutDir = runDir;
                if (options.GenerateSyncScript && usePerDbDirs && runDir != null)
                {
                    dbOutDir = Path.Combine(runDir, GetSafeDbFolderName(tgtDbName));
                    Directory.CreateDirectory(dbOutDir);
                }

                Log($"  Reading target [{tgtDbName}] ...");
                var targetModel = await Task.Run(() =>
                    _provider.Reader.Read(target, tgtDbName, excludeSchemas, includeTypes, progress, ct), ct).ConfigureAwait(false);

                // A new comparer per pair, because it takes this target's server name.
                var comparer = new SchemaComparer(options.IncludeDrops, options.GenerateSyncScript, targetModel.ServerName, ignore);
                var compareResult = comparer.Compare(sourceModel, targetModel, includeTypes);

                // The findings for this pair go to the advisor together with the compare result,
                // and are also gathered for the run-wide compatibility markdown.
                var compatHits = VersionCompatibilityScanner.Scan(sourceModel, targetModel);
                VersionCompatibilityAdvisor.Apply(compareResult, compatHits);
                allCompatHits.AddRange(compatHits);
                if (compatHits.Count > 0)
                    Log($"  Compatibility: {compatHits.Count} finding(s) — Manual review only (never auto-applied).");

                allDiffs.AddRange(compareResult.Differences);

                // A structured report is kept per pair and merged into one HTML report after the
                // loop.
                pairReports.Add(ComparisonReportBuilder.Build(
                    sourceModel,
                    targetModel,
                    source.BuildDataSource(),
                    target.BuildDataSource(),
                    ignore));

                var dbManifest = new List<ManifestEntry>();
                // Scripts are generated only when the result has at least one entry in Changes;
                // the Differences count does not decide this.
                if (options.GenerateSyncScript && compareResult.Changes.Count > 0 && dbOutDir != null)
                {
                    var gen = _provider.ScriptGenerator.Generate(
                        compareResult,
                        source.BuildDataSource(),
                        srcDbName,
                        target.BuildDataSource(),
                        tgtDbName,
                        dbOutDir,
                        true);
                    // This pair's manifest. The apply and summary steps below read it even when it
                    // stays empty.
                    dbManifest = gen.Manifest;
                    allManifest.AddRange(dbManifest);
                    // Each database folder also gets its own manifest, which DeployScriptBuilder
                    // and that folder's master runbook read; the combined one is written below.
                    if (usePerDbDirs)
                        WriteManifestCsv(Path.Combine(dbOutDir, "_manifest.csv"), dbManifest, false);
                    // Mode is matched case-insensitively against "Auto" and "Manual"; an entry
                    // with any other mode counts in neither number.
                    var autoCount = dbManifest.Count(m => m.Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase));
                    var manCount = dbManifest.Count(m => m.Mode.Equals("Manual", StringComparison.OrdinalIgnoreCase));
                    Log($"  Wrote {dbManifest.Count} script(s): {autoCount} auto_, {manCount} manual_  -> {dbOutDir}");
                }
                else if (options.GenerateSyncScript)
                {
                    Log($"  No changes to script for [{tgtDbName}].");
                }

                // These defaults are what the summary reports when Apply is off: Skipped, zero
                // counts, NotVerified and RemainingDiffs of -1, meaning no verify ran.
                var applyStatus = "Skipped";
                var appliedCount = 0;
                var failedScripts = new List<DeployFailure>();
                var verifyStatus = "NotVerified";
                var remainingDiffs = -1;
                var didApply = false;
                if (options.Apply && options.GenerateSyncScript)
                {
                    // Only this pair's Auto entries are applied, sorted by Order then file name;
                    // Manual scripts are not run here.
                    var autoFiles = dbManifest
                        .Where(m => m.Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(m => m.Order)
                        .ThenBy(m => m.FileName)
                        .ToList();
                    // With no Auto scripts both backup and apply are skipped, but verification
                    // below still runs for NothingToApply.
                    if (autoFiles.Count == 0)
                    {
                        applyStatus = "NothingToApply";
                    }
                    else
                    {
                        // Backup is attempted only when there is something to apply. A null result
                        // means backup was not requested, and apply goes ahead.
                        var backupResult = await BackupIfRequestedAsync(
                            options, target, tgtDbName, Log, progress, ct).ConfigureAwait(false);
                        if (backupResult is not null && !backupResult.Succeeded)
                        {
                            // A failed backup blocks apply for this database only. It is recorded
                            // as a failure named "(backup)", and verification is skipped because
                            // didApply stays false.
                            applyStatus = "BackupFailed";
                            didApply = false;
                            failedScripts.Add(new DeployFailure
                            {
                                FileName = "(backup)",
                                Error = backupResult.Error ?? "BACKUP DATABASE failed."
                            });
                            Log($"  Skipping apply on [{tgtDbName}] because backup failed.");
                        }
                        else
                        {
                            didApply = true;
                            // Bind the just-generated script bytes as the
                            // verified SQL for this apply.
                            BindJustGenerated(autoFiles);
                            // The two option flags pass through whether scripts run in a
                            // transaction and whether running without one is allowed; the deploy
                            // service decides how they combine.
                            var outcome = await _provider.DeployService.ApplyAutoScriptsAsync(
                                target,
                                tgtDbName,
                                autoFiles,
                                progress,
                                ct,
                                options.WrapInTransaction,
                                options.AllowNonTransactionalApply).ConfigureAwait(false);
                            // The summary's count, status and failures come from the outcome;
                            // failures are copied into DeployFailure objects.
                            appliedCount = outcome.AppliedCount;
                            applyStatus = outcome.ApplyStatus;
                            foreach (var f in outcome.FailedScripts)
                                failedScripts.Add(new DeployFailure { FileName = f.FileName, Error = f.Error });
                            Log($"  Apply result for [{tgtDbName}]: {applyStatus} " +
                                $"({appliedCount} applied, {failedScripts.Count} failed). " +
                                $"Manual scripts (if any) still require review.");

                            // History uses targetModel, the target read before apply, as the
                            // pre-deploy snapshot. Any failure there is logged and does not stop
                            // the run.
                            PersistDeployHistory(options, source, target, tgtDbName, runDir,
                                targetModel, autoFiles, outcome, Log);
                        }
                    }

                    // Re-compare to verify the apply worked. Verification is best effort.
                    if (didApply || applyStatus == "NothingToApply")
                    {
                        // Verification re-reads the target and compares it with the unchanged
                        // source model, with script generation turned off for this compare.
                        Log("##GUI:PHASE|" + tgtDbName + "|verify");
                        Log($"  Verifying [{tgtDbName}] (re-compare after apply) ...");
                        try
                        {
                            _provider.Reader.Refresh(target, tgtDbName);
                            var postTarget = await Task.Run(() =>
                                _provider.Reader.Read(target, tgtDbName, excludeSchemas, includeTypes, progress, ct), ct).ConfigureAwait(false);
                            var verifyComparer = new SchemaComparer(options.IncludeDrops, false, targetModel.ServerName, ignore);
                            var verifyResult = verifyComparer.Compare(sourceModel, postTarget, includeTypes);
                            // RemainingDiffs uses CountMaterial instead of the raw Differences
                            // count; 0 marks the target Synced and any higher value Diffs.
                            remainingDiffs = SchemaComparer.CountMaterial(verifyResult.Differences);
                            verifyStatus = remainingDiffs == 0 ? "Synced" : "Diffs";
                            Log(verifyStatus == "Synced"
                                ? $"  Verification: [{tgtDbName}] is in sync with source."
                                : $"  Verification: [{tgtDbName}] still has {remainingDiffs} difference(s) (manual scripts or failed applies).");
                        }
                        catch (Exception vex)
                        {
                            // A verify failure is logged and marked VerifyError without failing
                            // the run.
                            verifyStatus = "VerifyError";
                            AppLogger.Error(vex, $"Post-apply verify [{tgtDbName}]");
                            Log($"  Verification failed for [{tgtDbName}]: {vex.Message}");
                        }
                        // Sent whether verification worked or not, e.g.
                        // "##GUI:VERIFY|Sales|Diffs|2".
                        Log($"##GUI:VERIFY|{tgtDbName}|{verifyStatus}|{remainingDiffs}");
                    }
                }

                // One summary per pair, in pair order. DifferenceCount counts all differences from
                // the first compare, while RemainingDiffs counts only material ones after apply.
                summaries.Add(new CompareSummary
                {
                    Database = srcDbName,
                    TargetDatabase = tgtDbName,
                    DifferenceCount = compareResult.Differences.Count,
                    AutoScripts = dbManifest.Count(m => m.Mode.Equals("Auto", StringComparison.OrdinalIgnoreCase)),
                    ManualScripts = dbManifest.Count(m => m.Mode.Equals("Manual", StringComparison.OrdinalIgnoreCase)),
                    ScriptFolder = dbOutDir ?? runDir,
                    Differences = compareResult.Differences.Select(ToDifferenceItem).ToList(),
                    Applied = didApply,
                    ApplyStatus = applyStatus,
                    AppliedCount = appliedCount,
                    FailedCount = failedScripts.Count,
                    FailedScripts = failedScripts,
                    VerifyStatus = verifyStatus,
                    RemainingDiffs = remainingDiffs
                });
            }

            // Stays null when nothing was scripted.
            string? manifestPath = null;
            if (options.GenerateSyncScript && allManifest.Count > 0 && runDir != null)
            {
                // Only the combined manifest goes through enrichment; the per-database copies were
                // written earlier from the entries as generated.
                var enrichedManifest = SqlServerScriptGenerator.EnrichManifestEntries(allManifest);
                manifestPath = Path.Combine(runDir, "_manifest.csv");
                // With several databases the RelativeFolder column names each database's
                // subfolder; with one it is ".".
                WriteManifestCsv(manifestPath, enrichedManifest, usePerDbDirs);
                Log("Manifest: " + manifestPath);

                // The flag is true when there are several pairs and all of them share one source
                // database name.
                if (usePerDbDirs)
                    WriteMultiDbIndex(runDir, source, target, summaries, pairs.Count > 1 && pairs.Select(p => p.source).Distinct().Count() == 1);
            }

            // Persist the approved Auto Deploy script set as the trusted
            // deploy plan; a later confirmed apply runs from this file.
            if (runDir is not null && options.GenerateSyncScript)
            {
                // The plan holds the Auto entries from all pairs. ApplyConfirmedAsync later loads
                // it from this run folder and binds scripts against it, so a run without any Auto
                // script writes no plan for it to load.
                var approvedAuto = allManifest
                    .Where(m => string.Equals(m.Mode, "Auto", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (approvedAuto.Count > 0)
                {
                    var planTargets = pairs.Select(p => p.target).ToList();
                    var plan = TrustedDeployPlan.Create(runDir, source, target, approvedAuto, planTargets, options);
                    TrustedDeployPlan.Write(runDir, plan);
                    Log("Trusted deploy plan: " + TrustedDeployPlan.PlanPath(runDir));
                }
            }

            // Written here only after an in-run apply; ApplyConfirmedAsync rewrites the same file
            // after a later apply.
            if (options.Apply && options.GenerateSyncScript && runDir is not null)
            {
                var depReport = Path.Combine(runDir, "_deploy_report.csv");
                WriteDeployReportCsv(depReport, summaries);
                Log("Deployment report: " + depReport);
            }

            // Reports go to the run folder when there is one, otherwise straight into outputPath.
            var reportFolder = runDir ?? outputPath;
            // Same naming rule as the run folder, so one target gives its name and several give
            // the count.
            var firstTargetForName = pairs.Count == 1 ? pairs[0].target : $"{pairs.Count}db";
            var reportBase = RunFolderNaming.BuildReportFileStem(
                stamp,
                source,
                target,
                sourceDb,
                firstTargetForName,
                options.ProjectName);

            var htmlPath = Path.Combine(reportFolder, reportBase + ".html");
            // The main HTML page is built from the merged per-pair reports. The differences page
            // is built from the flat list of every pair's differences plus the summaries.
            var merged = ComparisonReportBuilder.Merge(pairReports, source.BuildDataSource(), target.BuildDataSource());
            ComparisonReportHtmlWriter.Write(merged, htmlPath);

            HtmlReportWriter.Write(allDiffs, source.BuildDataSource(), target.BuildDataSource(), pairs,
                Path.Combine(reportFolder, reportBase + "_differences.html"), summaries);

            Log("");
            Log("HTML report: " + htmlPath);

            // Every summary points at the same merged HTML report.
            foreach (var s in summaries)
                s.ReportPath = htmlPath;

            // outputPath is never blank at this point, so the markdown is written on every
            // successful run, even with no findings. With no findings the labels fall back to the
            // source server version and the target data source.
            var compatFolder = runDir ?? outputPath;
            if (!string.IsNullOrWhiteSpace(compatFolder))
            {
                var compatPath = Path.Combine(compatFolder, "_compatibility.md");
                var srcLabel = allCompatHits.FirstOrDefault()?.SourceLabel ?? sourceModel.ServerVersion;
                var tgtLabel = allCompatHits.FirstOrDefault()?.TargetLabel ?? target.BuildDataSource();
                CompatibilityMarkdownWriter.Write(compatPath, allCompatHits, srcLabel, tgtLabel);
                Log("Compatibility report: " + compatPath);
            }

            // TargetDatabasesCompared drops case-insensitive duplicate names, while Summaries
            // keeps one entry per pair.
            return new CompareResult
            {
                Success = true,
                RunFolder = runDir,
                ReportPath = htmlPath,
                ManifestPath = manifestPath,
                Summaries = summaries,
                AllDifferences = allDiffs.Select(ToDifferenceItem).ToList(),
                Log = log.ToString(),
                ComparisonReport = merged,
                CompatibilityHits = allCompatHits,
                SourceEndpoint = DeployEndpoint.From(source),
                TargetEndpoint = DeployEndpoint.From(target),
                TargetDatabasesCompared = pairs.Select(p => p.target).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            }.Let(r =>
            {
                // Let runs this on the new result so the optional preview of up to 20 scripts can
                // be set inside the return expression. An empty preview leaves
                // CombinedScriptPreview unset.
                if (runDir is not null)
                {
                    var preview = BuildScriptPreview(runDir);
                    if (!string.IsNullOrEmpty(preview))
                        r.CombinedScriptPreview = preview;
                }
                return r;
            });
        }
        catch (OperationCanceledException)
        {
            // Reached by cancellation anywhere in the run. The log is returned, but no cancel line
            // is added to it.
            AppLogger.Info("Compare cancelled.", "CompareService");
            return new CompareResult { Success = false, Error = "Cancelled", Log = log.ToString() };
        }
        catch (Exception ex)
        {
            // Any other failure is logged, added to the run log as "ERROR: ..." and returned in
            // Error.
            AppLogger.Error(ex, "CompareService.RunAsync");
            Log("ERROR: " + ex.Message);
            return new CompareResult { Success = false, Error = ex.Message, Log = log.ToString() };
        }
    }

    /// <summary>
    /// Apply auto scripts to already-compared databases after operator confirmation.
    /// Updates <paramref name="result"/> summaries in place (Applied, ApplyStatus, counts, verify).
    /// </summary>
    public async Task ApplyConfirmedAsync(
        ConnectionInfo source,
        ConnectionInfo target,
        CompareResult result,
        DeployScriptResult deploy,
        CompareOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Unlike RunAsync, argument and setup errors here are thrown to the caller instead of
        // being turned into a result.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(deploy);

        ApplyConnectionOptions(source, options);
        ApplyConnectionOptions(target, options);

        // Apply binds its scripts to the trusted plan written by the compare
        // run, so a run folder is required.
        if (string.IsNullOrWhiteSpace(result.RunFolder))
            throw new InvalidOperationException("A compare run folder is required for Auto Deploy.");

        // The plan fills in the endpoints and the target list only where the result lacks them.
        // Values already on the result are kept.
        var plan = TrustedDeployPlan.LoadRequired(result.RunFolder);
        if (result.SourceEndpoint is null) result.SourceEndpoint = plan.Source;
        if (result.TargetEndpoint is null) result.TargetEndpoint = plan.Target;
        if (result.TargetDatabasesCompared.Count == 0)
            result.TargetDatabasesCompared = plan.TargetDatabases.ToList();

        var excludeSchemas = ParseExcludeSchemas(options.ExcludeSchemas);
        // Filters are rebuilt from the current options, not taken from the compare run.
        var includeTypes = ObjectTypeOrder.Resolve(
            options.IncludeObjectTypes is { Count: > 0 } ? options.IncludeObjectTypes : null,
            options.IncludeSecurityPrincipals);

        var sourceDb = source.Database?.Trim();
        // When source.Database is null, the first summary's source database name is used instead.
        sourceDb ??= result.Summaries.FirstOrDefault()?.Database ?? "";
        if (string.IsNullOrWhiteSpace(sourceDb))
            throw new InvalidOperationException("Source database is required for apply/verify.");

        // Lazily read source once; only used for verification after apply.
        DatabaseModel? sourceModel = null;
        // Reads the source at most once, on the first verification, and caches it. Destinations
        // that are skipped never trigger a read, and a failed read leaves the cache empty so the
        // next destination tries again.
        async Task<DatabaseModel> GetSourceModelAsync()
        {
            if (sourceModel is not null)
                return sourceModel;
            progress?.Report("Reading source for post-apply verification...");
            sourceModel = await Task.Run(() =>
                _provider.Reader.Read(source, sourceDb, excludeSchemas, includeTypes, progress, ct), ct).ConfigureAwait(false);
            return sourceModel;
        }

        // Destinations selected for Auto Deploy: those with auto scripts.
        var approvedDestinations = new HashSet<string>(
            deploy.Databases
                .Where(d => d.AutoFileCount > 0 && !string.IsNullOrWhiteSpace(d.Database))
                .Select(d => d.Database.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Progress denominator: number of destinations with approved auto work.
        var destinationsForProgress = approvedDestinations.Count > 0
            ? approvedDestinations.Count
            : result.Summaries.Count(s => !string.IsNullOrWhiteSpace(s.TargetDatabase));
        // With no approved destination the denominator falls back to the number of named
        // summaries. Math.Max keeps it at least 1, so 0 approved and 0 named still gives 1.
        var destinationTotal = Math.Max(1, destinationsForProgress);
        var destinationIndex = 0;

        // Each summary from the compare run is visited in order and updated in place.
        foreach (var summary in result.Summaries)
        {
            ct.ThrowIfCancellationRequested();
            var tgtDbName = summary.TargetDatabase;
            if (string.IsNullOrWhiteSpace(tgtDbName))
                continue;

            // Apply only runs for destinations in the selected Auto Deploy
            // set. Anything else is left untouched.
            if (approvedDestinations.Count > 0 && !approvedDestinations.Contains(tgtDbName))
            {
                // A destination outside a non-empty approved set is reset to a not-applied state,
                // overwriting the values from the compare run. When the set is empty, every named
                // summary goes on to the checks below.
                summary.Applied = false;
                summary.ApplyStatus = "Skipped";
                summary.AppliedCount = 0;
                summary.FailedCount = 0;
                summary.FailedScripts = new List<DeployFailure>();
                summary.VerifyStatus = "NotVerified";
                progress?.Report($"  Skipping [{tgtDbName}] — not in the selected Auto Deploy set.");
                continue;
            }

            // Counts only destinations that get past the approval check, so it lines up with the
            // approved count used as denominator.
            destinationIndex++;

            progress?.Report($"##GUI:DB|{tgtDbName}|{destinationIndex}|{destinationTotal}");

            // GUI lists scripts (auto_/manual_) — the trusted plan is the
            // contract for what actually executes.
            var dbScript = FindDbScript(deploy, summary);
            // FindDbScript matches by database name first and by script folder second. No match,
            // or a match without auto files, gives NothingToApply.
            var availableScripts = dbScript?.AutoFiles?.ToList() ?? new List<DeployAutoFile>();

            if (availableScripts.Count == 0)
            {
                summary.Applied = false;
                summary.ApplyStatus = "NothingToApply";
                summary.AppliedCount = 0;
                summary.FailedCount = 0;
                summary.FailedScripts = new List<DeployFailure>();
                summary.VerifyStatus = "NotVerified";
                progress?.Report($"  No auto scripts for [{tgtDbName}] — NothingToApply.");
                continue;
            }

            // Sorted by Order, then file name ignoring case. An Order of 0 or less is replaced by
            // the 1-based position after sorting, so orders 5 and 0 sort as 0 then 5 and become 1
            // and 5.
            var autoFiles = availableScripts
                .OrderBy(a => a.Order)
                .ThenBy(a => a.FileName, StringComparer.OrdinalIgnoreCase)
                .Select((a, i) => new ManifestEntry
                {
                    Mode = "Auto",
                    Order = a.Order > 0 ? a.Order : i + 1,
                    Database = tgtDbName,
                    FileName = a.FileName,
                    FilePath = a.FullPath,
                    Object = a.ObjectName,
                    Purpose = a.Purpose
                })
                .ToList();

            // Bind verified bytes from the trusted plan and refuse anything
            // not on the approved set.
            TrustedDeployPlan.BindVerifiedSql(plan, result.RunFolder, source, target, autoFiles, availableScripts);

            // The apply marker also carries a starting count of 0 and the number of scripts.
            progress?.Report($"##GUI:PHASE|{tgtDbName}|apply|0|{autoFiles.Count}");
            progress?.Report($"  Applying {autoFiles.Count} auto script(s) on [{tgtDbName}] ...");

            // Snapshot the live target before apply when deploy history
            // needs it for rollback; otherwise skip the full schema read.
            DatabaseModel? preDeployTarget = null;
            // The full target read happens only when the snapshot helper asks for it. A failed
            // snapshot is only a warning, and history is then written with a null snapshot.
            if (PreDeployTargetSnapshot.Required(autoFiles))
            {
                try
                {
                    progress?.Report($"  Snapshotting target [{tgtDbName}] definitions for rollback history...");
                    preDeployTarget = await Task.Run(() =>
                        _provider.Reader.Read(target, tgtDbName, excludeSchemas, includeTypes, progress, ct), ct).ConfigureAwait(false);
                }
                catch (Exception snapEx)
                {
                    AppLogger.Error(snapEx, $"Pre-deploy snapshot [{tgtDbName}]");
                    progress?.Report($"  Warning: could not snapshot target metadata for rollback ({snapEx.Message}). History will still log file names.");
                }
            }
            else
            {
                progress?.Report(
                    $"  Skipping full target schema snapshot for [{tgtDbName}] (new tables/schemas only). Applying DDL next.");
            }

            // Backup comes after the snapshot and before apply. There is no run log here, so its
            // messages go only to progress.
            var backupResult = await BackupIfRequestedAsync(
                options, target, tgtDbName, msg => progress?.Report(msg), progress, ct).ConfigureAwait(false);
            if (backupResult is not null && !backupResult.Succeeded)
            {
                // A failed backup leaves this destination unapplied and unverified, with the
                // backup error as its one failed entry, and the loop moves on.
                summary.Applied = false;
                summary.ApplyStatus = "BackupFailed";
                summary.AppliedCount = 0;
                summary.FailedCount = 1;
                summary.FailedScripts = new List<DeployFailure>
                {
                    new()
                    {
                        FileName = "(backup)",
                        Error = backupResult.Error ?? "BACKUP DATABASE failed."
                    }
                };
                summary.VerifyStatus = "NotVerified";
                progress?.Report($"  Skipping apply on [{tgtDbName}] because backup failed.");
                continue;
            }

            var outcome = await _provider.DeployService.ApplyAutoScriptsAsync(
                target,
                tgtDbName,
                autoFiles,
                progress,
                ct,
                options.WrapInTransaction,
                options.AllowNonTransactionalApply).ConfigureAwait(false);

            // Applied is set true whenever the deploy service returned, even if every script
            // failed; ApplyStatus carries the actual result.
            summary.Applied = true;
            summary.ApplyStatus = outcome.ApplyStatus;
            summary.AppliedCount = outcome.AppliedCount;
            summary.FailedCount = outcome.FailedScripts.Count;
            summary.FailedScripts = outcome.FailedScripts
                .Select(f => new DeployFailure { FileName = f.FileName, Error = f.Error })
                .ToList();

            progress?.Report($"  Apply result for [{tgtDbName}]: {summary.ApplyStatus} " +
                $"({summary.AppliedCount} applied, {summary.FailedCount} failed). " +
                $"Manual scripts still require review.");

            // History uses the snapshot taken just before apply, which may be null, and this
            // compare run's folder.
            PersistDeployHistory(options, source, target, tgtDbName, result.RunFolder,
                preDeployTarget, autoFiles, outcome, msg => progress?.Report(msg));

            // Re-compare to verify after apply.
            progress?.Report($"##GUI:PHASE|{tgtDbName}|verify");
            progress?.Report($"  Verifying [{tgtDbName}] (re-compare after apply) ...");
            try
            {
                // The source is read inside the try, so a failed source read shows up as
                // VerifyError for this destination only.
                var srcModel = await GetSourceModelAsync().ConfigureAwait(false);
                _provider.Reader.Refresh(target, tgtDbName);
                var postTarget = await Task.Run(() =>
                    _provider.Reader.Read(target, tgtDbName, excludeSchemas, includeTypes, progress, ct), ct).ConfigureAwait(false);
                var verifyComparer = new SchemaComparer(options.IncludeDrops, false, target.Server, ToIgnore(options));
                var verifyResult = verifyComparer.Compare(srcModel, postTarget, includeTypes);
                summary.RemainingDiffs = SchemaComparer.CountMaterial(verifyResult.Differences);
                summary.VerifyStatus = summary.RemainingDiffs == 0 ? "Synced" : "Diffs";
                progress?.Report(summary.VerifyStatus == "Synced"
                    ? $"  Verification: [{tgtDbName}] is in sync with source."
                    : $"  Verification: [{tgtDbName}] still has {summary.RemainingDiffs} difference(s) (manual scripts or failed applies).");
            }
            catch (Exception vex)
            {
                summary.VerifyStatus = "VerifyError";
                AppLogger.Error(vex, $"Post-apply verify [{tgtDbName}]");
                progress?.Report($"  Verification failed for [{tgtDbName}]: {vex.Message}");
            }

            progress?.Report($"##GUI:VERIFY|{tgtDbName}|{summary.VerifyStatus}|{summary.RemainingDiffs}");
        }

        // Persist updated deployment report alongside results (if run folder exists).
        if (!string.IsNullOrWhiteSpace(result.RunFolder))
        {
            // Covers every summary, including skipped ones, and overwrites any report written by
            // the compare run.
            var depReport = Path.Combine(result.RunFolder, "_deploy_report.csv");
            WriteDeployReportCsv(depReport, result.Summaries);
            progress?.Report("Deployment report: " + depReport);
        }
    }

    /// <summary>
    /// Roll a target database back to a previously-deployed snapshot.
    /// See <see cref="RollbackService"/> for the actual SQL emitted.
    /// </summary>
    public Task<DeployOutcome> ApplyRollbackAsync(
        ConnectionInfo target,
        string database,
        DeployHistoryRecord record,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // The rollback task is returned without being awaited, so its exceptions surface at the
        // caller's await.
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(record);
        var svc = new RollbackService();
        return svc.ApplyAsync(_provider.DeployService, target, database, record, progress, ct);
    }

    /// <summary>
    /// Returns null when backup is turned off, which callers take as "go ahead". Exceptions are
    /// turned into a failed result, so callers only need to check Succeeded.
    /// </summary>
    private async Task<DatabaseBackupResult?> BackupIfRequestedAsync(
        CompareOptions options,
        ConnectionInfo target,
        string database,
        Action<string> log,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (!options.BackupBeforeDeploy)
            return null;

        try
        {
            // The request takes the current UTC time along with the backup directory and copy-only
            // flag. The log line labels copy-only requests COPY_ONLY and all others FULL.
            var request = DatabaseBackupRequest.Create(
                database,
                options.BackupDirectory,
                options.BackupCopyOnly,
                DateTime.UtcNow);
            log("##GUI:PHASE|" + database + "|backup");
            log($"  Backing up [{database}] ({(request.CopyOnly ? "COPY_ONLY" : "FULL")}) to {request.DiskPath} on the SQL Server host...");
            var backup = await _provider.DeployService.BackupDatabaseAsync(target, database, request, progress, ct).ConfigureAwait(false);
            if (backup.Succeeded)
                log("  Backup completed: " + backup.DiskPath);
            else
                log("  BACKUP FAILED: " + backup.Error);
            return backup;
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, $"Pre-deploy backup [{database}]");
            log("  BACKUP FAILED: " + ex.Message);
            return DatabaseBackupResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Persist a deploy-history record for one destination database.
    /// The pre-deploy snapshot is optional; failures are logged, not thrown.
    /// </summary>
    private static void PersistDeployHistory(
        CompareOptions options,
        ConnectionInfo source,
        ConnectionInfo target,
        string database,
        string? runFolder,
        DatabaseModel? preDeployTarget,
        IReadOnlyList<ManifestEntry> autoManifest,
        DeployOutcome outcome,
        Action<string> log)
    {
        try
        {
            // The record is stamped with UTC time. Save receives the run folder, which may be
            // null, and returns the path it wrote, which is then logged.
            var record = DeployHistoryComposer.Compose(
                options.ProjectName,
                source,
                target,
                database,
                runFolder,
                preDeployTarget,
                autoManifest,
                outcome,
                DateTime.UtcNow);
            var path = DeployHistoryStore.Save(record, runFolder);
            log($"  Deploy history: {path}");
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, $"Persist deploy history [{database}]");
            log($"  Warning: failed to write deploy history JSON ({ex.Message}).");
        }
    }

    /// <summary>
    /// Reads each just-generated auto script once, runs the safety guard,
    /// and binds the bytes onto the manifest entry as the verified SQL.
    /// Throws when a manifest entry has no file path or the file is missing.
    /// </summary>
    private static void BindJustGenerated(IReadOnlyList<ManifestEntry> autoFiles)
    {
        // Entries are processed in order. A missing file, or an exception from the guard, stops
        // before later entries are bound; in RunAsync it ends in the catch that fails the run.
        foreach (var m in autoFiles)
        {
            if (string.IsNullOrWhiteSpace(m.FilePath) || !File.Exists(m.FilePath))
                throw new FileNotFoundException("Script file not found: " + m.FilePath);
            var sql = File.ReadAllText(m.FilePath);
            AutoScriptSafety.GuardExecutable(sql);
            m.VerifiedSql = sql;
        }
    }

    /// <summary>
    /// Looks up the deploy entry by target name ignoring case, then by comparing full paths of the
    /// summary's script folder and each entry's folder. A path that cannot be resolved makes the
    /// lookup return null.
    /// </summary>
    private static DeployDatabaseScript? FindDbScript(DeployScriptResult deploy, CompareSummary summary)
    {
        var db = deploy.Databases.FirstOrDefault(d =>
            string.Equals(d.Database, summary.TargetDatabase, StringComparison.OrdinalIgnoreCase));
        if (db != null)
            return db;
        if (string.IsNullOrWhiteSpace(summary.ScriptFolder))
            return null;
        try
        {
            var full = Path.GetFullPath(summary.ScriptFolder);
            return deploy.Databases.FirstOrDefault(d =>
                string.Equals(Path.GetFullPath(d.Folder), full, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return null;
        }
    }

    private static void ApplyConnectionOptions(ConnectionInfo info, CompareOptions options) =>
        info.ApplyTransportSettings(options);

    /// <summary>
    /// With no setting, sys, INFORMATION_SCHEMA and guest are excluded. Any setting replaces these
    /// defaults, so "audit, stage" excludes only audit and stage.
    /// </summary>
    private static List<string> ParseExcludeSchemas(string? excludeSchemas)
    {
        if (string.IsNullOrWhiteSpace(excludeSchemas))
            return ["sys", "INFORMATION_SCHEMA", "guest"];
        return excludeSchemas.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// RunAsync builds this once per run, while ApplyConfirmedAsync builds it for each
    /// verification. Only the name patterns and the filegroup flag come from the options.
    /// </summary>
    private static CompareIgnoreOptions ToIgnore(CompareOptions options) => new()
    {
        NamePatterns = ObjectIgnoreMatcher.ParsePatterns(options.ExcludeNamePatterns),
        Filegroups = IgnoreFlagParser.Parse(options.IgnoreFlags).Filegroups
    };

    /// <summary>
    /// Every character other than a word character, dot or hyphen becomes "_", e.g. "Sales DB/2"
    /// becomes "Sales_DB_2"; an empty or null name gives "db".
    /// </summary>
    private static string GetSafeDbFolderName(string dbName) =>
        System.Text.RegularExpressions.Regex.Replace(dbName ?? "", @"[^\w.-]", "_") is { Length: > 0 } s
            ? s
            : "db";

    /// <summary>
    /// Each difference is classified for risk; the level's name and its note are copied onto the
    /// item next to the difference fields.
    /// </summary>
    private static DifferenceItem ToDifferenceItem(SchemaDifference d)
    {
        var risk = ChangeRisk.Classify(d);
        return new DifferenceItem
        {
            Database = d.Database,
            ObjectType = d.ObjectType,
            ObjectName = d.ObjectName,
            Status = d.Status,
            Details = d.Details,
            Risk = risk.Level.ToString(),
            RiskNote = risk.CabCopy
        };
    }

    /// <summary>
    /// Rows are sorted by database, order, mode and file name. Blockers and prerequisites are
    /// joined with "; ", text fields go through Csv, and the file is UTF-8 without a byte-order
    /// mark.
    /// </summary>
    private static void WriteManifestCsv(string path, IEnumerable<ManifestEntry> enriched, bool usePerDbDirs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Phase,Mode,Order,Database,RelativeFolder,Object,Purpose,ChangeCount,FileName,Blockers,Prerequisites,RequiresReview");
        foreach (var m in enriched.OrderBy(x => x.Database).ThenBy(x => x.Order).ThenBy(x => x.Mode).ThenBy(x => x.FileName))
        {
            var folder = usePerDbDirs ? GetSafeDbFolderName(m.Database) : ".";
            sb.AppendLine(string.Join(",",
                Csv(m.Phase), Csv(m.Mode), m.Order.ToString(), Csv(m.Database),
                Csv(folder), Csv(m.Object), Csv(m.Purpose),
                m.ChangeCount.ToString(), Csv(m.FileName),
                Csv(string.Join("; ", m.Blockers)), Csv(string.Join("; ", m.Prerequisites)),
                m.RequiresReview ? "True" : "False"));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// One row per summary. All failures share one cell as "file: error" entries joined by " | ".
    /// RemainingDiffs shows -1 where RunAsync ran no verification.
    /// </summary>
    private static void WriteDeployReportCsv(string path, IEnumerable<CompareSummary> summaries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("TargetDatabase,AutoScripts,AppliedCount,FailedCount,ApplyStatus,VerifyStatus,RemainingDiffs,FailedScripts");
        foreach (var s in summaries)
        {
            var failed = string.Join(" | ", s.FailedScripts.Select(f => f.FileName + ": " + f.Error));
            sb.AppendLine(string.Join(",",
                Csv(s.TargetDatabase),
                s.AutoScripts.ToString(),
                s.AppliedCount.ToString(),
                s.FailedCount.ToString(),
                Csv(s.ApplyStatus),
                Csv(s.VerifyStatus),
                s.RemainingDiffs.ToString(),
                Csv(failed)));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Writes a plain-text index at the run folder root. For each target it lists the counts, the
    /// subfolder, a cd line and an example sqlcmd call using Windows authentication (-E).
    /// </summary>
    private static void WriteMultiDbIndex(
        string runDir,
        ConnectionInfo source,
        ConnectionInfo target,
        IReadOnlyList<CompareSummary> summaries,
        bool isOneToMany)
    {
        var lines = new List<string>
        {
            "SCHEMA SYNC  -  MULTI-DATABASE RUN INDEX",
            "======================================",
            "Source instance : " + source.BuildDataSource()
        };
        // The source database line is written only for a one-to-many run and takes its name from
        // the first summary.
        if (isOneToMany && summaries.Count > 0)
            lines.Add("Source database : " + summaries[0].Database + "  (fan-out to each destination below)");
        lines.Add("Target instance : " + target.BuildDataSource());
        lines.Add($"Generated (UTC) : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");
        lines.Add("Run folder      : " + runDir);
        lines.Add("");
        lines.Add("Each destination database has its own subfolder with scripts + master runners.");
        lines.Add("Run _master_auto_only.sql (or _master_migration.sql) from INSIDE that subfolder.");
        lines.Add("");

        foreach (var s in summaries)
        {
            var safe = GetSafeDbFolderName(s.TargetDatabase);
            lines.Add($"  [{s.TargetDatabase}]  diffs={s.DifferenceCount}  auto={s.AutoScripts}  manual={s.ManualScripts}");
            lines.Add("      Folder: .\\" + safe + "\\");
            lines.Add("      cd \"" + Path.Combine(runDir, safe) + "\"");
            lines.Add($"      sqlcmd -S {target.BuildDataSource()} -d {s.TargetDatabase} -E -C -i \".\\_master_auto_only.sql\"");
            lines.Add("");
        }
        lines.Add("Combined manifest (all DBs): .\\_manifest.csv");
        File.WriteAllText(Path.Combine(runDir, "_README_MULTI_DB_INDEX.txt"),
            string.Join(Environment.NewLine, lines), new UTF8Encoding(false));
    }

    /// <summary>
    /// Takes up to 20 auto_ and manual_ scripts from the whole run tree, sorted by full path, so
    /// subfolders sort by name and auto and manual files mix. The size check runs after each file,
    /// so the preview can pass 1,500,000 characters by one file. Any IO error gives an empty
    /// preview.
    /// </summary>
    private static string BuildScriptPreview(string runDir)
    {
        try
        {
            var files = Directory.GetFiles(runDir, "auto_*.sql", SearchOption.AllDirectories)
                .Concat(Directory.GetFiles(runDir, "manual_*.sql", SearchOption.AllDirectories))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Take(20)
                .ToList();

            if (files.Count == 0)
                return "";

            var sb = new StringBuilder();
            foreach (var f in files)
            {
                sb.AppendLine($"-- ===== {Path.GetFileName(f)} =====");
                sb.AppendLine(File.ReadAllText(f));
                sb.AppendLine();
                if (sb.Length > 1_500_000)
                    break;
            }
            return sb.ToString();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Quotes only values containing a quote, comma, CR or LF, doubling inner quotes, so x,"y"
    /// becomes "x,""y"""; null becomes an empty cell.
    /// </summary>
    private static string Csv(string? value)
    {
        var s = value ?? "";
        if (s.Contains('"') || s.Contains(',') || s.Contains('\n') || s.Contains('\r'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}

internal static class CompareResultExtensions
{
    /// <summary>
    /// Passes a value to a function and returns the function's result, which lets RunAsync adjust a
    /// new CompareResult within one return expression.
    /// </summary>
    public static T Let<T>(this T value, Func<T, T> fn) => fn(value);
}
