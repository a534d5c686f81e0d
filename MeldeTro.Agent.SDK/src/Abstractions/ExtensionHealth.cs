namespace MeldeTro.Agent.SDK.Abstractions;

/// <summary>
/// Health status information for an extension.
/// </summary>
public class ExtensionHealth
{
    /// <summary>
    /// Gets or sets the health status level.
    /// </summary>
    public HealthStatus Status { get; set; }

    /// <summary>
    /// Gets or sets a human-readable status message.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets additional metrics.
    /// </summary>
    public Dictionary<string, object> Metrics { get; set; } = new();

    /// <summary>
    /// Gets or sets when the health check was performed.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Creates a healthy status.
    /// </summary>
    /// <param name="message">Optional status message.</param>
    /// <returns>Healthy status instance.</returns>
    public static ExtensionHealth Healthy(string? message = null) =>
        new() { Status = HealthStatus.Healthy, Message = message ?? "Extension is running normally" };

    /// <summary>
    /// Creates a degraded status.
    /// </summary>
    /// <param name="message">Status message explaining degradation.</param>
    /// <returns>Degraded status instance.</returns>
    public static ExtensionHealth Degraded(string message) =>
        new() { Status = HealthStatus.Degraded, Message = message };

    /// <summary>
    /// Creates an unhealthy status.
    /// </summary>
    /// <param name="message">Status message explaining the issue.</param>
    /// <returns>Unhealthy status instance.</returns>
    public static ExtensionHealth Unhealthy(string message) =>
        new() { Status = HealthStatus.Unhealthy, Message = message };
}
