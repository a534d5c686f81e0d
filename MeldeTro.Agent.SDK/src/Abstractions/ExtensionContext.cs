using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldeTro.Agent.SDK.Credentials;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.SDK.Abstractions;

/// <summary>
/// The context <see cref="ExtensionHost"/> hands to an extension.
/// </summary>
/// <param name="Logger">Logger instance for this extension.</param>
/// <param name="Configuration">Configuration from extension.json and environment variables.</param>
/// <param name="CoreClient">IPC client for communicating with Core.</param>
/// <param name="Credentials">Credential provider for the API key and connection tokens.</param>
/// <param name="AgentId">The unique ID of this agent instance.</param>
/// <param name="ServerUrl">The server URL this agent is connected to.</param>
/// <param name="DataDirectory">Local data directory for this extension.</param>
public sealed record ExtensionContext(
    ILogger Logger,
    IConfiguration Configuration,
    ICoreClient CoreClient,
    ICredentialProvider Credentials,
    Guid AgentId,
    string ServerUrl,
    string DataDirectory) : IExtensionContext;
