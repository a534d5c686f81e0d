using System.Collections.Concurrent;
using System.Diagnostics;

namespace MeldeTro.Agent.Core.Ipc;

/// <summary>
/// Holds the processes Core started for each extension, so that an IPC connection is kept only
/// for an extension id whose process Core started and is still running.
/// </summary>
public class ProcessIdentityValidator
{
    private readonly ConcurrentDictionary<string, Process> _processes = new();

    /// <summary>
    /// Records the process Core started for an extension.
    /// </summary>
    public void RegisterExtension(string extensionId, Process process) => _processes[extensionId] = process;

    /// <summary>
    /// Forgets an extension's process.
    /// </summary>
    public void UnregisterExtension(string extensionId) => _processes.TryRemove(extensionId, out _);

    /// <summary>
    /// Whether a running process that Core started is registered under this extension id.
    /// </summary>
    public bool IsValidExtension(string extensionId)
    {
        if (!_processes.TryGetValue(extensionId, out var process))
        {
            return false;
        }

        try
        {
            return !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
