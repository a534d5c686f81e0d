using System.Diagnostics;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.SDK.Configuration;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Core.Extensions;

/// <summary>
/// One extension's process: started from its manifest's runtime section, restarted under the
/// health section's limits, and stopped after the extension was asked to stop.
/// </summary>
public class ExtensionProcess
{
    private readonly ILogger _logger;
    private readonly string _extensionPath;
    private readonly Guid _agentId;

    /// <summary>
    /// Wraps the extension in a folder; nothing starts until StartAsync.
    /// </summary>
    public ExtensionProcess(ILogger logger, ExtensionManifest manifest, string extensionPath, Guid agentId)
    {
        _logger = logger;
        Manifest = manifest;
        _extensionPath = extensionPath;
        _agentId = agentId;
    }

    /// <summary>
    /// The extension's manifest.
    /// </summary>
    public ExtensionManifest Manifest { get; }

    /// <summary>
    /// The extension id from the manifest.
    /// </summary>
    public string ExtensionId => Manifest.Id;

    /// <summary>
    /// The display name from the manifest.
    /// </summary>
    public string DisplayName => Manifest.DisplayName;

    /// <summary>
    /// The version from the manifest.
    /// </summary>
    public string Version => Manifest.Version;

    /// <summary>
    /// The process Core started last, or null before the first start.
    /// </summary>
    public Process? Process { get; private set; }

    /// <summary>
    /// When the process was last started (UTC).
    /// </summary>
    public DateTime? StartTime { get; private set; }

    /// <summary>
    /// How many restarts were attempted.
    /// </summary>
    public int RestartCount { get; private set; }

    /// <summary>
    /// Whether the process is started and has not exited.
    /// </summary>
    public bool IsRunning => Process is { HasExited: false };

    /// <summary>
    /// Whether another restart stays within Health.MaxRestarts.
    /// </summary>
    public bool CanRestart() => RestartCount < Manifest.Health.MaxRestarts;

    /// <summary>
    /// Starts the runtime's entry point: "dotnet &lt;entryPoint&gt; &lt;arguments&gt;" for runtime type
    /// "dotnet", else the entry point itself, with {corePipeName} filled in.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        var runtime = Manifest.Runtime;
        var entryPoint = Path.GetFullPath(Path.Combine(_extensionPath, runtime.EntryPoint));
        var arguments = runtime.Arguments.Replace("{corePipeName}", NamedPipeIpcServer.DefaultPipeName);
        var isDotnet = string.Equals(runtime.Type, "dotnet", StringComparison.OrdinalIgnoreCase);

        var startInfo = new ProcessStartInfo
        {
            FileName = isDotnet ? "dotnet" : entryPoint,
            Arguments = isDotnet ? $"\"{entryPoint}\" {arguments}" : arguments,
            WorkingDirectory = Path.GetFullPath(Path.Combine(_extensionPath, runtime.WorkingDirectory)),
            UseShellExecute = false
        };
        startInfo.Environment["MELDETRO_AGENT_ID"] = _agentId.ToString();

        Process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Could not start {ExtensionId}");
        StartTime = DateTime.UtcNow;
        _logger.LogInformation("Started extension {ExtensionId} (PID: {Pid})", ExtensionId, Process.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the extension again after Health.RestartDelaySeconds.
    /// </summary>
    public async Task RestartAsync(CancellationToken ct)
    {
        RestartCount++;
        await Task.Delay(TimeSpan.FromSeconds(Manifest.Health.RestartDelaySeconds), ct);
        await StartAsync(ct);
    }

    /// <summary>
    /// Waits Health.ShutdownTimeoutSeconds for the process to end, then kills its tree.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        if (!IsRunning)
        {
            return;
        }

        var process = Process!;

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(Manifest.Health.ShutdownTimeoutSeconds));
        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
            _logger.LogInformation("Extension {ExtensionId} exited", ExtensionId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Extension {ExtensionId} did not exit in time, killing it", ExtensionId);
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
        }
    }
}
