/*
 * Connection settings and the data carried through one compare run. ConnectionInfo turns an
 * instance, port, network protocol and authentication mode into a SqlClient connection string;
 * ApplyTransportSettings copies timeout and protocol from CompareOptions onto it and has to run
 * before BuildConnectionString for those values to appear in the result. CompareProject saves a
 * source and target ConnectionInfo with their CompareOptions, CompareSummary records one
 * database's outcome, and CompareResult gathers the summaries, differences and report for the
 * whole run. GuiExportPayload and CompareSummaryDto mirror those results for JSON export, and
 * DifferenceItem derives its kind from its Status string.
 */
namespace VelreRo.SchemaCompare.Models;

public sealed class ConnectionInfo
{
    public string Instance { get; set; } = "";
    /// <summary>The server label, the same as Instance.</summary>
    public string Server => Instance;
    /// <summary>
    /// Zero or a negative value means BuildDataSource adds no port.
    /// </summary>
    public int Port { get; set; }
    public AuthMode Auth { get; set; }
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Database { get; set; } = "";
    public bool TrustServerCertificate { get; set; }
    /// <summary>SQL connect timeout in seconds for this endpoint (0 = default).</summary>
    public int ConnectionTimeout { get; set; } = 30;
    public string NetworkProtocol { get; set; } = "TcpIp";

    /// <summary>
    /// True only for the two modes whose branches in BuildConnectionString set UserID and Password.
    /// </summary>
    public bool RequiresCredentials => Auth is AuthMode.Sql or AuthMode.EntraPassword;

    /// <summary>
    /// Appends ",Port" only when Port is positive and Instance holds no comma yet; Instance "db01"
    /// with Port 1444 gives "db01,1444", while "db01,1433" with Port 1444 stays "db01,1433".
    /// </summary>
    public string BuildDataSource()
    {
        if (Port > 0 && !Instance.Contains(','))
            return $"{Instance},{Port}";
        return Instance;
    }

    public string BuildConnectionString(string? database = null)
    {
        // A null or blank database connects to master, so server-level work still has a catalog.
        var initial = string.IsNullOrWhiteSpace(database) ? "master" : database;
        var usesEntraAuth = Auth is AuthMode.EntraPassword or AuthMode.EntraIntegrated or AuthMode.EntraDefault;
        // Encryption is always Mandatory; a ConnectionTimeout of zero or less becomes 30 seconds,
        // and the data source gets any np: or lpc: prefix from PrefixProtocol.
        var sqlBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = PrefixProtocol(BuildDataSource(), NetworkProtocol),
            InitialCatalog = initial,
            Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectionTimeout > 0 ? ConnectionTimeout : 30
        };
        // Works from Instance rather than the built data source; the helper removes the port and a
        // tcp: prefix itself.
        ApplyAzureHostName(sqlBuilder, Instance);

        // Each Entra mode sets IntegratedSecurity false before choosing its Authentication method,
        // since integrated security and an Authentication value are not meant to be combined.
        switch (Auth)
        {
            case AuthMode.Windows:
                sqlBuilder.IntegratedSecurity = true;
                break;
            case AuthMode.Sql:
                sqlBuilder.IntegratedSecurity = false;
                sqlBuilder.UserID = UserName;
                sqlBuilder.Password = Password;
                break;
            case AuthMode.EntraPassword:
                sqlBuilder.IntegratedSecurity = false;
                sqlBuilder.Authentication = Microsoft.Data.SqlClient.SqlAuthenticationMethod.ActiveDirectoryPassword;
                sqlBuilder.UserID = UserName;
                sqlBuilder.Password = Password;
                break;
            case AuthMode.EntraIntegrated:
                sqlBuilder.IntegratedSecurity = false;
                sqlBuilder.Authentication = Microsoft.Data.SqlClient.SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                break;
            case AuthMode.EntraDefault:
                sqlBuilder.IntegratedSecurity = false;
                sqlBuilder.Authentication = Microsoft.Data.SqlClient.SqlAuthenticationMethod.ActiveDirectoryDefault;
                break;
            // Any AuthMode value not listed above falls back to integrated Windows security, the
            // same as AuthMode.Windows.
            default:
                sqlBuilder.IntegratedSecurity = true;
                break;
        }

        var connStr = sqlBuilder.ConnectionString;
        // For Entra modes the builder's text is searched, case-insensitively, for the
        // authentication name; only when it appears nowhere is ";Authentication=<name>" appended
        // after trimming trailing semicolons, e.g. "...;Encrypt=True;" becomes
        // "...;Encrypt=True;Authentication=Active Directory Default".
        if (usesEntraAuth)
        {
            // Inside this branch the only mode left for the default arm is EntraDefault, because
            // usesEntraAuth admits just the three Entra modes.
            var authName = Auth switch
            {
                AuthMode.EntraPassword => "Active Directory Password",
                AuthMode.EntraIntegrated => "Active Directory Integrated",
                _ => "Active Directory Default"
            };
            if (connStr.IndexOf(authName, StringComparison.OrdinalIgnoreCase) < 0)
                connStr = connStr.TrimEnd(';') + ";Authentication=" + authName;
        }

