using System.Security.Cryptography;
using System.Text.Json;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.SDK.Credentials;

/// <summary>
/// Gets the extension's credentials from Core: a key exchange gives the extension's key, and each
/// token Core issues is decrypted with it. A token is reused until it expires.
/// </summary>
public sealed class CredentialProvider : ICredentialProvider
{
    private readonly ICoreClient _coreClient;
    private readonly string _extensionId;
    private byte[]? _key;
    private string? _serverUrl;
    private ExtensionToken? _token;

    /// <summary>
    /// Creates the provider; on "credential.key-rotated" it exchanges keys again and drops its token.
    /// </summary>
    /// <param name="coreClient">The connection to Core.</param>
    /// <param name="extensionId">The extension id the key is issued for.</param>
    public CredentialProvider(ICoreClient coreClient, string extensionId)
    {
        _coreClient = coreClient;
        _extensionId = extensionId;
        _coreClient.On(WellKnownActions.CredentialKeyRotated, async _ =>
        {
            await InitializeAsync();
            _token = null;
        });
    }

    /// <inheritdoc />
    public bool IsInitialized => _key != null;

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var response = await _coreClient.RequestAsync<KeyExchangeResponse>(WellKnownActions.CredentialKeyExchange,
            new KeyExchangeRequest { ExtensionId = _extensionId, ProcessId = Environment.ProcessId }, ct)
            ?? throw new InvalidOperationException("Empty key exchange response");
        _key = ProtectedData.Unprotect(response.EncryptedKey, null, DataProtectionScope.LocalMachine);
        _serverUrl = response.ServerUrl;
    }

    /// <inheritdoc />
    public async Task<string> GetApiKeyAsync(CancellationToken ct = default) => (await GetTokenAsync(ct)).ApiKey;

    /// <inheritdoc />
    public Task<string> GetServerUrlAsync(CancellationToken ct = default) =>
        Task.FromResult(_serverUrl ?? throw new InvalidOperationException("Credential provider not initialized"));

    /// <inheritdoc />
    public async Task<string> GetDirectConnectionTokenAsync(CancellationToken ct = default) => (await GetTokenAsync(ct)).TokenId;

    private async Task<ExtensionToken> GetTokenAsync(CancellationToken ct)
    {
        var key = _key ?? throw new InvalidOperationException("Credential provider not initialized");
        if (_token is { } current && current.ExpiresAt > DateTime.UtcNow)
        {
            return current;
        }

        var response = await _coreClient.RequestAsync<CredentialResponse>(WellKnownActions.CredentialRequest,
            new { Nonce = Guid.NewGuid().ToString("N"), Scope = "credentials:read" }, ct)
            ?? throw new InvalidOperationException("Empty credential response");

        // As Core writes it: 12-byte nonce, 16-byte tag, then the ciphertext.
        var blob = response.EncryptedToken;
        var plaintext = new byte[blob.Length - 28];
        using (var aes = new AesGcm(key, 16))
        {
            aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plaintext);
        }

        _token = JsonSerializer.Deserialize<ExtensionToken>(plaintext)
            ?? throw new InvalidDataException("Empty extension token");
        return _token;
    }
}
