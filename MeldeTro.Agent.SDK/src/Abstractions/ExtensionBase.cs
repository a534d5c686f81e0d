using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.SDK.Abstractions;

/// <summary>
/// Base class for all extensions. Provides lifecycle management,
/// logging setup, configuration, and Core client access.
/// </summary>
public abstract class ExtensionBase : IExtension
{
    /// <summary>
    /// The extension unique identifier (must match extension.json).
    /// </summary>
    public abstract string Id { get; }

    /// <summary>
    /// The extension version (must match extension.json).
    /// </summary>
    public abstract string Version { get; }

    /// <summary>
    /// Display name for UI (optional, defaults to Id).
    /// </summary>
    public virtual string DisplayName => Id;

    /// <summary>
    /// Logger instance for this extension.
    /// </summary>
    protected ILogger Logger { get; private set; } = NullLogger.Instance;

    /// <summary>
    /// Configuration from extension files.
    /// </summary>
    protected IConfiguration Config { get; private set; } = null!;

    /// <summary>
    /// IPC client for communicating with Core.
    /// </summary>
    protected ICoreClient? Core { get; private set; }

    /// <summary>
    /// Extension context provided during initialization.
    /// </summary>
    protected IExtensionContext Context { get; private set; } = null!;

    /// <summary>
    /// Whether the extension has been initialized.
    /// </summary>
    protected bool IsInitialized { get; private set; }

    /// <summary>
    /// Whether the extension is currently running.
    /// </summary>
    protected bool IsRunning { get; private set; }

    /// <summary>
    /// Called when the extension is being initialized.
    /// Override this to set up resources, validate configuration, etc.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the initialization operation.</returns>
    protected abstract Task OnInitializeAsync(CancellationToken ct);

    /// <summary>
    /// Called when the extension is stopping.
    /// Override this to clean up resources, flush data, etc.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the shutdown operation.</returns>
    protected abstract Task OnStopAsync(CancellationToken ct);

    /// <summary>
    /// Called when the extension is started.
    /// Override this to start background tasks, timers, etc.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the start operation.</returns>
    protected abstract Task OnStartAsync(CancellationToken ct);

    /// <summary>
    /// Initializes the extension with the provided context.
    /// </summary>
    /// <param name="context">Extension context with dependencies.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the initialization operation.</returns>
    public async Task InitializeAsync(IExtensionContext context, CancellationToken ct)
    {
        if (IsInitialized)
        {
            throw new InvalidOperationException("Extension has already been initialized");
        }

        // Assigned before OnInitializeAsync so the override can already use Logger, Config, Core
        // and Context.
        Context = context;
        Logger = context.Logger;
        Config = context.Configuration;
        Core = context.CoreClient;

        // IsInitialized is set only after this returns, so if the override throws, the instance
        // stays uninitialized and InitializeAsync may be called again, overwriting the fields
        // above.
        await OnInitializeAsync(ct);

        IsInitialized = true;
        Logger.LogInformation("Extension {ExtensionId} v{Version} initialized", Id, Version);
    }

    /// <summary>
    /// Starts the extension.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the start operation.</returns>
    public async Task StartAsync(CancellationToken ct)
    {
        // A failed InitializeAsync leaves this false, so starting after a failed initialization
        // throws.
        if (!IsInitialized)
        {
            throw new InvalidOperationException("Extension must be initialized before starting");
        }

        if (IsRunning)
        {
            throw new InvalidOperationException("Extension is already running");
        }

        // If OnStartAsync throws, IsRunning stays false, so neither StopAsync nor DisposeAsync
        // will call OnStopAsync for that attempt.
        await OnStartAsync(ct);

        IsRunning = true;
        Logger.LogInformation("Extension {ExtensionId} started", Id);
    }

    /// <summary>
    /// Stops the extension gracefully.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the stop operation.</returns>
    public async Task StopAsync(CancellationToken ct)
    {
        // Stopping does nothing when not running, including before initialization, so a second
        // call returns at once.
        if (!IsRunning)
        {
            return; // Already stopped
        }

        Logger.LogInformation("Extension {ExtensionId} stopping...", Id);

        // If OnStopAsync throws, IsRunning stays true, so a later StopAsync or DisposeAsync calls
        // it again.
        await OnStopAsync(ct);

        IsRunning = false;
        Logger.LogInformation("Extension {ExtensionId} stopped", Id);
    }

    /// <summary>
    /// Gets the current health status of the extension.
    /// </summary>
    /// <returns>Health status.</returns>
    public virtual ExtensionHealth GetHealth()
    {
        // Checked first because IsRunning cannot be true unless initialization completed.
        if (!IsInitialized)
        {
            return ExtensionHealth.Unhealthy("Extension not initialized");
        }

        if (!IsRunning)
        {
            return ExtensionHealth.Unhealthy("Extension not running");
        }

        return ExtensionHealth.Healthy();
    }

    /// <summary>
    /// Called when the extension is being disposed.
    /// Override this to clean up unmanaged resources.
    /// </summary>
    protected virtual ValueTask OnDisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Disposes the extension and its resources.
    /// </summary>
    /// <returns>A task that represents the dispose operation.</returns>
    public async ValueTask DisposeAsync()
    {
        if (IsRunning)
        {
            // Stop errors are logged and swallowed so that OnDisposeAsync still runs.
            try
            {
                // No caller token is available here, so this stop cannot be cancelled from
                // outside.
                await StopAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "Error stopping extension during disposal");
            }
        }

        await OnDisposeAsync();
        // Suppresses any finalizer a derived class declares once disposal has run.
        GC.SuppressFinalize(this);
    }
}
