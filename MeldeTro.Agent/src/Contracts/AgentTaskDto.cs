namespace MeldeTro.Contracts.Tasks;

/// <summary>
/// A script task the server hands to the agent.
/// </summary>
public class AgentTaskDto
{
    public Guid ExecutionId { get; set; }
    public string PackageName { get; set; } = string.Empty;

    /// <summary>
    /// "powershell", "batch" or "python".
    /// </summary>
    public string ScriptType { get; set; } = string.Empty;

    public string ScriptContent { get; set; } = string.Empty;
    public string? Parameters { get; set; }
    public int TimeoutSeconds { get; set; } = 300;
}
