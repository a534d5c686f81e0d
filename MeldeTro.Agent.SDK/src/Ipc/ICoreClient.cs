namespace MeldeTro.Agent.SDK.Ipc;

/// <summary>
/// Client interface for communicating with the Agent Core process.
/// </summary>
public interface ICoreClient : IAsyncDisposable
{
    /// <summary>
    /// Gets a value indicating whether the client is connected to Core.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Connects to the Core process.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the connection operation.</returns>
    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Disconnects from the Core process.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the disconnect operation.</returns>
    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>
    /// Sends a message to Core without waiting for a response.
    /// </summary>
    /// <param name="message">The message to send.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the send operation.</returns>
    Task SendAsync(IpcMessage message, CancellationToken ct = default);

    /// <summary>
    /// Sends a message to Core without waiting for a response.
    /// </summary>
    /// <param name="action">The message action (e.g., "data.inventory").</param>
    /// <param name="payload">The message payload.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that represents the send operation.</returns>
    Task SendAsync(string action, object? payload = null, CancellationToken ct = default);

    /// <summary>
    /// Sends a request to Core and waits for a response.
    /// </summary>
    /// <typeparam name="TResponse">The expected response type.</typeparam>
    /// <param name="action">The request action.</param>
    /// <param name="payload">The request payload.</param>
    /// <param name="timeoutMs">Timeout in milliseconds (default: 30000).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The response payload.</returns>
    Task<TResponse?> RequestAsync<TResponse>(string action, object? payload = null, CancellationToken ct = default, int timeoutMs = 30000);

    /// <summary>
    /// Gets an observable stream of incoming messages from Core.
    /// </summary>
    IObservable<IpcMessage> Messages { get; }

    /// <summary>
    /// Registers a handler for messages with the specified action.
    /// </summary>
    /// <param name="action">The message action to handle.</param>
    /// <param name="handler">The handler function.</param>
    void On(string action, Func<IpcMessage, Task> handler);

    /// <summary>
    /// Registers a typed handler for messages with the specified action.
    /// </summary>
    /// <typeparam name="TPayload">The expected payload type.</typeparam>
    /// <param name="action">The message action to handle.</param>
    /// <param name="handler">The handler function.</param>
    void On<TPayload>(string action, Func<TPayload, Task> handler);

    /// <summary>
    /// Event raised when the connection state changes.
    /// </summary>
    event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
}
