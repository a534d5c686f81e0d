using System.Diagnostics;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.SDK.Ipc;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

public class NamedPipeIpcServerTests
{
    [Fact]
    public async Task RequestsReachHandlers_ErrorsAnswerDotError_UnknownExtensionsAreDropped()
    {
        var validator = new ProcessIdentityValidator();
        validator.RegisterExtension("ext.a", Process.GetCurrentProcess());
        var pipeName = $"meldetro-test-{Guid.NewGuid():N}";
        await using var server = new NamedPipeIpcServer(NullLogger<NamedPipeIpcServer>.Instance, validator, pipeName);
        server.RegisterHandler("test.echo", (message, extensionId) =>
            Task.FromResult<IpcMessage?>(new IpcMessage { Action = "test.echo.response", Payload = message.Payload }));
        server.RegisterHandler("test.fail", (_, _) => throw new InvalidOperationException("handler failed"));
        await server.StartAsync(CancellationToken.None);

        await using var client = await RawPipeClient.ConnectAsync(pipeName);
        var echo = await client.RequestAsync("ext.a", "test.echo", new { Text = "hi" });
        Assert.Equal(IpcMessageType.Response, echo.Type);
        Assert.Equal("ext.a", echo.Target);
        Assert.Equal("hi", echo.Payload!.Value.GetProperty("Text").GetString());
        Assert.True(server.IsExtensionConnected("ext.a"));

        var failed = await client.RequestAsync("ext.a", "test.fail");
        Assert.Equal("test.fail.error", failed.Action);
        Assert.Equal("handler failed", failed.Payload!.Value.GetProperty("error").GetString());

        await using var stranger = await RawPipeClient.ConnectAsync(pipeName);
        await Assert.ThrowsAsync<IOException>(() => stranger.RequestAsync("ext.unknown", "test.echo"));
        Assert.Equal(new[] { "ext.a" }, server.GetConnectedExtensions());
    }
}
