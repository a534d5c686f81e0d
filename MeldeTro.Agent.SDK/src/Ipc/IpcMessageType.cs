using System.Text.Json.Serialization;

namespace MeldeTro.Agent.SDK.Ipc;

/// <summary>
/// Types of IPC messages.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum IpcMessageType
{
    /// <summary>
    /// Request message (expects response).
    /// </summary>
    Request,

    /// <summary>
    /// Response message (paired with request).
    /// </summary>
    Response,

    /// <summary>
    /// Fire-and-forget event message.
    /// </summary>
    Event,

    /// <summary>
    /// Keep-alive heartbeat message.
    /// </summary>
    Heartbeat
}
