namespace VelreRo.SchemaCompare.Services;

/// <summary>
/// One auto-apply attempt with the data needed to roll it back.
/// </summary>
public sealed class DeployHistoryAction
{
    /// <summary>
    /// Execution order of the script, copied from the deploy file so rollback can walk actions in
    /// reverse.
    /// </summary>
    public int Order { get; set; }
    public string FileName { get; set; } = "";
    public string Object { get; set; } = "";
    public string Purpose { get; set; } = "";
    public bool Applied { get; set; }
    public string? Error { get; set; }

    /// <summary>True when the object existed on target BEFORE this application (alter/drop path).</summary>
    public bool ExistedOnTarget { get; set; }

    /// <summary>Target definition captured before apply.</summary>
    public string? PriorCreateDdl { get; set; }

    /// <summary>
    /// When false, RollbackSql is not meant to be run automatically and RollbackNote gives the
    /// reason.
    /// </summary>
    public bool CanAutoRollback { get; set; }

    public RollbackKind RollbackKind { get; set; }
    public string? RollbackSql { get; set; }

    /// <summary>Explanation of why rollback is manual when CanAutoRollback is false.</summary>
    public string? RollbackNote { get; set; }

    public DeployHistoryAction()
    {
    }
}
