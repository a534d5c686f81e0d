namespace MeldeTro.Contracts.Extensions;

/// <summary>
/// One extension the server assigns to the agent.
/// </summary>
public class ExtensionCatalogEntryDto
{
    public string ExtensionId { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;

    /// <summary>
    /// The platforms the extension runs on, e.g. "windows,linux".
    /// </summary>
    public string Platforms { get; set; } = string.Empty;
}