        return connStr;
    }

    /// <summary>Applies the connect timeout and network protocol from the compare options.</summary>
    public void ApplyTransportSettings(CompareOptions options)
    {
        // An options timeout of zero or less becomes 30, while a blank protocol leaves the current
        // NetworkProtocol as it is.
        ArgumentNullException.ThrowIfNull(options);
        ConnectionTimeout = options.ConnectionTimeout > 0 ? options.ConnectionTimeout : 30;
        if (!string.IsNullOrWhiteSpace(options.NetworkProtocol))
            NetworkProtocol = options.NetworkProtocol;
    }

    /// <summary>
    /// Sets the TLS certificate host name for Azure SQL endpoints.
    /// </summary>
    private static void ApplyAzureHostName(
        Microsoft.Data.SqlClient.SqlConnectionStringBuilder builder,
        string instance)
    {
        // Keeps the text before the first comma, trims it and drops a leading "tcp:" in any case;
        // "tcp:myserver.database.windows.net,1433" becomes "myserver.database.windows.net", which
        // ends with a listed suffix and so becomes HostNameInCertificate.
        var host = (instance ?? "").Split(',')[0].Trim();
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            host = host["tcp:".Length..];
        // Hosts ending in none of these four suffixes leave HostNameInCertificate unset.
        if (host.EndsWith(".database.windows.net", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".database.azure.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".database.chinacloudapi.cn", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".database.usgovcloudapi.net", StringComparison.OrdinalIgnoreCase))
        {
            builder.HostNameInCertificate = host;
        }
    }

    /// <summary>
    /// Adds the SqlClient protocol prefix (np:/lpc:) for Named Pipes or Shared Memory.
    /// </summary>
    private static string PrefixProtocol(string? dataSource, string? protocol)
    {
        var ds = dataSource ?? "";
        // A data source that already names tcp:, np: or lpc: is returned unchanged, so the
        // configured protocol can never add a second prefix.
        if (ds.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)
            || ds.StartsWith("np:", StringComparison.OrdinalIgnoreCase)
            || ds.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase))
            return ds;

        // A null protocol counts as TcpIp; names match without regard to case, with or without the
        // space, and anything other than the two pipe and memory spellings, TcpIp included, gets
        // no prefix.
        var p = (protocol ?? "TcpIp").Trim();
        if (p.Equals("NamedPipes", StringComparison.OrdinalIgnoreCase) ||
            p.Equals("Named Pipes", StringComparison.OrdinalIgnoreCase))
            return "np:" + ds;
        if (p.Equals("SharedMemory", StringComparison.OrdinalIgnoreCase) ||
            p.Equals("Shared Memory", StringComparison.OrdinalIgnoreCase))
            return "lpc:" + ds;
        return ds;
    }
}

/// <summary>Saved comparison profile.</summary>
public sealed class CompareProject
{
    public string Name { get; set; } = "";
    public DateTime SavedUtc { get; set; }

    public ConnectionInfo Source { get; set; } = new();
    public ConnectionInfo Target { get; set; } = new();

    public List<string> TargetDatabases { get; set; } = new();
    public string DestinationListFile { get; set; } = "";
    public CompareMode Mode { get; set; }

    public CompareOptions Options { get; set; } = new();

    /// <summary>Optional DPAPI passwords (Windows only); empty = do not store plaintext in project file.</summary>
    public string? SourcePasswordProtectedBase64 { get; set; }
    public string? TargetPasswordProtectedBase64 { get; set; }
}

public sealed class CompareSummary
{
    public string Database { get; set; } = "";
    public string TargetDatabase { get; set; } = "";
    public int DifferenceCount { get; set; }
    public int AutoScripts { get; set; }
    public int ManualScripts { get; set; }
    public string? ScriptFolder { get; set; }
    public string? ReportPath { get; set; }

    /// <summary>Flattened objects for GUI schema browser.</summary>
    public List<DifferenceItem> Differences { get; set; } = new();
    public bool Applied { get; set; }
    /// <summary>
    /// AppliedRun in CompareResult tests for the literal "NothingToApply", so the status strings
    /// written here have to match it exactly.
    /// </summary>
    public string ApplyStatus { get; set; } = "Skipped";
    public int AppliedCount { get; set; }
    public int FailedCount { get; set; }
    public List<DeployFailure> FailedScripts { get; set; } = new();
    public string VerifyStatus { get; set; } = "NotVerified";
    /// <summary>-1 = not checked; otherwise count still different after apply/verify.</summary>
    public int RemainingDiffs { get; set; } = -1;
}

