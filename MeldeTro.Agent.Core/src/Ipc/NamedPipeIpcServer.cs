using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using MeldeTro.Agent.SDK.Ipc;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Core.Ipc;

/// <summary>
/// IPC server on a named pipe: one connection per extension, one line of JSON per message.
/// A connection belongs to the extension named in the Source of its first message and is kept
/// only while <see cref="ProcessIdentityValidator"/> holds a running process for that id.
/// </summary>
public class NamedPipeIpcServer : IIpcServer, IAsyncDisposable
{
    /// <summary>
    /// The pipe name Core listens on and passes to extensions as {corePipeName}.
    /// </summary>
    public const string DefaultPipeName = "MeldeTro.Agent.Core";

    private readonly ILogger<NamedPipeIpcServer> _logger;
    private readonly ProcessIdentityValidator _validator;
    private readonly ConcurrentDictionary<string, Func<IpcMessage, string, Task<IpcMessage?>>> _handlers = new();
    /// <summary>
    /// Extension id to its current connection; at most one per id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Connection> _connections = new();
    /// <summary>
    /// Every accepted pipe, including those whose first message has not arrived, so StopAsync can
    /// close them all.
    /// </summary>
    private readonly ConcurrentDictionary<Connection, byte> _allConnections = new();
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <summary>
    /// Creates the server; it listens once started.
    /// </summary>
    public NamedPipeIpcServer(ILogger<NamedPipeIpcServer> logger, ProcessIdentityValidator validator, string pipeName = DefaultPipeName)
    {
        _logger = logger;
        _validator = validator;
        PipeName = pipeName;
    }

    /// <inheritdoc />
    public string PipeName { get; }

