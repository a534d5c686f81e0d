using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Resource limit configuration.
/// </summary>
public class ResourceConfig
{
    /// <summary>
    /// Gets or sets the maximum memory usage in megabytes.
    /// </summary>
    [JsonPropertyName("maxMemoryMb")]
    public int MaxMemoryMb { get; set; } = 256;

    /// <summary>
    /// Gets or sets the maximum CPU usage percentage.
    /// </summary>
    [JsonPropertyName("maxCpuPercent")]
    public int MaxCpuPercent { get; set; } = 25;
}
