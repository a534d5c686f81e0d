using System.Text.Json;
using Microsoft.Extensions.Logging;
using MeldeTro.Agent.SDK;
using MeldeTro.Agent.SDK.Abstractions;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.Example;

/// <summary>
/// An example extension: on start it gets its API key from Core and sends one log line.
/// </summary>
public sealed class ExampleExtension : ExtensionBase
{
    /// <inheritdoc />
    public override string Id => "meldetro.example";

    /// <inheritdoc />
    public override string Version => "1.0.0";

    /// <summary>
    /// Runs the extension as the process Core started.
    /// </summary>
    /// <param name="args">The arguments Core passes ("--pipe &lt;name&gt;").</param>
    /// <returns>A task that completes when the extension has stopped.</returns>
    public static Task Main(string[] args) => ExtensionHost.RunAsync(new ExampleExtension(), args);

    /// <inheritdoc />
    protected override Task OnInitializeAsync(CancellationToken ct) => Task.CompletedTask;

    /// <inheritdoc />
    protected override async Task OnStartAsync(CancellationToken ct)
    {
        var apiKey = await Context.Credentials.GetApiKeyAsync(ct);
        Logger.LogInformation("Got an API key of {Length} characters", apiKey.Length);

        var ack = await Core!.RequestAsync<JsonElement>(WellKnownActions.DataLogs,
            new[] { new { level = "Information", message = $"{Id} started on agent {Context.AgentId}" } }, ct);
        Logger.LogInformation("Core answered data.logs: {Ack}", ack);
    }

    /// <inheritdoc />
    protected override Task OnStopAsync(CancellationToken ct) => Task.CompletedTask;
}
