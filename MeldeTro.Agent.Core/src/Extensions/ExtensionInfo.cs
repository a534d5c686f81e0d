namespace MeldeTro.Agent.Core.Extensions;

/// <summary>
/// A snapshot of one extension's state.
/// </summary>
public class ExtensionInfo
{
    /// <summary>The extension id.</summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>The display name.</summary>
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>The installed version.</summary>
    public string Version { get; init; } = string.Empty;
    /// <summary>Whether its process is running.</summary>
    public bool IsRunning { get; init; }
    /// <summary>How many restarts were attempted.</summary>
    public int RestartCount { get; init; }
    /// <summary>When its process was last started (UTC).</summary>
    public DateTime? StartTime { get; init; }
}
