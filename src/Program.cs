using System.Text.Json;
using System.Text.Json.Serialization;
using VelreRo.SchemaCompare.Engine;
using VelreRo.SchemaCompare.Engine.Reporting;
using VelreRo.SchemaCompare.Models;
using VelreRo.SchemaCompare.Services;

namespace VelreRo.SchemaCompare;

/// <summary>Command-line start: runs one compare from a saved profile.</summary>
public static class Program
{
    private const string UsageText =
        "Usage: --profile FILE [--out DIR] [--apply] [--transaction] [--allow-non-transactional]\n" +
        "       [--backup-dir DIR] [--fail-on-diff] [--json FILE] [--gui-export FILE]";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive, so the token stops the compare and
            // Main still returns an exit code.
            e.Cancel = true;
            cts.Cancel();
        };
        return await RunAsync(args, Console.Out, Console.Error, cts.Token).ConfigureAwait(false);
    }

    public static async Task<int> RunAsync(string[] args, TextWriter stdout, TextWriter stderr, CancellationToken ct)
    {
        string? profilePath = null, outDir = null, backupDir = null, jsonPath = null, guiExportPath = null;
        bool apply = false, transaction = false, allowNonTransactional = false, failOnDiff = false;
        for (var i = 0; i < args.Length; i++)
        {
            // Takes whatever follows, even another flag. At the end of args it returns null, which
            // callers turn into "" to mark a missing value.
            string? Value() => i + 1 < args.Length ? args[++i] : null;
            switch (args[i])
            {
                case "--profile": profilePath = Value() ?? ""; break;
                case "--out": outDir = Value() ?? ""; break;
                case "--backup-dir": backupDir = Value() ?? ""; break;
                case "--json": jsonPath = Value() ?? ""; break;
                case "--gui-export": guiExportPath = Value() ?? ""; break;
                case "--apply": apply = true; break;
                case "--transaction": transaction = true; break;
                case "--allow-non-transactional": allowNonTransactional = true; break;
                case "--fail-on-diff": failOnDiff = true; break;
                default: return Usage(stderr, "Unknown flag: " + args[i]);
            }
        }
        foreach (var value in new[] { profilePath, outDir, backupDir, jsonPath, guiExportPath })
        {
            // Only "" fails here, meaning a flag ended the arguments. A null flag was simply not
            // given.
            if (value is { Length: 0 })
                return Usage(stderr, "A flag is missing its value.");
        }
        if (profilePath is null)
            return Usage(stderr, "--profile is required.");

        CompareProject project;
        try
        {
            // A read or parse failure, or a profile that deserializes to null, becomes a usage
            // error instead of an exception.
            project = JsonSerializer.Deserialize<CompareProject>(File.ReadAllText(profilePath), JsonOptions)
                ?? throw new InvalidDataException("The profile is empty.");
        }
        catch (Exception ex)
        {
            return Usage(stderr, $"Cannot read profile '{profilePath}': {ex.Message}");
        }

        var options = project.Options ?? new CompareOptions();
        if (outDir is not null) options.OutputPath = outDir;
        if (apply)
        {
            options.Apply = true;
            // Applying needs a sync script, so --apply turns script generation on too.
            options.GenerateSyncScript = true;
        }
        if (transaction) options.WrapInTransaction = true;
        if (allowNonTransactional) options.AllowNonTransactionalApply = true;
        if (backupDir is not null)
        {
            // --backup-dir both names the folder and switches backups on.
            options.BackupBeforeDeploy = true;
            options.BackupDirectory = backupDir;
        }
        if (string.IsNullOrWhiteSpace(options.ProjectName))
            options.ProjectName = project.Name;

        // Passwords are filled in before the compare, since a profile may leave them out.
        SetPassword(project.Source, project.SourcePasswordProtectedBase64, "VELRERO_SOURCE_PASSWORD");
        SetPassword(project.Target, project.TargetPasswordProtectedBase64, "VELRERO_TARGET_PASSWORD");

        var result = await new CompareService().RunAsync(
            project.Source,
            project.Target,
            project.Mode,
            project.TargetDatabases,
            project.DestinationListFile,
            options,
            new WriterProgress(stdout),
            ct).ConfigureAwait(false);

        foreach (var s in result.Summaries)
        {
            stdout.WriteLine($"[{s.TargetDatabase}] differences={s.DifferenceCount} auto={s.AutoScripts} " +
                $"manual={s.ManualScripts} apply={s.ApplyStatus} verify={s.VerifyStatus}");
        }
        if (result.ReportPath is not null)
            stdout.WriteLine("Report: " + result.ReportPath);
        if (!result.Success)
            stderr.WriteLine("Compare failed: " + result.Error);

        if (jsonPath is not null)
            JsonResultWriter.Write(result, Path.GetFullPath(jsonPath));
        if (guiExportPath is not null)
            WriteGuiExport(result, Path.GetFullPath(guiExportPath));

        // Ignored differences never count toward --fail-on-diff.
        var material = result.AllDifferences.Count(d => d.Kind != DiffKind.Ignored);
        return CompareExit.ForCompare(result.Success, material, failOnDiff);
    }

    private static int Usage(TextWriter stderr, string message)
    {
        stderr.WriteLine(message);
        stderr.WriteLine(UsageText);
        return CompareExit.Usage;
    }

    /// <summary>
    /// A password that the profile leaves out comes from the remembered DPAPI value on Windows and
    /// from the environment elsewhere.
    /// </summary>
    private static void SetPassword(ConnectionInfo info, string? protectedBase64, string environmentVariable)
    {
        if (!info.RequiresCredentials || !string.IsNullOrEmpty(info.Password))
            return;
        // Runs only when credentials are required and no password is set. An unset environment
        // variable leaves the password empty.
        info.Password = WindowsProtectedSecret.IsAvailable
            ? WindowsProtectedSecret.UnprotectFromBase64(protectedBase64 ?? "")
            : Environment.GetEnvironmentVariable(environmentVariable) ?? "";
    }

    private static void WriteGuiExport(CompareResult result, string path)
    {
        var payload = new GuiExportPayload
        {
            ReportPath = result.ReportPath,
            RunFolder = result.RunFolder,
            ManifestPath = result.ManifestPath,
            Summaries = result.Summaries.Select(s => new CompareSummaryDto
            {
                Database = s.Database,
                TargetDatabase = s.TargetDatabase,
                DifferenceCount = s.DifferenceCount,
                AutoScripts = s.AutoScripts,
                ManualScripts = s.ManualScripts,
                ScriptFolder = s.ScriptFolder,
                ReportPath = s.ReportPath,
                Applied = s.Applied,
                ApplyStatus = s.ApplyStatus,
                AppliedCount = s.AppliedCount,
                FailedCount = s.FailedCount,
                FailedScripts = s.FailedScripts,
                VerifyStatus = s.VerifyStatus,
                Differences = s.Differences,
                RemainingDiffs = s.RemainingDiffs
            }).ToList()
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(payload, JsonOptions));
    }

    /// <summary>Writes each progress line from the Report call itself, so lines come in order.</summary>
    private sealed class WriterProgress(TextWriter writer) : IProgress<string>
    {
        public void Report(string value)
        {
            lock (writer)
                writer.WriteLine(value);
        }
    }
}
