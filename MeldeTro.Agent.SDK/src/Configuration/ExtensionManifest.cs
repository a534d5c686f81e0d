using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// The extension.json document that describes an extension.
/// </summary>
public class ExtensionManifest
{
    /// <summary>
    /// Gets or sets the extension identifier.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the extension version.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the runtime configuration.
    /// </summary>
    [JsonPropertyName("runtime")]
    public RuntimeConfig Runtime { get; set; } = new();

    /// <summary>
    /// Gets or sets the lifecycle configuration.
    /// </summary>
    [JsonPropertyName("lifecycle")]
    public LifecycleConfig Lifecycle { get; set; } = new();

    /// <summary>
    /// Gets or sets the health configuration.
    /// </summary>
    [JsonPropertyName("health")]
    public HealthConfig Health { get; set; } = new();

    /// <summary>
    /// Gets or sets the compatibility configuration.
    /// </summary>
    [JsonPropertyName("compatibility")]
    public CompatibilityConfig Compatibility { get; set; } = new();

    /// <summary>
    /// Gets or sets the IPC configuration.
    /// </summary>
    [JsonPropertyName("ipc")]
    public IpcConfig Ipc { get; set; } = new();

    /// <summary>
    /// Gets or sets the resource limits.
    /// </summary>
    [JsonPropertyName("resources")]
    public ResourceConfig Resources { get; set; } = new();

    /// <summary>
    /// Gets or sets the metadata.
    /// </summary>
    [JsonPropertyName("metadata")]
    public MetadataConfig Metadata { get; set; } = new();

    /// <summary>
    /// Gets or sets the extensions this one depends on.
    /// </summary>
    [JsonPropertyName("dependencies")]
    public List<DependencyConfig> Dependencies { get; set; } = new();

    /// <summary>
    /// Loads a manifest from an extension.json file.
    /// </summary>
    /// <param name="path">Path of the extension.json file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The manifest; a missing or unreadable file throws.</returns>
    public static async Task<ExtensionManifest> LoadAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ExtensionManifest>(stream, cancellationToken: ct)
            ?? throw new InvalidDataException($"Empty extension manifest: {path}");
    }
}
