using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Health configuration for process monitoring.
/// </summary>
public class HealthConfig
{
    /// <summary>
    /// Gets or sets the heartbeat interval in seconds.
    /// </summary>
    [JsonPropertyName("heartbeatInterval")]
    public int HeartbeatIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets the startup timeout in seconds.
    /// </summary>
    [JsonPropertyName("startupTimeout")]
    public int StartupTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Gets or sets the shutdown timeout in seconds.
    /// </summary>
    [JsonPropertyName("shutdownTimeout")]
    public int ShutdownTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets the maximum restart attempts.
    /// </summary>
    [JsonPropertyName("maxRestarts")]
    public int MaxRestarts { get; set; } = 3;

    /// <summary>
    /// Gets or sets the restart delay in seconds.
    /// </summary>
    [JsonPropertyName("restartDelay")]
    public int RestartDelaySeconds { get; set; } = 10;
}
