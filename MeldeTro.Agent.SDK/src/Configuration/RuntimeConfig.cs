using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// Runtime configuration for the extension.
/// </summary>
public class RuntimeConfig
{
    /// <summary>
    /// Gets or sets the runtime type.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "dotnet";

    /// <summary>
    /// Gets or sets the minimum runtime version.
    /// </summary>
    [JsonPropertyName("minVersion")]
    public string MinVersion { get; set; } = "10.0";

    /// <summary>
    /// Gets or sets the entry point DLL path.
    /// </summary>
    [JsonPropertyName("entryPoint")]
    public string EntryPoint { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the command-line arguments.
    /// Supports the {corePipeName} placeholder.
    /// </summary>
    [JsonPropertyName("arguments")]
    public string Arguments { get; set; } = "--pipe {corePipeName}";

    /// <summary>
    /// Gets or sets the working directory.
    /// </summary>
    [JsonPropertyName("workingDirectory")]
    public string WorkingDirectory { get; set; } = ".";

    /// <summary>
    /// Gets or sets the user context.
    /// </summary>
    [JsonPropertyName("runAs")]
    public string RunAs { get; set; } = "LocalSystem";
}
