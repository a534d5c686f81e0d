using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Dependency on another extension.
/// </summary>
public class DependencyConfig
{
    /// <summary>
    /// Gets or sets the dependency extension ID.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the required version range.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "*";
}
