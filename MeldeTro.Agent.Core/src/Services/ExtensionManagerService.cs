using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Extensions;
using MeldeTro.Agent.Core.Communication;

namespace MeldeTro.Agent.Core.Services;

/// <summary>
/// Service that manages agent extensions.
/// Handles discovery, loading, starting, and monitoring of extension modules.
/// </summary>
public class ExtensionManagerService : BackgroundService
{
    private readonly ILogger<ExtensionManagerService> _logger;
    private readonly IIpcServer _ipcServer;
    private readonly ProcessIdentityValidator _processValidator;
    private readonly CredentialVault _credentialVault;
    private readonly DataChannel _dataChannel;
    private readonly RegistrationService _registrationService;
    private readonly Guid _agentId;
    private readonly string _extensionsPath;
    private readonly ConcurrentDictionary<string, ExtensionProcess> _extensions = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastHealthCheck = new();

    public int RunningCount => _extensions.Values.Count(e => e.IsRunning);

    public ExtensionManagerService(
        ILogger<ExtensionManagerService> logger,
        IIpcServer ipcServer,
        ProcessIdentityValidator processValidator,
        CredentialVault credentialVault,
        DataChannel dataChannel,
        RegistrationService registrationService,
        Guid agentId)
    {
        _logger = logger;
        _ipcServer = ipcServer;
        _processValidator = processValidator;
        _credentialVault = credentialVault;
        _dataChannel = dataChannel;
        _registrationService = registrationService;
        _agentId = agentId;

        // Extensions are installed to ProgramData
        _extensionsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DORVOLOR", "MeldeTro", "Agent", "extensions");

        Directory.CreateDirectory(_extensionsPath);

        // Register IPC handlers
        _ipcServer.RegisterHandler("credential.key-exchange", HandleKeyExchangeAsync);
        _ipcServer.RegisterHandler("credential.request", HandleCredentialRequestAsync);
        _ipcServer.RegisterHandler("data.inventory", HandleDataSubmissionAsync);
        _ipcServer.RegisterHandler("data.task-result", HandleDataSubmissionAsync);
        _ipcServer.RegisterHandler("data.logs", HandleDataSubmissionAsync);
        _ipcServer.RegisterHandler("data.monitoring", HandleDataSubmissionAsync);
        _ipcServer.RegisterHandler("extension.ready", HandleExtensionReadyAsync);
        _ipcServer.RegisterHandler("event.progress", HandleEventProgressAsync);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Extension Manager started");

        try
        {
            // Start IPC server
            await _ipcServer.StartAsync(stoppingToken);

            // Wait for agent registration before syncing extensions
            // Extensions can only be downloaded after we have valid credentials
            _logger.LogInformation("Waiting for agent registration...");

            // The two-minute limit is linked to the stopping token, so the catch below can tell a
            // registration timeout (continue) from host shutdown (rethrown to the outer handler).
            using var registrationTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            registrationTimeoutCts.CancelAfter(TimeSpan.FromMinutes(2)); // 2 minute timeout

            try
            {
                await _registrationService.RegistrationCompleted.WaitAsync(registrationTimeoutCts.Token);
                _logger.LogInformation("Registration complete, proceeding with extension sync");
            }
            catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Registration timeout - proceeding with local extensions only");
            }

            // First, sync extensions from server catalog (downloads new/updated extensions)
            await SyncExtensionsFromCatalogAsync(stoppingToken);

            // Then discover and start local extensions
            await DiscoverAndStartExtensionsAsync(stoppingToken);

            // Monitor extension health
            await MonitorExtensionHealthAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogInformation("Extension Manager stopping");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Extension Manager failed");
            throw;
        }
        finally
        {
            // Stop all extensions
            await StopAllExtensionsAsync();
            await _ipcServer.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Sync extensions from server catalog - downloads new or updated extensions.
    /// </summary>
    private async Task SyncExtensionsFromCatalogAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Checking extension catalog...");

            // Any failure here, including no credentials after a registration timeout, is caught
            // at the bottom and only logged, so startup continues with whatever is already
            // installed on disk.
            var catalog = await _dataChannel.GetExtensionCatalogAsync(ct);
            if (catalog.Count == 0)
            {
                _logger.LogInformation("No extensions available in catalog");
                return;
            }

            _logger.LogInformation("Found {Count} extensions in catalog", catalog.Count);

            foreach (var entry in catalog)
            {
                // Skip if not compatible with Windows
                if (!entry.Platforms.Contains("windows", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("Skipping extension {ExtensionId} - not compatible with Windows", entry.ExtensionId);
                    continue;
                }

                var extensionDir = Path.Combine(_extensionsPath, entry.ExtensionId);

                // Check if we already have this version
                if (Directory.Exists(extensionDir))
                {
                    var manifestPath = Path.Combine(extensionDir, "extension.json");
                    if (File.Exists(manifestPath))
                    {
                        try
                        {
                            var installed = await SDK.Configuration.ExtensionManifest.LoadAsync(manifestPath, ct);
                            // Versions are compared as plain values: any difference, including an
                            // older catalog version, triggers a download, so the catalog version
                            // always wins over the installed one.
                            if (installed.Version == entry.LatestVersion)
                            {
                                _logger.LogDebug("Extension {ExtensionId} v{Version} already installed",
                                    entry.ExtensionId, installed.Version);
                                continue;
                            }
                            _logger.LogInformation("Extension {ExtensionId} has update: v{Installed} -> v{Latest}",
                                entry.ExtensionId, installed.Version, entry.LatestVersion);
                        }
                        catch (Exception ex)
                        {
                            // An unreadable manifest falls through to the download below instead
                            // of skipping the entry, so a broken install is replaced.
                            _logger.LogWarning(ex, "Failed to read manifest for {ExtensionId}, will re-download",
                                entry.ExtensionId);
                        }
                    }
                }

                // Download and install the extension
                _logger.LogInformation("Downloading extension {ExtensionId} v{Version}...",
                    entry.ExtensionId, entry.LatestVersion);

                // Extraction targets the extensions root, not extensionDir, so the archive layout
                // decides the folder name; discovery later keys extensions by manifest Id, not by
                // folder name.
                var success = await _dataChannel.DownloadAndExtractExtensionAsync(
                    entry.ExtensionId, entry.LatestVersion, _extensionsPath, ct);

                if (success)
                {
                    _logger.LogInformation("Extension {ExtensionId} v{Version} installed successfully",
                        entry.ExtensionId, entry.LatestVersion);
                }
                else
                {
                    _logger.LogError("Failed to install extension {ExtensionId}", entry.ExtensionId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing extensions from catalog");
        }
    }

    /// <summary>
    /// Discover extensions in the extensions directory and start always-on extensions.
    /// </summary>
    private async Task DiscoverAndStartExtensionsAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_extensionsPath))
        {
            _logger.LogWarning("Extensions directory not found: {Path}", _extensionsPath);
            return;
        }

        // Every subfolder is tried, not only those named in the catalog, so folders left from
        // earlier installs are started as well.
        var extensionDirs = Directory.GetDirectories(_extensionsPath);
        _logger.LogInformation("Found {Count} extension directories", extensionDirs.Length);

        foreach (var dir in extensionDirs)
        {
            try
            {
                // Each folder is isolated by its own try, so one bad manifest or failed start does
                // not stop the others.
                await LoadAndStartExtensionAsync(dir, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load extension from {Path}", dir);
            }
        }
    }

    /// <summary>
    /// Load and potentially start an extension from a directory.
    /// </summary>
    private async Task LoadAndStartExtensionAsync(string extensionPath, CancellationToken ct)
    {
        var manifestPath = Path.Combine(extensionPath, "extension.json");
        if (!File.Exists(manifestPath))
        {
            _logger.LogWarning("No extension.json found in {Path}", extensionPath);
            return;
        }

        // Load manifest
        var manifest = await SDK.Configuration.ExtensionManifest.LoadAsync(manifestPath, ct);
        _logger.LogInformation("Discovered extension: {Id} v{Version} ({Name})",
            manifest.Id, manifest.Version, manifest.DisplayName);

        // Check compatibility
        if (!IsCompatible(manifest))
        {
            _logger.LogWarning("Extension {Id} is not compatible with this Core version", manifest.Id);
            return;
        }

        // Create extension process wrapper
        var extension = new ExtensionProcess(_logger, manifest, extensionPath, _agentId);
        // The first folder found for an Id is kept, so a second folder whose manifest shares that
        // Id is skipped instead of starting a process that nothing tracks or stops.
        if (!_extensions.TryAdd(manifest.Id, extension))
        {
            _logger.LogWarning("Extension {Id} is already loaded from another folder, skipping {Path}", manifest.Id, extensionPath);
            return;
        }

        // Start if always-on
        if (manifest.Lifecycle.Mode == "always-on")
        {
            await StartExtensionAsync(manifest.Id, ct);
        }
        else
        {
            _logger.LogInformation("Extension {Id} is on-demand, not starting automatically", manifest.Id);
        }
    }

    /// <summary>
    /// Start an extension by ID.
    /// </summary>
    public async Task StartExtensionAsync(string extensionId, CancellationToken ct)
    {
        if (!_extensions.TryGetValue(extensionId, out var extension))
        {
            throw new InvalidOperationException($"Extension not found: {extensionId}");
        }

        try
        {
            await extension.StartAsync(ct);

            // Register the process for identity validation
            if (extension.Process != null)
            {
                _processValidator.RegisterExtension(extensionId, extension.Process);
                _credentialVault.RegisterExtension(extensionId, extension.Process.Id);
            }

            // Wait for extension to connect via IPC
            var startupTimeout = TimeSpan.FromSeconds(extension.Manifest.Health.StartupTimeoutSeconds);
            var connected = await WaitForExtensionReadyAsync(extensionId, startupTimeout, ct);

            // A missing ready signal is only logged; the extension stays registered and running,
            // and the health loop judges it only by IsRunning.
            if (!connected)
            {
                _logger.LogWarning("Extension {ExtensionId} did not report ready within timeout", extensionId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start extension {ExtensionId}", extensionId);
            throw;
        }
    }

    /// <summary>
    /// Stop an extension by ID.
    /// </summary>
    public async Task StopExtensionAsync(string extensionId, CancellationToken ct)
    {
        if (!_extensions.TryGetValue(extensionId, out var extension))
        {
            return;
        }

        // Notify extension to stop gracefully
        try
        {
            await _ipcServer.SendMessageAsync(extensionId, new SDK.Ipc.IpcMessage
            {
                Action = "extension.stop",
                Source = "core",
                Target = extensionId
            }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not send stop signal to {ExtensionId}", extensionId);
        }

        // Unregister from validators
        _processValidator.UnregisterExtension(extensionId);
        _credentialVault.UnregisterExtension(extensionId);

        await extension.StopAsync(ct);
    }

    /// <summary>
    /// Stop all extensions.
    /// </summary>
    private async Task StopAllExtensionsAsync()
    {
        _logger.LogInformation("Stopping {Count} extensions", _extensions.Count);

        // Stops run in parallel with no cancellation, since this runs from the finally block after
        // the host token has already fired.
        var tasks = _extensions.Keys.Select(id => StopExtensionAsync(id, CancellationToken.None));
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Monitor extension health and restart crashed extensions.
    /// </summary>
    private async Task MonitorExtensionHealthAsync(CancellationToken ct)
    {
        // Checks run every 30 seconds; an extension that crashed between checks stays down until
        // the next pass.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);

                foreach (var (extensionId, extension) in _extensions)
                {
                    // On-demand extensions that were never started also report not running, so
                    // only KeepAlive decides whether a stopped extension is restarted.
                    if (extension.IsRunning)
                        continue;

                    // Extension crashed, consider restart
                    if (extension.Manifest.Lifecycle.KeepAlive)
                    {
                        if (extension.CanRestart())
                        {
                            // The count shown is RestartCount + 1 because the attempt about to be
                            // made is not yet counted; for example, the first retry with
                            // MaxRestarts 3 logs 1/3.
                            _logger.LogWarning("Extension {ExtensionId} crashed, attempting restart ({Count}/{Max})",
                                extensionId, extension.RestartCount + 1, extension.Manifest.Health.MaxRestarts);

                            try
                            {
                                await extension.RestartAsync(ct);

                                // Re-register with validators
                                if (extension.Process != null)
                                {
                                    _processValidator.RegisterExtension(extensionId, extension.Process);
                                    _credentialVault.RegisterExtension(extensionId, extension.Process.Id);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "Failed to restart extension {ExtensionId}", extensionId);
                            }
                        }
                        else
                        {
                            // This is logged on every pass while the extension stays down, since
                            // nothing removes it from the dictionary.
                            _logger.LogError("Extension {ExtensionId} exceeded max restart attempts, marking as failed",
                                extensionId);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in health monitoring loop");
            }
        }
    }

    /// <summary>
    /// Wait for an extension to connect via IPC (indicates ready).
    /// </summary>
    private async Task<bool> WaitForExtensionReadyAsync(string extensionId, TimeSpan timeout, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        try
        {
            // Connection is polled every 500 ms; both timeout and host cancellation end in false,
            // with no exception for the caller.
            while (!timeoutCts.Token.IsCancellationRequested)
            {
                if (_ipcServer.IsExtensionConnected(extensionId))
                {
                    return true;
                }
                await Task.Delay(500, timeoutCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Timeout or cancellation
        }

        return false;
    }

    /// <summary>
    /// Check if manifest is compatible with this Core build.
    /// </summary>
    private bool IsCompatible(SDK.Configuration.ExtensionManifest manifest)
    {
        // Check platform
        if (!manifest.Compatibility.Platforms.Contains("windows"))
        {
            return false;
        }

        return true;
    }

    // === IPC Handlers ===

    private Task<SDK.Ipc.IpcMessage?> HandleKeyExchangeAsync(SDK.Ipc.IpcMessage message, string extensionId)
    {
        // The SDK request is mapped onto the vault's own KeyExchangeRequest type, and the vault's
        // reply is copied back into the SDK response shape the extension expects.
        var request = message.GetPayload<SDK.Credentials.KeyExchangeRequest>();
        if (request == null)
        {
            throw new InvalidOperationException("Invalid key exchange request");
        }

        var response = _credentialVault.HandleKeyExchange(
            new Credentials.KeyExchangeRequest(request.ExtensionId, request.ProcessId, request.ProtocolVersion));

        return Task.FromResult<SDK.Ipc.IpcMessage?>(new SDK.Ipc.IpcMessage
        {
            Action = "credential.key-exchange.response",
            Payload = JsonSerializer.SerializeToElement(new SDK.Credentials.KeyExchangeResponse
            {
                EncryptedKey = response.EncryptedKey,
                SessionId = response.SessionId,
                ServerUrl = response.ServerUrl
            })
        });
    }

    private Task<SDK.Ipc.IpcMessage?> HandleCredentialRequestAsync(SDK.Ipc.IpcMessage message, string extensionId)
    {
        var request = message.GetPayload<CredentialRequest>();
        if (request == null)
        {
            throw new InvalidOperationException("Invalid credential request");
        }

        // The caller's identity comes from the IPC connection's extensionId, not from anything in
        // the payload.
        var response = _credentialVault.RequestToken(extensionId, request);

        return Task.FromResult<SDK.Ipc.IpcMessage?>(new SDK.Ipc.IpcMessage
        {
            Action = "credential.request.response",
            Payload = JsonSerializer.SerializeToElement(new SDK.Credentials.CredentialResponse
            {
                EncryptedToken = response.EncryptedToken,
                TokenId = response.TokenId,
                SessionId = response.SessionId,
                ExpiresAt = response.ExpiresAt
            })
        });
    }

    /// <summary>
    /// All four data actions share this handler and always answer with "&lt;action&gt;.ack"
    /// carrying success and error, so the extension gets a reply even when submission fails.
    /// </summary>
    private async Task<SDK.Ipc.IpcMessage?> HandleDataSubmissionAsync(SDK.Ipc.IpcMessage message, string extensionId)
    {
        _logger.LogDebug("Received {Action} from {ExtensionId}", message.Action, extensionId);

        DataSubmissionResult result;

        try
        {
            // Route to appropriate DataChannel method based on action
            switch (message.Action)
            {
                case "data.inventory":
                    var inventoryPayload = message.GetPayload<InventoryPayload>();
                    if (inventoryPayload != null && message.Payload != null)
                    {
                        var payloadElement = message.Payload.Value;
                        // The inventory body may be wrapped in "data" or "Data"; without either,
                        // the whole payload is sent as the data.
                        var inventoryData = payloadElement.TryGetProperty("data", out var dataElement)
                            || payloadElement.TryGetProperty("Data", out dataElement)
                                ? dataElement
                                : payloadElement;

                        result = await _dataChannel.SubmitInventoryAsync(
                            inventoryData,
                            inventoryPayload.Type ?? "unknown",
                            inventoryPayload.CollectedAt ?? DateTime.UtcNow);
                    }
                    else
                    {
                        result = DataSubmissionResult.ClientError(
                            System.Net.HttpStatusCode.BadRequest, "Invalid inventory payload");
                    }
                    break;

                case "data.task-result":
                    var taskResultPayload = message.GetPayload<TaskResultPayload>();
                    // An ExecutionId that is missing or Guid.Empty is rejected; the whole original
                    // payload, not the typed model, is what gets submitted.
                    if (taskResultPayload != null && taskResultPayload.ExecutionId != Guid.Empty && message.Payload != null)
                    {
                        result = await _dataChannel.SubmitTaskResultAsync(message.Payload.Value);
                    }
                    else
                    {
                        result = DataSubmissionResult.ClientError(
                            System.Net.HttpStatusCode.BadRequest, "Invalid task result payload");
                    }
                    break;

                case "data.logs":
                    if (message.Payload != null)
                    {
                        result = await _dataChannel.SubmitLogsAsync(message.Payload.Value);
                    }
                    else
                    {
                        result = DataSubmissionResult.ClientError(
                            System.Net.HttpStatusCode.BadRequest, "Logs payload is required");
                    }
                    break;

                case "data.monitoring":
                    if (message.Payload != null)
                    {
                        result = await _dataChannel.SubmitMonitoringAsync(message.Payload.Value);
                    }
                    else
                    {
                        result = DataSubmissionResult.ClientError(
                            System.Net.HttpStatusCode.BadRequest, "Monitoring payload is required");
                    }
                    break;

                default:
                    _logger.LogWarning("Unknown data action: {Action}", message.Action);
                    result = DataSubmissionResult.ClientError(
                        System.Net.HttpStatusCode.BadRequest, $"Unknown action: {message.Action}");
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error submitting data for {Action}", message.Action);
            // Exceptions during submission, including bad payload JSON, are reported to the
            // extension as network errors with the exception message.
            result = DataSubmissionResult.NetworkError(ex.Message);
        }

        return new SDK.Ipc.IpcMessage
        {
            Action = $"{message.Action}.ack",
            Payload = JsonSerializer.SerializeToElement(new
            {
                success = result.Success,
                error = result.ErrorMessage
            })
        };
    }

    private Task<SDK.Ipc.IpcMessage?> HandleExtensionReadyAsync(SDK.Ipc.IpcMessage message, string extensionId)
    {
        _logger.LogDebug("Extension {ExtensionId} reported ready", extensionId);

        if (_extensions.ContainsKey(extensionId))
        {
            _logger.LogInformation("Extension {ExtensionId} is fully operational", extensionId);
        }

        return Task.FromResult<SDK.Ipc.IpcMessage?>(null);
    }

    private Task<SDK.Ipc.IpcMessage?> HandleEventProgressAsync(SDK.Ipc.IpcMessage message, string extensionId)
    {
        if (message.Payload != null)
        {
            var payload = message.Payload.Value;
            // A payload without "Type" is logged as "unknown"; GetString throws if Type is present
            // but not a string.
            var eventType = payload.TryGetProperty("Type", out var typeEl) ? typeEl.GetString() : "unknown";

            if (eventType == "task.started")
            {
                // GetGuid throws if ExecutionId is present but not a valid GUID string; a missing
                // one is logged as Guid.Empty.
                var executionId = payload.TryGetProperty("ExecutionId", out var executionEl) ? executionEl.GetGuid() : Guid.Empty;
                _logger.LogInformation("[{ExtensionId}] Task {ExecutionId} started", extensionId, executionId);
            }
            else
            {
                _logger.LogDebug("[{ExtensionId}] Progress event: {EventType}", extensionId, eventType);
            }
        }
        else
        {
            _logger.LogDebug("[{ExtensionId}] Progress event received (no payload)", extensionId);
        }

        return Task.FromResult<SDK.Ipc.IpcMessage?>(null);
    }

    /// <summary>
    /// Get information about all registered extensions.
    /// </summary>
    public IEnumerable<ExtensionInfo> GetExtensions()
    {
        // The projection is lazy, so each enumeration reads the current state of every extension.
        return _extensions.Values.Select(e => new ExtensionInfo
        {
            Id = e.ExtensionId,
            DisplayName = e.DisplayName,
            Version = e.Version,
            IsRunning = e.IsRunning,
            RestartCount = e.RestartCount,
            StartTime = e.StartTime
        });
    }

    // === Payload Models ===

    private class InventoryPayload
    {
        public string? Type { get; set; }
        public DateTime? CollectedAt { get; set; }
    }

    private class TaskResultPayload
    {
        public Guid ExecutionId { get; set; }
    }
}
