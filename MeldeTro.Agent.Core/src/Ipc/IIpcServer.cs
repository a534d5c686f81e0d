using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.Core.Ipc;

/// <summary>
/// Interface for IPC server that communicates with extension processes.
/// </summary>
public interface IIpcServer
{
    /// <summary>
    /// Gets the pipe name used for IPC communication.
    /// </summary>
    string PipeName { get; }

    /// <summary>
    /// Gets the number of connected extensions.
    /// </summary>
    int ConnectedExtensionCount { get; }

    /// <summary>
    /// Starts the IPC server and waits for extension connections.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Stops the IPC server.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends a message to a specific connected extension.
    /// </summary>
    /// <param name="extensionId">Extension ID to send to</param>
    /// <param name="message">Message to send</param>
    /// <param name="ct">Cancellation token</param>
    Task SendMessageAsync(string extensionId, IpcMessage message, CancellationToken ct = default);

    /// <summary>
    /// Broadcasts a message to all connected extensions.
    /// </summary>
    /// <param name="message">Message to broadcast</param>
    /// <param name="ct">Cancellation token</param>
    Task BroadcastAsync(IpcMessage message, CancellationToken ct = default);

    /// <summary>
    /// Registers a handler for a specific action type.
    /// </summary>
    /// <param name="action">Action name</param>
    /// <param name="handler">Handler function</param>
    void RegisterHandler(string action, Func<IpcMessage, string, Task<IpcMessage?>> handler);

    /// <summary>
    /// Checks if an extension is currently connected.
    /// </summary>
    /// <param name="extensionId">Extension ID to check</param>
    /// <returns>True if connected</returns>
    bool IsExtensionConnected(string extensionId);

    /// <summary>
    /// Gets all connected extension IDs.
    /// </summary>
    /// <returns>Collection of connected extension IDs</returns>
    IEnumerable<string> GetConnectedExtensions();
}
