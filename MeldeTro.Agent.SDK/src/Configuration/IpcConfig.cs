using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Configuration;

/// <summary>
/// IPC configuration for communication with Core.
/// </summary>
public class IpcConfig
{
    /// <summary>
    /// Gets or sets the IPC protocol.
    /// </summary>
    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "named-pipes";

    /// <summary>
    /// Gets or sets the IPC contract version.
    /// </summary>
    [JsonPropertyName("contractVersion")]
    public string ContractVersion { get; set; } = "1.0";

    /// <summary>
    /// Gets or sets the actions that this extension can send to Core.
    /// </summary>
    [JsonPropertyName("incoming")]
    public List<string> IncomingActions { get; set; } = new();

    /// <summary>
    /// Gets or sets the actions that this extension receives from Core.
    /// </summary>
    [JsonPropertyName("outgoing")]
    public List<string> OutgoingActions { get; set; } = new();

    /// <summary>
    /// Gets or sets whether direct WebSocket connection to server is needed.
    /// </summary>
    [JsonPropertyName("directWebSocket")]
    public bool DirectWebSocket { get; set; }
}