    /// <inheritdoc />
    public int ConnectedExtensionCount => _connections.Count;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Listens until StopAsync; the token only aborts the start, as for a hosted service.
        _cts = new CancellationTokenSource();
        _acceptLoop = AcceptLoopAsync(_cts.Token);
        _logger.LogInformation("IPC server listening on pipe {PipeName}", PipeName);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_cts == null)
        {
            return;
        }

        _cts.Cancel();
        // Disposing each pipe ends its pending ReadLineAsync, so the connection handlers finish.
        foreach (var connection in _allConnections.Keys)
        {
            connection.Dispose();
        }

        if (_acceptLoop != null)
        {
            // The token bounds only this wait, not the loop itself.
            await _acceptLoop.WaitAsync(cancellationToken);
        }
        _connections.Clear();
        _logger.LogInformation("IPC server stopped");
    }

    /// <inheritdoc />
    public async Task SendMessageAsync(string extensionId, IpcMessage message, CancellationToken ct = default)
    {
        if (!_connections.TryGetValue(extensionId, out var connection))
        {
            throw new InvalidOperationException($"Extension not connected: {extensionId}");
        }

        // Values set by the caller are kept.
        message.Source ??= "core";
        message.Target ??= extensionId;
        await connection.WriteAsync(message, ct);
    }

    /// <inheritdoc />
    public async Task BroadcastAsync(IpcMessage message, CancellationToken ct = default)
    {
        foreach (var extensionId in _connections.Keys)
        {
            try
            {
                await SendMessageAsync(extensionId, message, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Broadcast to {ExtensionId} failed", extensionId);
            }
        }
    }

    /// <inheritdoc />
    public void RegisterHandler(string action, Func<IpcMessage, string, Task<IpcMessage?>> handler) => _handlers[action] = handler;

    /// <inheritdoc />
    public bool IsExtensionConnected(string extensionId) => _connections.ContainsKey(extensionId);

    /// <inheritdoc />
    public IEnumerable<string> GetConnectedExtensions() => _connections.Keys.ToList();

    /// <inheritdoc />
    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None);

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A fresh server instance per client; MaxAllowedServerInstances lets several
            // extensions stay connected at once.
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (Exception ex)
            {
                await pipe.DisposeAsync();
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                _logger.LogWarning(ex, "Error accepting IPC connection");
                continue;
            }

            var connection = new Connection(pipe);
            _allConnections[connection] = 0;
            // Not awaited; each connection is read on its own task.
            _ = HandleConnectionAsync(connection, ct);
        }
    }

    private async Task HandleConnectionAsync(Connection connection, CancellationToken ct)
    {
        string? extensionId = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await connection.Reader.ReadLineAsync(ct);
                if (line == null)
                {
                    break;
                }

                // A malformed line throws JsonException, which ends the connection.
                var message = JsonSerializer.Deserialize<IpcMessage>(line);
                if (message == null)
                {
                    continue;
                }

                // The first message names the extension; every message is checked against its process.
                var isFirst = extensionId == null;
                // The id is fixed by the first message. A missing Source becomes the empty string,
                // which must still pass the validator.
                extensionId ??= message.Source ?? string.Empty;
                // Checked on every message, so a connection is dropped at its next message once
                // its process no longer counts as valid.
                if (!_validator.IsValidExtension(extensionId))
                {
                    _logger.LogWarning("Dropping IPC connection of {ExtensionId}: no running process started by Core", extensionId);
                    break;
                }

                if (isFirst)
                {
                    // A reconnect replaces and disposes the older connection for the same id.
                    if (_connections.TryGetValue(extensionId, out var previous))
                    {
                        previous.Dispose();
                    }
                    _connections[extensionId] = connection;
                    _logger.LogInformation("Extension {ExtensionId} connected", extensionId);
                }

                // Not awaited: messages are handled concurrently and answers may go out in any
                // order. They are matched by CorrelationId.
                _ = DispatchAsync(connection, message, extensionId, ct);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or JsonException)
        {
            _logger.LogDebug(ex, "IPC connection of {ExtensionId} ended", extensionId);
        }
        finally
        {
            // Removes the entry only if it still points at this connection, so a replaced
            // connection does not unmap its successor.
            if (extensionId != null && _connections.TryRemove(new KeyValuePair<string, Connection>(extensionId, connection)))
            {
                _logger.LogInformation("Extension {ExtensionId} disconnected", extensionId);
            }
            _allConnections.TryRemove(connection, out _);
            connection.Dispose();
        }
    }

    private async Task DispatchAsync(Connection connection, IpcMessage message, string extensionId, CancellationToken ct)
    {
        IpcMessage? answer;
        try
        {
            if (!_handlers.TryGetValue(message.Action, out var handler))
            {
                // Unknown actions are ignored unless a reply is expected; requests get a ".error"
                // answer.
                if (message.Type != IpcMessageType.Request)
                {
                    return;
                }
                throw new InvalidOperationException($"No handler for action: {message.Action}");
            }

            answer = await handler(message, extensionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Handler for {Action} from {ExtensionId} failed", message.Action, extensionId);
            answer = new IpcMessage
            {
                Action = $"{message.Action}.error",
                Payload = JsonSerializer.SerializeToElement(new { error = ex.Message })
            };
        }

        // A handler returning null means no reply is sent.
        if (answer == null)
        {
            return;
        }

        answer.Type = IpcMessageType.Response;
        answer.CorrelationId = message.Id;
        answer.Source = "core";
        answer.Target = extensionId;
        try
        {
            await connection.WriteAsync(answer, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not answer {Action} to {ExtensionId}", message.Action, extensionId);
        }
    }

    private sealed class Connection : IDisposable
    {
        private readonly NamedPipeServerStream _pipe;
        private readonly IpcMessageWriter _writer;

        public Connection(NamedPipeServerStream pipe)
        {
            _pipe = pipe;
            // UTF-8 without BOM, so no marker bytes precede the first line.
            Reader = new StreamReader(pipe, new UTF8Encoding(false));
            _writer = new IpcMessageWriter(pipe);
        }

        public StreamReader Reader { get; }

        public Task WriteAsync(IpcMessage message, CancellationToken ct) => _writer.WriteAsync(message, ct);

        public void Dispose() => _pipe.Dispose();
    }
}
