namespace MeldeTro.Agent.SDK.Abstractions;

/// <summary>
/// Main interface that all extensions must implement.
/// Extensions are loaded by Agent Core and managed through their lifecycle.
/// </summary>
public interface IExtension : IAsyncDisposable
{
    /// <summary>
    /// Unique identifier for the extension (must match extension.json).
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Version of the extension (must match extension.json).
    /// </summary>
    string Version { get; }

    /// <summary>
    /// Display name for UI purposes (defaults to Id if not specified).
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Called when the extension is being initialized.
    /// Override this to set up resources, validate configuration, etc.
    /// </summary>
    /// <param name="context">Extension context with dependencies.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the initialization operation.</returns>
    Task InitializeAsync(IExtensionContext context, CancellationToken ct);

    /// <summary>
    /// Called when the extension is started.
    /// Override this to start background tasks, timers, etc.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the start operation.</returns>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Called when the extension is stopping.
    /// Override this to clean up resources, flush data, etc.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the shutdown operation.</returns>
    Task StopAsync(CancellationToken ct);

    /// <summary>
    /// Called periodically to check extension health.
    /// </summary>
    /// <returns>Health status information.</returns>
    ExtensionHealth GetHealth();
}
