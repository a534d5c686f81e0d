namespace MeldeTro.Agent.SDK.Abstractions;

/// <summary>
/// Health status levels for extensions.
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// Health status is unknown (not yet checked or unable to determine).
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Extension is healthy and functioning normally.
    /// </summary>
    Healthy = 1,

    /// <summary>
    /// Extension is functional but with reduced performance or some issues.
    /// </summary>
    Degraded = 2,

    /// <summary>
    /// Extension is not functioning properly and may require attention.
    /// </summary>
    Unhealthy = 3
}
