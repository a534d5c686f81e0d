using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using MeldeTro.Agent.Collectors;
using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.Core.Communication;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.Core.Services;
using MeldeTro.Agent.Execution;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

public class AgentWorkerTests
{
    [Fact]
    public async Task AfterRegistration_SendsBothInventories_AndTheResultOfAQueuedTask()
    {
        StandIns.Use();
        using var stored = new StoredCredentialsScope();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();

        var agentId = Guid.NewGuid();
        var task = new { executionId = Guid.NewGuid(), packageName = "p", scriptType = "python",
            scriptContent = "import sys\nprint('task ran')\nsys.exit(3)", timeoutSeconds = 30 };
        var received = new List<(string Path, JsonElement Body)>();
        var taskResult = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(async () =>
        {
            var tasksHandedOut = false;
            while (true)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                object answer = new { success = true };
                if (path == "/api/agents/register")
                {
                    answer = new { success = true, data = new { agentId, apiKey = "issued-key" } };
                }
                else if (path == $"/api/agents/{agentId}/tasks")
                {
                    answer = new { success = true, data = tasksHandedOut ? Array.Empty<object>() : new object[] { task } };
                    tasksHandedOut = true;
                }
                else if (context.Request.Headers["X-Api-Key"] == "issued-key")
                {
                    var body = JsonDocument.Parse(context.Request.InputStream).RootElement;
                    lock (received)
                    {
                        received.Add((path, body));
                    }
                    if (path.EndsWith("/task-result"))
                    {
                        taskResult.TrySetResult(body);
                    }
                }
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });

        var settings = new AgentSettings { ApiBaseUrl = baseUrl };
        var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        var coreState = new CoreState();
        using var vault = new CredentialVault(NullLogger<CredentialVault>.Instance,
            new NamedPipeIpcServer(NullLogger<NamedPipeIpcServer>.Instance, new ProcessIdentityValidator()));
        using var registration = new RegistrationService(NullLogger<RegistrationService>.Instance, http, settings,
            coreState, vault);
        using var worker = new AgentWorker(NullLogger<AgentWorker>.Instance, settings, new AgentState(), registration,
            new DataChannel(http, NullLogger<DataChannel>.Instance, coreState),
            new HardwareCollector(NullLogger<HardwareCollector>.Instance),
            new SoftwareCollector(NullLogger<SoftwareCollector>.Instance),
            new TaskExecutor(NullLogger<TaskExecutor>.Instance));
        await worker.StartAsync(CancellationToken.None);
        await registration.StartAsync(CancellationToken.None);

        var result = await taskResult.Task.WaitAsync(TimeSpan.FromSeconds(60));
        await worker.StopAsync(CancellationToken.None);
        await registration.StopAsync(CancellationToken.None);

        Assert.Equal(task.executionId, result.GetProperty("executionId").GetGuid());
        Assert.Equal(3, result.GetProperty("exitCode").GetInt32());
        Assert.Equal("task ran", result.GetProperty("output").GetString()!.Trim());
        lock (received)
        {
            var inventories = received.Where(r => r.Path == $"/api/agents/{agentId}/inventory")
                .ToDictionary(r => r.Body.GetProperty("type").GetString()!, r => r.Body.GetProperty("data"));
            Assert.Equal(["hardware", "software"], inventories.Keys.Order());
            Assert.Equal("Test CPU", inventories["hardware"].GetProperty("processorName").GetString());
            Assert.NotEqual(0, inventories["software"].GetArrayLength());
        }
    }
}
