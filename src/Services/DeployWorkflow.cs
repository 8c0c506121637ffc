/*
 * Plain data holders for one database's deploy scripts, split into an auto-deploy list and a
 * manual list, each file keeping its text, order, purpose and object name.
 */
using Microsoft.Data.SqlClient;
using VelreRo.SchemaCompare.Engine.Core.Differences;

namespace VelreRo.SchemaCompare.Services;

public sealed class DeployDatabaseScript
{
    public string Database { get; set; } = "";
    public string Folder { get; set; } = "";
    public string AutoDeployText { get; set; } = "";
    public int AutoFileCount { get; set; }
    /// <summary>
    /// Get-only, so callers add to this list rather than replace it.
    /// </summary>
    public List<DeployAutoFile> AutoFiles { get; } = [];
    public List<DeployManualFile> ManualFiles { get; } = [];
}

public sealed class DeployAutoFile
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// Defaults to 999 when no order is assigned to the file.
    /// </summary>
    public int Order { get; set; } = 999;
    public string Purpose { get; set; } = "";
    public string ObjectName { get; set; } = "";
}

public sealed class DeployManualFile
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string Content { get; set; } = "";
    public int Order { get; set; } = 999;
    public string Purpose { get; set; } = "";
    public string ObjectName { get; set; } = "";
}
