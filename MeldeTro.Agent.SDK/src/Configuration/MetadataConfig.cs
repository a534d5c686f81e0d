using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Metadata configuration for display and categorization.
/// </summary>
public class MetadataConfig
{
    /// <summary>
    /// Gets or sets an optional icon identifier.
    /// </summary>
    [JsonPropertyName("icon")]
    public string? Icon { get; set; }

    /// <summary>
    /// Gets or sets the extension category.
    /// </summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets additional tags for categorization.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    /// <summary>
    /// Gets or sets the license type.
    /// </summary>
    [JsonPropertyName("license")]
    public string License { get; set; } = "Proprietary";
}
