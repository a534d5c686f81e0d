using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldeTro.Agent.SDK.Abstractions;
using MeldeTro.Agent.SDK.Credentials;
using MeldeTro.Agent.SDK.Ipc;

namespace MeldeTro.Agent.SDK;

/// <summary>
/// Runs an extension as the process Core started: connects to Core's pipe, gets the credentials,
/// runs the extension's lifecycle and returns once Core says stop or the connection ends.
/// </summary>
public static class ExtensionHost
{
    /// <summary>
    /// Runs the extension until "extension.stop" arrives or the connection to Core ends.
    /// </summary>
    /// <param name="extension">The extension to run.</param>
    /// <param name="args">The process arguments; "--pipe &lt;name&gt;" names Core's pipe.</param>
    /// <returns>A task that completes once the extension has stopped and been disposed.</returns>
    public static async Task RunAsync(IExtension extension, string[] args)
    {
        var pipeIndex = Array.IndexOf(args, "--pipe");
        var pipeName = pipeIndex >= 0 && pipeIndex + 1 < args.Length
            ? args[pipeIndex + 1]
            : throw new ArgumentException("Missing --pipe <name>", nameof(args));
        var baseDirectory = AppContext.BaseDirectory;
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(baseDirectory, "extension.json"), optional: true)
            .AddEnvironmentVariables()
            .Build();
        using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
        var logger = loggerFactory.CreateLogger(extension.Id);

        await using var coreClient = new CoreClient(pipeName, extension.Id, logger);
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        coreClient.On(WellKnownActions.ExtensionStop, _ => Task.FromResult(stopped.TrySetResult()));
        coreClient.ConnectionStateChanged += (_, e) =>
        {
            if (!e.IsConnected)
            {
                stopped.TrySetResult();
            }
        };
        await coreClient.ConnectAsync();

        var credentials = new CredentialProvider(coreClient, extension.Id);
        await credentials.InitializeAsync();
        var dataDirectory = Directory.CreateDirectory(Path.Combine(baseDirectory, "data")).FullName;
        var context = new ExtensionContext(logger, configuration, coreClient, credentials,
            Guid.TryParse(Environment.GetEnvironmentVariable("MELDETRO_AGENT_ID"), out var agentId) ? agentId : Guid.Empty,
            await credentials.GetServerUrlAsync(), dataDirectory);

        await using (extension)
        {
            await extension.InitializeAsync(context, CancellationToken.None);
            await extension.StartAsync(CancellationToken.None);
            await coreClient.SendAsync(WellKnownActions.ExtensionReady);
            await stopped.Task;
            logger.LogInformation("Extension {ExtensionId} stopping on Core's request or a closed connection", extension.Id);
            await extension.StopAsync(CancellationToken.None);
        }
    }
}
