namespace MeldeTro.Agent.Core.Configuration;

/// <summary>
/// The agent identity Core holds in memory: written by registration, read by every server request.
/// </summary>
public class CoreState
{
    /// <summary>
    /// Gets or sets the agent id the server issued (Guid.Empty until registered).
    /// </summary>
    public Guid AgentId { get; set; }

    /// <summary>
    /// Gets or sets the API key sent as X-Api-Key.
    /// </summary>
    public string? ApiKey { get; set; }
}
