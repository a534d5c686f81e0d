using System.Diagnostics;
using System.Net;
using System.Text.Json;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.SDK;
using MeldeTro.Agent.SDK.Credentials;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.Tests;

/// <summary>
/// The SDK's client side against Core's own IPC server and handlers, with this test process
/// registered as the extension "ext.sdk" the way Core registers a process it started.
/// </summary>
public class SdkClientTests : IAsyncLifetime
{
    private const string ExtensionId = CountingExtension.ExtensionId;
    private readonly string _pipeName = $"meldetro-test-{Guid.NewGuid():N}";
    private readonly StoredCredentialsScope _stored = new();
    private NamedPipeIpcServer _server = null!;
    private CredentialVault _vault = null!;

    public async Task InitializeAsync()
    {
        var validator = new ProcessIdentityValidator();
        (_server, _, _vault) = CoreParts.Create(new FakeHttpHandler(_ => (HttpStatusCode.OK, "{}")), validator,
            new CoreState { AgentId = Guid.NewGuid(), ApiKey = "api-key-1" }, _pipeName, startRegistration: false);
        _vault.Initialize("http://server.test", "api-key-1", Guid.NewGuid());
        validator.RegisterExtension(ExtensionId, Process.GetCurrentProcess());
        _vault.RegisterExtension(ExtensionId, Environment.ProcessId);
        await _server.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _vault.Dispose();
        _stored.Dispose();
    }

    [Fact]
    public async Task CredentialProvider_ReturnsTheVaultsApiKey_AndReusesItsToken()
    {
        await using var client = new CoreClient(_pipeName, ExtensionId);
        var tokenAnswers = 0;
        using var subscription = client.Messages.Subscribe(m =>
        {
            if (m.Action == "credential.request.response")
            {
                Interlocked.Increment(ref tokenAnswers);
            }
        });
        await client.ConnectAsync();
        var credentials = new CredentialProvider(client, ExtensionId);
        await credentials.InitializeAsync();

        Assert.Equal("api-key-1", await credentials.GetApiKeyAsync());
        Assert.Equal("api-key-1", await credentials.GetApiKeyAsync());
        Assert.Equal(1, tokenAnswers);
        Assert.Equal("http://server.test", await credentials.GetServerUrlAsync());
    }

    [Fact]
    public async Task CoreClient_ErrorAnswerThrows_SilenceTimesOut_HandlerGetsCoresMessage()
    {
        _server.RegisterHandler("test.silent", (_, _) => Task.FromResult<IpcMessage?>(null));
        await using var client = new CoreClient(_pipeName, ExtensionId);
        var received = new TaskCompletionSource<string?>();
        client.On<JsonElement>("test.ping", payload => Task.FromResult(received.TrySetResult(payload.GetProperty("text").GetString())));
        await client.ConnectAsync();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.RequestAsync<JsonElement>("test.unknown"));
        Assert.Equal("No handler for action: test.unknown", error.Message);
        await Assert.ThrowsAsync<TimeoutException>(() => client.RequestAsync<JsonElement>("test.silent", timeoutMs: 300));

        await _server.SendMessageAsync(ExtensionId, new IpcMessage
        {
            Action = "test.ping",
            Payload = JsonSerializer.SerializeToElement(new { text = "hello" })
        });
        Assert.Equal("hello", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ExtensionHost_StopFromCore_EndsRunAfterTheExtensionStopped()
    {
        var extension = new CountingExtension();
        var run = ExtensionHost.RunAsync(extension, new[] { "--pipe", _pipeName });
        await extension.Started.Task.WaitAsync(TimeSpan.FromSeconds(15));

        await _server.SendMessageAsync(ExtensionId, new IpcMessage { Action = WellKnownActions.ExtensionStop });
        await run.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal(1, extension.Stops);
    }
}
