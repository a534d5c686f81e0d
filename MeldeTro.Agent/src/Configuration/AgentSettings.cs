namespace MeldeTro.Agent.Configuration;

public class AgentSettings
{
    public const string SectionName = "AgentSettings";

    public string ApiBaseUrl { get; set; } = "https://localhost:5001";
    public int HeartbeatIntervalSeconds { get; set; } = 60;
    public int InventoryIntervalHours { get; set; } = 6;
    public int TaskPollIntervalSeconds { get; set; } = 30;
    public int RegistrationRetryDelaySeconds { get; set; } = 30;
    public int MaxRegistrationRetries { get; set; } = 10;
    public bool ValidateSslCertificate { get; set; } = true;

    /// <summary>
    /// How often to check for agent updates (in minutes).
    /// Default: 60 minutes (1 hour).
    /// </summary>
    public int UpdateCheckIntervalMinutes { get; set; } = 60;
}

public class AgentState
{
    public Guid? AgentId { get; set; }
    public string? ApiKey { get; set; }
    /// <summary>
    /// Registration needs both an id and a non-empty key. Having either one alone counts as
    /// unregistered.
    /// </summary>
    public bool IsRegistered => AgentId.HasValue && !string.IsNullOrEmpty(ApiKey);
    public DateTime? LastHeartbeat { get; set; }
    public DateTime? LastInventoryCollection { get; set; }

    /// <summary>
    /// Number of consecutive 401 errors received.
    /// Used to detect when credentials are truly revoked vs temporary issues.
    /// </summary>
    public int ConsecutiveAuthFailures { get; set; }

    /// <summary>
    /// Flag indicating that re-registration is needed due to auth failures.
    /// </summary>
    public bool NeedsReregistration { get; set; }

    /// <summary>
    /// Number of consecutive connection failures for exponential backoff.
    /// </summary>
    public int ConsecutiveConnectionFailures { get; set; }

    /// <summary>
    /// Timestamp of the last connection failure.
    /// </summary>
    public DateTime? LastConnectionFailure { get; set; }

    /// <summary>
    /// A single 401 only increments the counter. At the third consecutive failure
    /// NeedsReregistration is set, and it stays set until ClearCredentials runs.
    /// </summary>
    public void RecordAuthFailure()
    {
        ConsecutiveAuthFailures++;
        
        // Only flag re-registration after multiple consecutive failures
        if (ConsecutiveAuthFailures >= 3)
        {
            NeedsReregistration = true;
        }
    }

    public void ResetAuthFailures()
    {
        // This resets only the counter and leaves NeedsReregistration untouched.
        ConsecutiveAuthFailures = 0;
    }

    public void RecordConnectionFailure()
    {
        ConsecutiveConnectionFailures++;
        LastConnectionFailure = DateTime.UtcNow;
    }

    public void ResetConnectionFailures()
    {
        ConsecutiveConnectionFailures = 0;
    }

    /// <summary>
    /// Calculate the backoff delay based on consecutive connection failures.
    /// Returns 1, 2, 4, 8, 16 or 30 seconds (max).
    /// </summary>
    public TimeSpan GetBackoffDelay()
    {
        // The exponent is capped at 5 and the result at 30 s. For example, 0 failures gives 1 s, 3
        // gives 8 s, and 5 or more gives min(30, 32) = 30 s.
        var delaySeconds = Math.Min(
            30,
            Math.Pow(2, Math.Min(ConsecutiveConnectionFailures, 5)));
        return TimeSpan.FromSeconds(delaySeconds);
    }

    /// <summary>
    /// Resets registration state for a fresh registration. The connection-failure counters are left
    /// untouched.
    /// </summary>
    public void ClearCredentials()
    {
        AgentId = null;
        ApiKey = null;
        NeedsReregistration = false;
        ConsecutiveAuthFailures = 0;
    }
}
