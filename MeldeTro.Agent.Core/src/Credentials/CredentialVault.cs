/*
 * Keeps the agent's server URL, API key and agent ID encrypted on disk with machine-scope DPAPI,
 * and hands registered extensions short-lived tokens carrying the API key, encrypted with AES-GCM.
 * Construction loads or creates a 32-byte session key, stores it with DPAPI, and starts an hourly
 * loop that rotates the key after its lifetime and drops the old key after a transition window. An
 * extension must be registered with its process ID before HandleKeyExchange gives it an
 * HKDF-derived key. RequestToken then rejects reused nonces, records the token and encrypts it
 * under that same derived key. Each rotation sends a "credential.key-rotated" message to every
 * registered extension over IPC.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.SDK.Credentials;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.Core.Credentials;

/// <summary>
/// Secure credential storage using Windows DPAPI with session key rotation
/// and graceful transition period for in-flight requests.
/// </summary>
public class CredentialVault : IDisposable
{
    private readonly ILogger<CredentialVault> _logger;
    private readonly IIpcServer _ipcServer;
    /// <summary>
    /// Maps a token ID to its owning extension and expiry. Within this class, entries leave only
    /// through RevokeToken or RevokeAllTokensForExtension.
    /// </summary>
    private readonly ConcurrentDictionary<string, TokenInfo> _activeTokens = new();
    /// <summary>
    /// Keyed by extension ID. Registering the same ID again replaces the entry, so the latest
    /// process ID is the one HandleKeyExchange checks.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExtensionRegistration> _registeredExtensions = new();
    /// <summary>
    /// Each nonce entry is stored with Size 1, so the SizeLimit of 10000 set in the constructor
    /// bounds the cache at 10000 entries.
    /// </summary>
    private readonly MemoryCache _nonceCache;

    // Key state with transition period support
    private byte[] _currentKey = null!;
    /// <summary>
    /// These fields are assigned in LoadOrCreateSessionKey, which the constructor calls before
    /// anything else reads them.
    /// </summary>
    private string _currentSessionId = null!;
    private DateTime _currentKeyCreatedAt;

    /// <summary>
    /// The previous key and session ID are non-null only during the transition after a rotation.
    /// Both rotation call sites require them to be null first, so a pending previous key is never
    /// overwritten.
    /// </summary>
    private byte[]? _previousKey;
    private string? _previousSessionId;
    /// <summary>
    /// Marks the start of the transition. The previous key is cleared once this time plus
    /// _transitionPeriod (24 hours) is in the past.
    /// </summary>
    private DateTime _rotationStartedAt;

    // Configuration
    private readonly TimeSpan _transitionPeriod = TimeSpan.FromHours(24);
    /// <summary>
    /// The current key is rotated once it is older than 30 days, and only when no previous key is
    /// pending. Example: a key created on day 0 rotates at the first hourly check after day 30.
    /// </summary>
    private readonly TimeSpan _keyLifetime = TimeSpan.FromDays(30);

    private readonly string _credentialsPath;
    private readonly string _sessionKeyPath;
    /// <summary>
    /// Serializes the hourly check-and-rotate step in CheckAndRotateKeyPeriodicallyAsync.
    /// </summary>
    private readonly SemaphoreSlim _rotationLock = new(1, 1);
    /// <summary>
    /// Cancelled in Dispose to stop the periodic rotation loop.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();

    // In-memory credentials
    private string? _serverUrl;
    private string? _apiKey;
    /// <summary>
    /// Guid.Empty means no agent ID is set; GetAgentId and TryGetAgentId both rely on that.
    /// </summary>
    private Guid _agentId;

    public CredentialVault(ILogger<CredentialVault> logger, IIpcServer ipcServer)
    {
        _logger = logger;
        _ipcServer = ipcServer;
        _nonceCache = new MemoryCache(new MemoryCacheOptions { SizeLimit = 10000 });

        // The data directory sits under the machine-wide common application data folder.
        // CreateDirectory does nothing if the directory already exists.
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DORVOLOR", "MeldeTro", "Agent");
        Directory.CreateDirectory(dataDir);

        _credentialsPath = Path.Combine(dataDir, "credentials.dat");
        _sessionKeyPath = Path.Combine(dataDir, "session-key.dat");

        // Must run before the loop starts, so the loop's first check sees the loaded or generated
        // key state.
        LoadOrCreateSessionKey();
        // The returned task is discarded, so the loop runs in the background until _shutdownCts is
        // cancelled.
        _ = CheckAndRotateKeyPeriodicallyAsync(_shutdownCts.Token);
    }

    /// <summary>
    /// An 8-character hex ID taken from a GUID. It changes on every rotation.
    /// </summary>
    public string CurrentSessionId => _currentSessionId;

    /// <summary>
    /// Replaces the in-memory values and rewrites the credentials file at once, overwriting any
    /// earlier file.
    /// </summary>
    public void Initialize(string serverUrl, string apiKey, Guid agentId)
    {
        _serverUrl = serverUrl;
        _apiKey = apiKey;
        _agentId = agentId;
        SaveCredentials();
        _logger.LogInformation("Credential vault initialized for server {ServerUrl}, agent {AgentId}",
            serverUrl, agentId);
    }

    /// <summary>
    /// Returns false when the file is missing, when DPAPI or JSON fails (the failure is logged), or
    /// when deserialization yields null. In all of these cases the in-memory values are left
    /// unchanged.
    /// </summary>
    public bool LoadCredentials()
    {
        if (!File.Exists(_credentialsPath)) return false;
        try
        {
            var encryptedData = File.ReadAllBytes(_credentialsPath);
            var decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
            var credentials = JsonSerializer.Deserialize<StoredCredentials>(decryptedData);
            if (credentials != null)
            {
                _serverUrl = credentials.ServerUrl;
                _apiKey = credentials.ApiKey;
                _agentId = credentials.AgentId;
                return true;
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to load credentials from storage"); }
        return false;
    }

    public string GetServerUrl() => _serverUrl ?? throw new InvalidOperationException("Credentials not initialized");
    /// <summary>
    /// Completes synchronously and throws the same exception as GetServerUrl when no API key has
    /// been set.
    /// </summary>
    public Task<string> GetApiKeyAsync(CancellationToken ct = default) =>
        Task.FromResult(_apiKey ?? throw new InvalidOperationException("Credentials not initialized"));

    public Guid GetAgentId()
    {
        if (_agentId == Guid.Empty) throw new InvalidOperationException("AgentId not initialized");
        return _agentId;
    }

    public bool TryGetAgentId(out Guid agentId)
    {
        agentId = _agentId;
        return _agentId != Guid.Empty;
    }

    /// <summary>
    /// Records the process ID that a later HandleKeyExchange must match.
    /// </summary>
    public void RegisterExtension(string extensionId, int processId)
    {
        _registeredExtensions[extensionId] = new ExtensionRegistration(extensionId, processId, DateTime.UtcNow);
        _logger.LogDebug("Registered extension {ExtensionId} (PID: {Pid}) for credential notifications",
            extensionId, processId);
    }

    /// <summary>
    /// Revokes the extension's tokens only when it was actually registered; an unknown ID does
    /// nothing.
    /// </summary>
    public void UnregisterExtension(string extensionId)
    {
        if (_registeredExtensions.TryRemove(extensionId, out _))
        {
            RevokeAllTokensForExtension(extensionId);
            _logger.LogDebug("Unregistered extension {ExtensionId}", extensionId);
        }
    }

    /// <summary>
    /// Succeeds only for a registered extension whose request carries the same process ID that was
    /// registered. The derived key is always built from the current session key.
    /// </summary>
    public KeyExchangeResponse HandleKeyExchange(KeyExchangeRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ExtensionId))
        {
            throw new ArgumentException("ExtensionId is required");
        }

        // Verify the extension is registered and the process ID matches (prevents impersonation)
        if (!_registeredExtensions.TryGetValue(request.ExtensionId, out var registration) ||
            registration.ProcessId != request.ProcessId)
        {
            // For an unregistered extension, registration is null here, so the expected process ID
            // is logged as null.
            _logger.LogWarning(
                "Key exchange rejected: ProcessId mismatch for {ExtensionId}. Expected {Expected}, got {Actual}",
                request.ExtensionId, registration?.ProcessId, request.ProcessId);
            throw new System.Security.SecurityException("Process ID mismatch - extension may be impersonated");
        }

        var exchangeKey = DeriveExtensionKey(request.ExtensionId, requestedSessionId: null);
        // The raw key is wrapped with machine-scope DPAPI for transport and then zeroed. The
        // session ID is returned alongside it so the extension knows which key version it holds.
        var encryptedKey = ProtectedData.Protect(exchangeKey, null, DataProtectionScope.LocalMachine);
        CryptographicOperations.ZeroMemory(exchangeKey);

        _logger.LogDebug("Issued encryption key to extension {ExtensionId}", request.ExtensionId);
        return new KeyExchangeResponse(encryptedKey, _currentSessionId, _serverUrl ?? string.Empty);
    }

    public CredentialResponse RequestToken(string extensionId, CredentialRequest request)
    {
        // Prefixing the nonce keeps nonce entries in their own namespace within the cache.
        var nonceKey = $"nonce:{request.Nonce}";
        if (_nonceCache.TryGetValue(nonceKey, out _))
            throw new System.Security.SecurityException($"Nonce already used: {request.Nonce}");

        // The nonce is recorded before the token is built. A repeat of the same nonce within ten
        // minutes therefore throws, even if this first call fails further on.
        _nonceCache.Set(nonceKey, extensionId, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10), Size = 1
        });

        // The token is valid for five minutes and embeds the API key. If credentials were never
        // initialized, the throw happens after the nonce has already been recorded.
        var token = new ExtensionToken
        {
            TokenId = Guid.NewGuid().ToString("N"),
            SessionId = _currentSessionId,
            ExtensionId = extensionId,
            Scope = request.Scope,
            IssuedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMinutes(5),
            ApiKey = _apiKey ?? throw new InvalidOperationException("Credentials not initialized")
        };

        // Tracking the token ID lets RevokeToken and RevokeAllTokensForExtension drop it later.
        _activeTokens[token.TokenId] = new TokenInfo(extensionId, token.ExpiresAt);

        // Encrypt with the extension's derived key
        var encryptedForExtension = EncryptTokenForExtension(token, extensionId);

        // The response repeats the current session ID so the extension can choose the matching
        // derived key to decrypt.
        return new CredentialResponse
        {
            EncryptedToken = encryptedForExtension,
            TokenId = token.TokenId,
            SessionId = _currentSessionId,
            ExpiresAt = token.ExpiresAt,
            ServerUrl = _serverUrl ?? string.Empty
        };
    }

    public void RevokeToken(string tokenId) => _activeTokens.TryRemove(tokenId, out _);

    public void RevokeAllTokensForExtension(string extensionId)
    {
        // The matching IDs are copied into a list first, so removals do not run while the
        // dictionary is being enumerated.
        var tokensToRemove = _activeTokens.Where(kvp => kvp.Value.ExtensionId == extensionId).Select(kvp => kvp.Key).ToList();
        foreach (var tokenId in tokensToRemove) _activeTokens.TryRemove(tokenId, out _);
    }

    // =========================================================================
    // Key Derivation (with graceful transition support)
    // =========================================================================

    /// <summary>
    /// Derives a key for an extension. During key rotation, explicitly specify
    /// which session key to use via sessionId parameter.
    /// </summary>
    public byte[] DeriveExtensionKey(string extensionId, string? requestedSessionId = null)
    {
        // The previous key is used only when the caller names the previous session ID and that key
        // still exists. Any other value, including null or an unknown ID, falls back to the
        // current key. Example: once the transition ends, asking for the old ID quietly yields the
        // current key.
        if (requestedSessionId != null && requestedSessionId == _previousSessionId && _previousKey != null)
        {
            _logger.LogDebug("Deriving key using previous session {SessionId} for {ExtensionId}", 
                _previousSessionId, extensionId);
            return DeriveKeyFromBase(_previousKey, extensionId, _previousSessionId);
        }
        
        return DeriveKeyFromBase(_currentKey, extensionId, _currentSessionId);
    }

    private byte[] DeriveKeyFromBase(byte[] baseKey, string extensionId, string sessionId)
    {
        // The extension ID is bound into HKDF's info and the session ID into its salt. A different
        // extension or a different session therefore yields an unrelated 32-byte key from the same
        // base key.
        var context = System.Text.Encoding.UTF8.GetBytes($"meldetro-extension-token:{extensionId}");
        var sessionInfo = System.Text.Encoding.UTF8.GetBytes(sessionId);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, baseKey, 32, sessionInfo, context);
    }

    public byte[] EncryptTokenForExtension(ExtensionToken token, string extensionId)
    {
        // No session ID is passed, so tokens are always encrypted under the current session's
        // derived key.
        var key = DeriveExtensionKey(extensionId);
        try
        {
            return EncryptWithAesGcm(token, key);
        }
        finally
        {
            // The derived key is zeroed even if encryption throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private byte[] EncryptWithAesGcm(ExtensionToken token, byte[] key)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(token);
        // A fresh random 12-byte nonce is used for each call, so the same key is never used twice
        // with the same nonce in practice.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];

        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // Layout: nonce at bytes 0–11, tag at 12–27, ciphertext from 28. Example: 100 bytes of
        // token JSON give a 128-byte result.
        var result = new byte[12 + 16 + ciphertext.Length];
        nonce.CopyTo(result, 0);
        tag.CopyTo(result, 12);
        ciphertext.CopyTo(result, 28);
        return result;
    }

    // =========================================================================
    // Session Key Management with Graceful Rotation
    // =========================================================================

    private void LoadOrCreateSessionKey()
    {
        try
        {
            if (File.Exists(_sessionKeyPath))
            {
                var encryptedData = File.ReadAllBytes(_sessionKeyPath);
                var decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
                var store = JsonSerializer.Deserialize<SessionKeyStore>(decryptedData)!;

                _currentKey = store.CurrentKey;
                _currentSessionId = store.CurrentSessionId;
                _currentKeyCreatedAt = store.CurrentKeyCreatedAt;
                _previousKey = store.PreviousKey;
                _previousSessionId = store.PreviousSessionId;
                _rotationStartedAt = store.RotationStartedAt;

                // Check if current key needs rotation (expired)
                if (store.CurrentKeyCreatedAt < DateTime.UtcNow.Add(-_keyLifetime) && _previousKey == null)
                {
                    _logger.LogInformation("Session key expired, initiating graceful rotation...");
                    InitiateGracefulRotation();
                }
                else if (_previousKey != null &&
                         _rotationStartedAt.Add(_transitionPeriod) < DateTime.UtcNow)
                {
                    _logger.LogInformation("Transition period complete, clearing old key");
                    ClearPreviousKey();
                }
                else
                {
                    _logger.LogDebug("Loaded session key (ID: {SessionId})", _currentSessionId);
                }

                // Returning here skips the new-key generation below.
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a DPAPI, JSON or file error, falls through to generating a
            // fresh key. SaveSessionKeyStore then overwrites the stored keys, so extensions
            // holding older keys must exchange again.
            _logger.LogWarning(ex, "Failed to load session key, generating new one");
        }

        // First run - generate new session key
        _currentKey = RandomNumberGenerator.GetBytes(32);
        // The session ID is the first 8 hex characters of a new GUID.
        _currentSessionId = Guid.NewGuid().ToString("N")[..8];
        _currentKeyCreatedAt = DateTime.UtcNow;

        SaveSessionKeyStore();
        _logger.LogInformation("Generated new session key (ID: {SessionId})", _currentSessionId);
    }

    private void InitiateGracefulRotation()
    {
        // Move current to previous
        _previousKey = _currentKey;
        // The outgoing key becomes the previous key, so DeriveExtensionKey can still serve it by
        // session ID for 24 hours.
        _previousSessionId = _currentSessionId;
        _rotationStartedAt = DateTime.UtcNow;

        // Generate new current key
        _currentKey = RandomNumberGenerator.GetBytes(32);
        _currentSessionId = Guid.NewGuid().ToString("N")[..8];
        _currentKeyCreatedAt = DateTime.UtcNow;

        // Persisting before notifying means a restart during the transition still loads both keys.
        SaveSessionKeyStore();

        _logger.LogInformation(
            "Session key rotated: new={NewId}, old={OldId} (valid for {Hours}h transition)",
            _currentSessionId, _previousSessionId, _transitionPeriod.TotalHours);

        // Notify all connected extensions to fetch the new key
        _ = PushNewKeysToExtensionsAsync();
    }

    private async Task PushNewKeysToExtensionsAsync()
    {
        var failures = new List<(string extensionId, Exception error)>();
        var successCount = 0;

        // Each extension is notified in turn. A failed send is logged and collected without
        // stopping the rest.
        foreach (var extensionId in _registeredExtensions.Keys)
        {
            try
            {
                await _ipcServer.SendMessageAsync(
                    extensionId,
                    new IpcMessage
                    {
                        Action = "credential.key-rotated",
                        Payload = JsonSerializer.SerializeToElement(new { sessionId = _currentSessionId, graceUntil = _rotationStartedAt.Add(_transitionPeriod) })
                    },
                    CancellationToken.None);
                _logger.LogDebug("Notified extension {ExtensionId} of key rotation", extensionId);
                successCount++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to notify extension {ExtensionId} of key rotation", extensionId);
                failures.Add((extensionId, ex));
            }
        }

        // When no extensions are registered, neither summary message is logged.
        if (failures.Count > 0)
        {
            _logger.LogWarning(
                "Key rotation notification: {SuccessCount} succeeded, {FailureCount} failed. " +
                "Failed: {Failed}",
                successCount, failures.Count,
                string.Join(", ", failures.Select(f => f.extensionId)));
        }
        else if (successCount > 0)
        {
            _logger.LogInformation("Key rotation notification completed: {SuccessCount} extensions notified", successCount);
        }
    }

    private void ClearPreviousKey()
    {
        if (_previousKey != null)
        {
            // The key bytes are zeroed before the reference is dropped, and the cleared state is
            // then persisted.
            CryptographicOperations.ZeroMemory(_previousKey);
            _previousKey = null;
            _previousSessionId = null;
            SaveSessionKeyStore();
        }
    }

    private async Task CheckAndRotateKeyPeriodicallyAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The loop wakes once an hour; cancellation during the delay exits it.
                await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await _rotationLock.WaitAsync(stoppingToken);
            try
            {
                // Check if current key has expired
                if (_previousKey == null)
                {
                    // Rotation is checked only while no previous key is pending, which keeps at
                    // most two keys alive at once.
                    if (_currentKeyCreatedAt < DateTime.UtcNow.Add(-_keyLifetime))
                    {
                        InitiateGracefulRotation();
                        // Skips the transition check on this pass, because the newly set previous
                        // key cannot have expired yet.
                        continue;
                    }
                }

                // Check if transition period should end
                if (_previousKey != null &&
                    _rotationStartedAt.Add(_transitionPeriod) < DateTime.UtcNow)
                {
                    // Ends the transition. After this, a request for the old session ID falls back
                    // to the current key.
                    ClearPreviousKey();
                }
            }
            finally
            {
                _rotationLock.Release();
            }
        }
    }

    // =========================================================================
    // Persistence
    // =========================================================================

    private void SaveCredentials()
    {
        // Null values are stored as empty strings. On the next load they come back as empty
        // strings rather than null, so the "not initialized" checks no longer fire.
        var credentials = new StoredCredentials 
        { 
            ServerUrl = _serverUrl ?? "", 
            ApiKey = _apiKey ?? "", 
            AgentId = _agentId 
        };
        var json = JsonSerializer.SerializeToUtf8Bytes(credentials);
        var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine);
        // Overwrites the whole file with the DPAPI-protected JSON.
        File.WriteAllBytes(_credentialsPath, encrypted);
    }

    private void SaveSessionKeyStore()
    {
        // Both keys, their session IDs and timestamps are written together, so a reload restores
        // any transition in progress.
        var store = new SessionKeyStore
        {
            CurrentKey = _currentKey,
            CurrentSessionId = _currentSessionId,
            CurrentKeyCreatedAt = _currentKeyCreatedAt,
            PreviousKey = _previousKey,
            PreviousSessionId = _previousSessionId,
            RotationStartedAt = _rotationStartedAt
        };

        var json = JsonSerializer.SerializeToUtf8Bytes(store);
        var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(_sessionKeyPath, encrypted);
    }

    public void Dispose()
    {
        // Cancelling first stops the rotation loop; the key bytes are zeroed afterward.
        _shutdownCts.Cancel();
        _shutdownCts.Dispose();
        CryptographicOperations.ZeroMemory(_currentKey);
        if (_previousKey != null)
            CryptographicOperations.ZeroMemory(_previousKey);
        _nonceCache.Dispose();
        _rotationLock.Dispose();
    }
}
