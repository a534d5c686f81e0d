namespace MeldeTro.Agent.Core.Credentials;

/// <summary>
/// An extension's request for its encryption key.
/// </summary>
public record KeyExchangeRequest(string ExtensionId, int ProcessId, string ProtocolVersion);

/// <summary>
/// The extension's key protected with DPAPI, with Core's session id and the server URL.
/// </summary>
public record KeyExchangeResponse(byte[] EncryptedKey, string SessionId, string ServerUrl);

/// <summary>
/// An extension's request for a token; the nonce may be used once.
/// </summary>
public class CredentialRequest
{
    /// <summary>A fresh value; a repeated nonce is refused.</summary>
    public string Nonce { get; set; } = string.Empty;
    /// <summary>The access asked for, e.g. "credentials:read".</summary>
    public string Scope { get; set; } = string.Empty;
}

/// <summary>
/// A token encrypted with the extension's derived key.
/// </summary>
public class CredentialResponse
{
    /// <summary>The ExtensionToken as nonce (12), tag (16), then AES-GCM ciphertext.</summary>
    public byte[] EncryptedToken { get; init; } = Array.Empty<byte>();
    /// <summary>The token id.</summary>
    public string TokenId { get; init; } = string.Empty;
    /// <summary>Core's session id.</summary>
    public string SessionId { get; init; } = string.Empty;
    /// <summary>When the token expires.</summary>
    public DateTime ExpiresAt { get; init; }
    /// <summary>The server URL.</summary>
    public string ServerUrl { get; init; } = string.Empty;
}

/// <summary>
/// A token Core has issued and not revoked.
/// </summary>
public record TokenInfo(string ExtensionId, DateTime ExpiresAt);

/// <summary>
/// An extension process Core started, whose key exchange must come from that process.
/// </summary>
public record ExtensionRegistration(string ExtensionId, int ProcessId, DateTime RegisteredAt);
