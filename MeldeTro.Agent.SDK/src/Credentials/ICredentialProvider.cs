namespace MeldeTro.Agent.SDK.Credentials;

/// <summary>
/// Interface for credential management within extensions.
/// Provides access to API keys and connection tokens obtained from Core.
/// </summary>
public interface ICredentialProvider
{
    /// <summary>
    /// Retrieves the API key for server authentication.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The API key for the server authentication header.</returns>
    Task<string> GetApiKeyAsync(CancellationToken ct = default);

    /// <summary>
    /// Retrieves the server URL for API connections.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The server URL (e.g., "https://server.example").</returns>
    Task<string> GetServerUrlAsync(CancellationToken ct = default);

    /// <summary>
    /// Retrieves the direct connection token for server API calls.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Connection token for direct server API calls.</returns>
    Task<string> GetDirectConnectionTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Indicates whether the credential provider has been initialized.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Initializes the credential provider with Core communication.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    Task InitializeAsync(CancellationToken ct = default);
}
