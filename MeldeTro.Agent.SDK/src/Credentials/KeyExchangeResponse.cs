namespace MeldeTro.Agent.SDK.Credentials;

/// <summary>
/// Core's answer to "credential.key-exchange".
/// </summary>
public class KeyExchangeResponse
{
    /// <summary>
    /// Gets or sets the extension's key, protected with DPAPI for the machine.
    /// </summary>
    public byte[] EncryptedKey { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Gets or sets Core's session identifier.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the server URL.
    /// </summary>
    public string ServerUrl { get; set; } = string.Empty;
}
