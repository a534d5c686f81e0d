namespace MeldeTro.Agent.SDK.Ipc;

/// <summary>
/// Event data for a change of the connection to Core.
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionStateChangedEventArgs"/> class.
    /// </summary>
    /// <param name="isConnected">Whether the client is now connected.</param>
    public ConnectionStateChangedEventArgs(bool isConnected) => IsConnected = isConnected;

    /// <summary>
    /// Gets a value indicating whether the client is now connected.
    /// </summary>
    public bool IsConnected { get; }
}
