using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldeTro.Agent.SDK.Credentials;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.SDK.Abstractions;

/// <summary>
/// Context provided to extensions during initialization.
/// Contains all the dependencies an extension needs to operate.
/// </summary>
public interface IExtensionContext
{
    /// <summary>
    /// Logger instance for this extension.
    /// </summary>
    ILogger Logger { get; }

    /// <summary>
    /// Configuration from extension.json, environment variables, and config files.
    /// </summary>
    IConfiguration Configuration { get; }

    /// <summary>
    /// IPC client for communicating with Core.
    /// Used for requesting credentials, sending data, receiving control messages.
    /// </summary>
    ICoreClient CoreClient { get; }

    /// <summary>
    /// Credential provider for accessing API keys and connection tokens.
    /// </summary>
    ICredentialProvider Credentials { get; }

    /// <summary>
    /// The unique ID of this agent instance.
    /// </summary>
    Guid AgentId { get; }

    /// <summary>
    /// The server URL this agent is connected to.
    /// </summary>
    string ServerUrl { get; }

    /// <summary>
    /// Local data directory for this extension.
    /// </summary>
    string DataDirectory { get; }
}
