using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Compatibility configuration for platform and version requirements.
/// </summary>
public class CompatibilityConfig
{
    /// <summary>
    /// Gets or sets the minimum Core version required.
    /// </summary>
    [JsonPropertyName("minCoreVersion")]
    public string MinCoreVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Gets or sets the maximum Core version supported.
    /// </summary>
    [JsonPropertyName("maxCoreVersion")]
    public string? MaxCoreVersion { get; set; }

    /// <summary>
    /// Gets or sets the supported platforms.
    /// </summary>
    [JsonPropertyName("platforms")]
    public List<string> Platforms { get; set; } = new() { "windows" };

    /// <summary>
    /// Gets or sets the supported architectures.
    /// </summary>
    [JsonPropertyName("architectures")]
    public List<string> Architectures { get; set; } = new() { "x64", "arm64" };
}
