namespace MeldeTro.Agent.SDK.Credentials;

/// <summary>
/// Core's answer to "credential.request".
/// </summary>
public class CredentialResponse
{
    /// <summary>
    /// Gets or sets the <see cref="ExtensionToken"/> encrypted with the extension's key
    /// (12-byte nonce, 16-byte tag, then ciphertext; AES-GCM).
    /// </summary>
    public byte[] EncryptedToken { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Gets or sets the token identifier.
    /// </summary>
    public string TokenId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets Core's session identifier.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets when the token expires.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
}
