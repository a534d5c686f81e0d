using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Lifecycle configuration for extension process management.
/// </summary>
public class LifecycleConfig
{
    /// <summary>
    /// Gets or sets the lifecycle mode.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "always-on";

    /// <summary>
    /// Gets or sets the events that trigger process start.
    /// </summary>
    [JsonPropertyName("startTriggers")]
    public List<string> StartTriggers { get; set; } = new();

    /// <summary>
    /// Gets or sets the idle timeout in seconds.
    /// </summary>
    [JsonPropertyName("idleTimeout")]
    public int IdleTimeoutSeconds { get; set; }

    /// <summary>
    /// Gets or sets whether to keep the process alive.
    /// </summary>
    [JsonPropertyName("keepAlive")]
    public bool KeepAlive { get; set; } = true;
}
