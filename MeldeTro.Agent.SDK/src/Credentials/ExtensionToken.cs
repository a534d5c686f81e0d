#pragma warning disable CS1591

namespace MeldeTro.Agent.SDK.Credentials;

/// <summary>
/// Extension authentication token embedded in the private key hash.
/// </summary>
public class ExtensionToken
{
    /// <summary>
    /// Unique token identifier for audit logging.
    /// </summary>
    public string TokenId { get; init; } = string.Empty;

    /// <summary>
    /// Core session identifier (changes each Core restart).
    /// </summary>
    public string SessionId { get; init; } = string.Empty;

    /// <summary>
    /// Extension identifier this token was issued for.
    /// </summary>
    public string ExtensionId { get; init; } = string.Empty;

    /// <summary>
    /// Scope of access (e.g., "credentials:read").
    /// </summary>
    public string Scope { get; init; } = string.Empty;

    /// <summary>
    /// Core API key (decrypted from key hash).
    /// </summary>
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>
    /// When the token was issued.
    /// </summary>
    public DateTime IssuedAt { get; init; }

    /// <summary>
    /// When the token expires (Core session end).
    /// </summary>
    public DateTime ExpiresAt { get; init; }
}
