using System.Text.Json;

namespace MeldeTro.Agent.SDK.Ipc;

/// <summary>
/// One message between Core and an extension, sent as one line of JSON over the named pipe.
/// </summary>
public class IpcMessage
{
    private static readonly JsonSerializerOptions PayloadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Gets or sets the unique message identifier.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets or sets the message type.
    /// </summary>
    public IpcMessageType Type { get; set; } = IpcMessageType.Event;

    /// <summary>
    /// Gets or sets the action (e.g., "data.logs").
    /// </summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the sender ("core" or the extension id).
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Gets or sets the receiver ("core" or the extension id).
    /// </summary>
    public string? Target { get; set; }

    /// <summary>
    /// Gets or sets the id of the request that a response answers.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Gets or sets the message payload.
    /// </summary>
    public JsonElement? Payload { get; set; }

    /// <summary>
    /// Gets or sets when the message was created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Reads the payload as the given type, matching property names case-insensitively.
    /// </summary>
    /// <typeparam name="T">The payload type.</typeparam>
    /// <returns>The payload, or default when there is none.</returns>
    public T? GetPayload<T>() => Payload is { } payload ? payload.Deserialize<T>(PayloadOptions) : default;
}
