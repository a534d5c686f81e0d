namespace MeldeTro.Agent.Core.Extensions;

/// <summary>
/// A snapshot of one extension's state.
/// </summary>
public class ExtensionInfo
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public bool IsRunning { get; init; }
    public int RestartCount { get; init; }
    public DateTime? StartTime { get; init; }
}
