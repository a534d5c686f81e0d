using System.Diagnostics;
using System.Net;
using System.Text.Json;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.Core.Services;

namespace MeldeTro.Agent.Tests;

public class ExtensionManagerServiceTests
{
    private readonly string _pipeName = $"meldetro-test-{Guid.NewGuid():N}";
    private readonly ProcessIdentityValidator _validator = new();
    private readonly CoreState _coreState = new() { AgentId = Guid.NewGuid(), ApiKey = "agent-key" };

    [Fact]
    public async Task DataHandlers_ForwardToServer_AndAcknowledge()
    {
        using var stored = new StoredCredentialsScope();
        var handler = new FakeHttpHandler(_ => (HttpStatusCode.OK, "{}"));
        var (server, _, vault) = Create(handler, startRegistration: false);
        await using var _server = server;
        using var _vault = vault;
        _validator.RegisterExtension("ext.a", Process.GetCurrentProcess());
        await server.StartAsync(CancellationToken.None);
        await using var client = await RawPipeClient.ConnectAsync(_pipeName);

        var ack = await client.RequestAsync("ext.a", "data.logs", new { lines = new[] { "hello from ext.a" } });

        Assert.Equal("data.logs.ack", ack.Action);
        Assert.True(ack.Payload!.Value.GetProperty("success").GetBoolean());
        var posted = Assert.Single(handler.Requests);
        Assert.Equal($"/api/agents/{_coreState.AgentId}/logs", posted.Path);
        Assert.Contains("hello from ext.a", posted.Body);

        var refused = await client.RequestAsync("ext.a", "data.task-result", new { Output = "done" });
        Assert.Equal("data.task-result.ack", refused.Action);
        Assert.False(refused.Payload!.Value.GetProperty("success").GetBoolean());
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task StartedAsHost_StartsAlwaysOnExtensions_SkipsOtherPlatforms_StopsThem()
    {
        using var stored = new StoredCredentialsScope();
        using var extensions = new ExtensionsFolderScope();
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var started = WriteScriptExtension($"test.started.{suffix}", "[\"windows\", \"linux\"]");
        var skipped = WriteScriptExtension($"test.skipped.{suffix}", "[\"linux\"]");
        var handler = new FakeHttpHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/agents/register" => (HttpStatusCode.OK,
                JsonSerializer.Serialize(new { success = true, data = new { agentId = _coreState.AgentId, apiKey = "agent-key" } })),
            _ => (HttpStatusCode.OK, "{\"success\":true,\"data\":[]}")
        });
        var (server, manager, vault) = Create(handler, startRegistration: true);
        using var _vault = vault;
        try
        {
            await manager.StartAsync(CancellationToken.None);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!manager.GetExtensions().Any(e => e.Id == $"test.started.{suffix}" && e.IsRunning) && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }

            Assert.True(manager.GetExtensions().Single(e => e.Id == $"test.started.{suffix}").IsRunning);
            Assert.DoesNotContain(manager.GetExtensions(), e => e.Id == $"test.skipped.{suffix}");

            using var stopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await manager.StopAsync(stopTimeout.Token);
            Assert.False(manager.GetExtensions().Single(e => e.Id == $"test.started.{suffix}").IsRunning);
        }
        finally
        {
            Directory.Delete(started, true);
            Directory.Delete(skipped, true);
        }
    }

    private (NamedPipeIpcServer, ExtensionManagerService, CredentialVault) Create(FakeHttpHandler handler, bool startRegistration) =>
        CoreParts.Create(handler, _validator, _coreState, _pipeName, startRegistration);

    /// <summary>
    /// An extension folder whose entry point is a shell script that sleeps until it is killed.
    /// </summary>
    private static string WriteScriptExtension(string id, string platforms)
    {
        var dir = Path.Combine(ExtensionsFolderScope.ExtensionsPath, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "run.sh"), "#!/bin/sh\nexec sleep 120\n");
        File.SetUnixFileMode(Path.Combine(dir, "run.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(dir, "extension.json"), $$"""
            {
              "id": "{{id}}", "version": "1.0.0", "displayName": "Test {{id}}",
              "runtime": { "type": "script", "entryPoint": "run.sh", "arguments": "--pipe {corePipeName}" },
              "lifecycle": { "mode": "always-on" },
              "health": { "startupTimeout": 1, "shutdownTimeout": 1 },
              "compatibility": { "platforms": {{platforms}} }
            }
            """);
        return dir;
    }
}
