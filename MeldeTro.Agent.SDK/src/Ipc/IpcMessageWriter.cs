using System.Text;
using System.Text.Json;

namespace MeldeTro.Agent.SDK.Ipc;

/// <summary>
/// Writes messages to a pipe in the wire format that Core and its extensions share: each
/// <see cref="IpcMessage"/> as one line of UTF-8 JSON, one message at a time.
/// </summary>
public sealed class IpcMessageWriter
{
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Creates a writer on the given pipe stream.
    /// </summary>
    /// <param name="stream">The connected pipe.</param>
    public IpcMessageWriter(Stream stream) =>
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };

    /// <summary>
    /// Writes one message as one line; concurrent callers wait their turn.
    /// </summary>
    /// <param name="message">The message to send.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes once the line is written.</returns>
    public async Task WriteAsync(IpcMessage message, CancellationToken ct)
    {
        var line = JsonSerializer.Serialize(message);
        await _writeLock.WaitAsync(ct);
        try
        {
            await _writer.WriteLineAsync(line.AsMemory(), ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
