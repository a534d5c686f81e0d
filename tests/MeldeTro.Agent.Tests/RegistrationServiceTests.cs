using System.Net;
using System.Text.Json;
using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

public class RegistrationServiceTests
{
    [Fact]
    public async Task RegistersWithServer_ThenReusesStoredCredentialsWithoutRequest()
    {
        using var stored = new StoredCredentialsScope();
        var agentId = Guid.NewGuid();
        var server = new FakeHttpHandler(_ => (HttpStatusCode.OK,
            JsonSerializer.Serialize(new { success = true, data = new { agentId, apiKey = "issued-key" } })));

        var registered = await RegisterAsync(server);

        Assert.Equal(agentId, registered.AgentId);
        Assert.Equal("issued-key", registered.ApiKey);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/api/agents/register"), (request.Method, request.Path));
        Assert.Contains(Environment.MachineName, request.Body);

        var unused = new FakeHttpHandler(_ => (HttpStatusCode.InternalServerError, "{}"));
        var reloaded = await RegisterAsync(unused);

        Assert.Equal(agentId, reloaded.AgentId);
        Assert.Equal("issued-key", reloaded.ApiKey);
        Assert.Empty(unused.Requests);
    }

    private static async Task<CoreState> RegisterAsync(FakeHttpHandler server)
    {
        var state = new CoreState();
        using var vault = new CredentialVault(NullLogger<CredentialVault>.Instance,
            new NamedPipeIpcServer(NullLogger<NamedPipeIpcServer>.Instance, new ProcessIdentityValidator()));
        using var service = new RegistrationService(NullLogger<RegistrationService>.Instance, server.Client(),
            new AgentSettings { MaxRegistrationRetries = 1 }, state, vault);
        await service.StartAsync(CancellationToken.None);
        await service.RegistrationCompleted.WaitAsync(TimeSpan.FromSeconds(10));
        await service.StopAsync(CancellationToken.None);
        return state;
    }
}
