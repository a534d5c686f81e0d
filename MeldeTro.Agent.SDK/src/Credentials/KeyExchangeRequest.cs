namespace MeldeTro.Agent.SDK.Credentials;

/// <summary>
/// Payload of "credential.key-exchange": the extension asks Core for its encryption key.
/// </summary>
public class KeyExchangeRequest
{
    /// <summary>
    /// Gets or sets the extension identifier.
    /// </summary>
    public string ExtensionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the extension's process id, checked against the process Core started.
    /// </summary>
    public int ProcessId { get; set; }

    /// <summary>
    /// Gets or sets the credential protocol version.
    /// </summary>
    public string ProtocolVersion { get; set; } = "1.0";
}