/// <summary>Script that failed during deploy, with its error.</summary>
public sealed class DeployFailure
{
    public string FileName { get; set; } = "";
    public string Error { get; set; } = "";
}

public sealed class CompareResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? RunFolder { get; set; }
    public string? ReportPath { get; set; }
    public string? ManifestPath { get; set; }
    public DeployEndpoint? SourceEndpoint { get; set; }
    public DeployEndpoint? TargetEndpoint { get; set; }
    /// <summary>
    /// True when any summary was applied or had nothing to apply.
    /// </summary>
    public bool AppliedRun => Summaries.Any(s => s.Applied || s.ApplyStatus == "NothingToApply");
    public string Log { get; set; } = "";
    /// <summary>
    /// Nullable, yet starts as an empty string rather than null.
    /// </summary>
    public string? CombinedScriptPreview { get; set; } = "";
    public List<VelreRo.SchemaCompare.Engine.Core.Compatibility.CompatibilityHit> CompatibilityHits { get; set; } = new();
    public List<string> TargetDatabasesCompared { get; set; } = new();
    public List<CompareSummary> Summaries { get; set; } = new();
    public List<DifferenceItem> AllDifferences { get; set; } = new();

    /// <summary>Compact matched/mismatched report grouped by database.</summary>
    public ComparisonReport? ComparisonReport { get; set; }
}

/// <summary>Serializable result for import into VelreRo Schema Compare GUI.</summary>
public sealed class GuiExportPayload
{
    public List<CompareSummaryDto> Summaries { get; set; } = new();
    public string? ReportPath { get; set; }
    public string? RunFolder { get; set; }
    public string? ManifestPath { get; set; }
}

/// <summary>
/// Mirrors CompareSummary, but its strings and failure list have no defaults, so JSON that omits
/// them leaves null instead of "Skipped" or "NotVerified"; RemainingDiffs keeps -1 when absent.
/// </summary>
public sealed class CompareSummaryDto
{
    public string? Database { get; set; }
    public string? TargetDatabase { get; set; }
    public int DifferenceCount { get; set; }
    public int AutoScripts { get; set; }
    public int ManualScripts { get; set; }
    public string? ScriptFolder { get; set; }
    public string? ReportPath { get; set; }
    public bool Applied { get; set; }
    public string? ApplyStatus { get; set; }
    public int AppliedCount { get; set; }
    public int FailedCount { get; set; }
    public List<DeployFailure>? FailedScripts { get; set; }
    public string? VerifyStatus { get; set; }
    public List<DifferenceItem> Differences { get; set; } = new();
    public int RemainingDiffs { get; set; } = -1;
}

/// <summary>Compare, script and deploy settings for one run; saved as JSON in a CompareProject.</summary>
public sealed class CompareOptions
{
    /// <summary>
    /// The only option that starts true; ConnectionTimeout 30 and NetworkProtocol "TcpIp" match the
    /// ConnectionInfo defaults that ApplyTransportSettings overwrites.
    /// </summary>
    public bool GenerateSyncScript { get; set; } = true;
    public bool Apply { get; set; }
    public bool WrapInTransaction { get; set; }
    public bool AllowNonTransactionalApply { get; set; }
    public bool BackupBeforeDeploy { get; set; }
    public bool BackupCopyOnly { get; set; }
    public bool IncludeDrops { get; set; }
    public bool IncludeSecurityPrincipals { get; set; }
    public List<string> IncludeObjectTypes { get; set; } = new();
    public string ExcludeSchemas { get; set; } = "";
    public string ExcludeNamePatterns { get; set; } = "";
    public string IgnoreFlags { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string OutputPath { get; set; } = "";
    public string BackupDirectory { get; set; } = "";
    public string NetworkProtocol { get; set; } = "TcpIp";
    public int ConnectionTimeout { get; set; } = 30;
}

/// <summary>One difference, flattened for the GUI schema browser and the JSON result.</summary>
public sealed class DifferenceItem
{
    public string Database { get; set; } = "";
    public string ObjectType { get; set; } = "";
    public string ObjectName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Details { get; set; } = "";
    public string Risk { get; set; } = "";
    public string RiskNote { get; set; } = "";

    /// <summary>Derived from Status; Ignored rows are the only ones that are not material.</summary>
    public DiffKind Kind => Status switch
    {
        ComparisonMatchStatus.MissingInTarget => DiffKind.Add,
        ComparisonMatchStatus.DefinitionMismatch => DiffKind.Update,
        ComparisonMatchStatus.ExtraInTarget => DiffKind.Extra,
        "Ignored" => DiffKind.Ignored,
        _ => DiffKind.Other
    };
}
