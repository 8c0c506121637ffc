/*
 * Writes timestamped diagnostic entries to a per-day text file whose folder is chosen once, on
 * first use. Reading LogDirectory, CurrentLogFile or UserHint, or any Info, Warning or Error call,
 * first runs EnsureInitialized, which picks the folder with ResolveLogDirectory, creates it and
 * appends a session banner. Each entry is formatted outside the lock, then under the shared Gate
 * lock the day's file name is recomputed and the text appended. The folder, current file and
 * initialized flag are static state shared by all callers.
 */
using System.Reflection;
using System.Text;

namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// Best-effort diagnostic log for the Schema Compare desktop shell. Never throws into the UI;
/// write failures are swallowed so a broken log path cannot block deploy.
///
/// Location order (first writable wins):
/// 1. {exe dir}\logs\SchemaCompare_yyyyMMdd.log
/// 2. %AppData%\VelreRo\SchemaCompare\logs\...
/// 3. %TEMP%\...
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Guards first-time setup and every append, so entries from different threads don't interleave
    /// and the file name changes only while the lock is held.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _directory;
    private static string? _currentFile;
    private static bool _initialized;

    public static string LogDirectory
    {
        get
        {
            EnsureInitialized();
            return _directory ?? "";
        }
    }

    public static string CurrentLogFile
    {
        get
        {
            EnsureInitialized();
            return _currentFile ?? "";
        }
    }

    public static void Info(string message, string? context = null) =>
        Write(LogLevel.Info, message, context, null);

    public static void Warning(string message, string? context = null, Exception? ex = null) =>
        Write(LogLevel.Warning, message, context, ex);

    public static void Error(string message, string? context = null, Exception? ex = null) =>
        Write(LogLevel.Error, message, context, ex);

    /// <summary>
    /// Uses the exception's message as the entry text and still writes the full exception details
    /// below it.
    /// </summary>
    public static void Error(Exception ex, string? context = null) =>
        Write(LogLevel.Error, ex.Message, context, ex);

    /// <summary>Short hint for message boxes: path + how to read the log.</summary>
    public static string UserHint =>
        string.IsNullOrWhiteSpace(CurrentLogFile)
            ? "See the Progress Log for details."
            : "Details were written to:\r\n" + CurrentLogFile;

    /// <summary>
    /// Checked twice: the test before the lock skips locking once setup is done, and the test under
    /// the lock stops two first callers from both writing a banner. If resolving or creating the
    /// folder or writing the banner throws, the temp folder and today's file name are used, without
    /// a banner, and setup is not retried.
    /// </summary>
    private static void EnsureInitialized()
    {
        if (_initialized) return;
        lock (Gate)
        {
            if (_initialized) return;
            try
            {
                _directory = ResolveLogDirectory();
                Directory.CreateDirectory(_directory);
                _currentFile = Path.Combine(
                    _directory,
                    $"SchemaCompare_{DateTime.Now:yyyyMMdd}.log");
                _initialized = true;
                // Application startup — always record a session banner.
                AppendUnlocked(BuildBanner());
            }
            catch
            {
                var fallback = Path.GetTempPath();
                _directory = fallback;
                _currentFile = Path.Combine(
                    fallback,
                    $"SchemaCompare_{DateTime.Now:yyyyMMdd}.log");
                _initialized = true;
            }
        }
    }

    /// <summary>
    /// Returns the first candidate that passes a real write probe: a logs subfolder of the
    /// executable's folder (tried only when that folder exists), then a per-user application-data
    /// path. An exception from either candidate moves on to the next; the temp path is returned
    /// without a probe.
    /// </summary>
    internal static string ResolveLogDirectory()
    {
        // 1) Next to the executable (preferred support posture).
        try
        {
            var exeDir = SchemaComparePaths.GetExecutableDirectory();
            if (!string.IsNullOrWhiteSpace(exeDir) && Directory.Exists(exeDir))
            {
                var candidate = Path.Combine(exeDir, "logs");
                if (CanWriteDirectory(candidate))
                    return candidate;
            }
        }
        catch
        {
            /* ignore */
        }

        // 2) Per-user application data.
        try
        {
            var local = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "VelreRo",
                "SchemaCompare",
                "logs");
            if (CanWriteDirectory(local))
                return local;
        }
        catch
        {
            /* ignore */
        }

        // 3) Temp — always expected to be writable on supported Windows envs.
        return Path.GetTempPath();
    }

    /// <summary>
    /// A folder can exist yet refuse writes, so this creates it if needed, then writes and deletes
    /// a uniquely named probe file; any exception along the way means not writable.
    /// </summary>
    private static bool CanWriteDirectory(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".write_probe_{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Written only when setup succeeds, listing version, process path, base folder, chosen log
    /// folder, OS, bitness and runtime; a missing assembly version prints as a question mark.
    /// </summary>
    private static string BuildBanner()
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
        var sb = new StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine($"VelreRo Schema Compare — session start {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Version     : {ver}");
        sb.AppendLine($"Process     : {Environment.ProcessPath}");
        sb.AppendLine($"BaseDir     : {AppContext.BaseDirectory}");
        sb.AppendLine($"LogDir      : {_directory}");
        sb.AppendLine($"OS          : {Environment.OSVersion}");
        sb.AppendLine($"64-bit      : {Environment.Is64BitProcess}");
        sb.AppendLine($"CLR         : {Environment.Version}");
        sb.AppendLine("================================================================================");
        return sb.ToString();
    }

    /// <summary>
    /// Layout: a timestamp with milliseconds, the level in upper case in brackets, the context
    /// followed by a dash when it isn't blank, then the message, with null written as empty.
    /// </summary>
    private static void Write(LogLevel level, string message, string? context, Exception? ex)
    {
        try
        {
            EnsureInitialized();

            var line = new StringBuilder();
            line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            line.Append(" [");
            line.Append(level.ToString().ToUpperInvariant());
            line.Append("] ");
            if (!string.IsNullOrWhiteSpace(context))
            {
                line.Append(context);
                line.Append(" — ");
            }

            line.AppendLine(message ?? "");
            // Adds the type and message, one level of inner exception, then every line of
            // ex.ToString(), which includes the stack trace, each indented four spaces.
            if (ex != null)
            {
                line.AppendLine($"  Exception : {ex.GetType().FullName}");
                line.AppendLine($"  Message   : {ex.Message}");
                if (ex.InnerException != null)
                {
                    line.AppendLine(
                        $"  Inner     : {ex.InnerException.GetType().FullName}: {ex.InnerException.Message}");
                }

                line.AppendLine("  StackTrace:");
                foreach (var st in (ex.ToString() ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                    line.AppendLine("    " + st);
            }

            lock (Gate)
            {
                // Date roll for long-running desktop sessions.
                var expected = Path.Combine(
                    _directory!,
                    $"SchemaCompare_{DateTime.Now:yyyyMMdd}.log");
                if (!string.Equals(_currentFile, expected, StringComparison.OrdinalIgnoreCase))
                    _currentFile = expected;
                AppendUnlocked(line.ToString());
            }
        }
        catch
        {
            // Diagnostic path must not affect compare/deploy.
            try
            {
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Called only with Gate held. Adds one more newline after the text, so entries that already
    /// end in a newline are separated by a blank line; does nothing when no file name is set.
    /// </summary>
    private static void AppendUnlocked(string text)
    {
        if (string.IsNullOrEmpty(_currentFile))
            return;
        File.AppendAllText(_currentFile, text + Environment.NewLine, Encoding.UTF8);
    }
}
