/*
 * Sends agent data (inventory, logs, task results, monitoring) to the server over HTTP, and pulls
 * the extension catalog, pending tasks and extension packages from it. Before its requests, each
 * method refreshes the X-Api-Key header from the shared CoreState. Every agent-specific URL embeds
 * the agent id read from that same state when the call is made. The four submit methods shape a
 * payload and hand it to SubmitAsync, which owns retries and maps responses to a
 * DataSubmissionResult. The read methods and the download catch failures, log them and return an
 * empty list or false instead of throwing.
 */
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Contracts.Common;
using MeldeTro.Contracts.Extensions;
using MeldeTro.Contracts.Tasks;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace MeldeTro.Agent.Core.Communication;

/// <summary>
/// Channel for sending data to the server (HTTP-based).
/// </summary>
public class DataChannel
{
    /// <summary>
    /// Shared client whose default headers EnsureApiKeyHeader rewrites; the relative paths used
    /// throughout resolve against its BaseAddress.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<DataChannel> _logger;
    private readonly CoreState _coreState;

    /// <summary>
    /// Read through CoreState on every use, so a URL built after the agent id changes uses the new
    /// id.
    /// </summary>
    private Guid AgentId => _coreState.AgentId;

    // Retry configuration with exponential backoff
    private static readonly int[] RetryDelays = { 1, 2, 4, 8, 16 }; // seconds

    public DataChannel(HttpClient httpClient, ILogger<DataChannel> logger, CoreState coreState)
    {
        _httpClient = httpClient;
        _logger = logger;
        _coreState = coreState;
    }

    /// <summary>
    /// Ensures the X-Api-Key header is set with the current valid token.
    /// Called before each request to pick up token updates after registration/approval.
    /// </summary>
    private void EnsureApiKeyHeader()
    {
        // A null or empty key leaves any previously set header untouched, so the earlier key keeps
        // being sent.
        var currentApiKey = _coreState.ApiKey;
        if (!string.IsNullOrEmpty(currentApiKey))
        {
            // Remove comes first because Add on DefaultRequestHeaders appends another value
            // instead of replacing the existing one.
            _httpClient.DefaultRequestHeaders.Remove("X-Api-Key");
            _httpClient.DefaultRequestHeaders.Add("X-Api-Key", currentApiKey);
        }
    }

    /// <summary>
    /// Submits collected inventory to the server.
    /// </summary>
    public async Task<DataSubmissionResult> SubmitInventoryAsync(
        JsonElement data,
        string type,
        DateTime collectedAt,
        CancellationToken ct = default)
    {
        // The inventory body carries no agent id, so the agent is identified only by the URL path;
        // collectedAt comes from the caller rather than being stamped at send time.
        var request = new
        {
            type,
            collectedAt,
            data
        };

        return await SubmitAsync(
            $"/api/agents/{AgentId}/inventory",
            request,
            ct);
    }

    /// <summary>
    /// Submits logs to the server.
    /// </summary>
    public async Task<DataSubmissionResult> SubmitLogsAsync(
        JsonElement logs,
        CancellationToken ct = default)
    {
        // The timestamp is the UTC time of sending, not a time taken from the logs themselves.
        var request = new
        {
            agentId = AgentId,
            timestamp = DateTime.UtcNow,
            logs
        };

        return await SubmitAsync(
            $"/api/agents/{AgentId}/logs",
            request,
            ct);
    }

    /// <summary>
    /// Submits task execution result to the server.
    /// </summary>
    public async Task<DataSubmissionResult> SubmitTaskResultAsync(
        JsonElement result,
        CancellationToken ct = default)
    {
        // The result element is posted as-is, with no wrapper and no added agent id or timestamp.
        return await SubmitAsync(
            $"/api/agents/{AgentId}/task-result",
            result,
            ct);
    }

    /// <summary>
    /// Submits service monitoring data to the server.
    /// </summary>
    public async Task<DataSubmissionResult> SubmitMonitoringAsync(
        JsonElement data,
        CancellationToken ct = default)
    {
        var request = new
        {
            agentId = AgentId,
            timestamp = DateTime.UtcNow,
            data
        };

        return await SubmitAsync(
            $"/api/agents/{AgentId}/monitoring",
            request,
            ct);
    }

    /// <summary>
    /// Downloads and extracts an extension package from the server.
    /// </summary>
    /// <param name="extensionId">Extension ID to download</param>
    /// <param name="version">Specific version to download</param>
    /// <param name="targetPath">Path to extract the extension</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>True if successful</returns>
    public async Task<bool> DownloadAndExtractExtensionAsync(
        string extensionId,
        string version,
        string targetPath,
        CancellationToken ct)
    {
        // Any exception, including cancellation through ct, is caught below and turned into false,
        // so callers learn of failure only through the return value.
        try
        {
            _logger.LogInformation("Downloading extension {ExtensionId} v{Version}",
                extensionId, version);

            // Ensure headers are set (for large file transfers that may take time)
            EnsureApiKeyHeader();

            // Download the package
            var response = await _httpClient.GetAsync(
                $"/api/extensions/{extensionId}/download/{version}",
                ct);

            // A non-success response returns before any temp file or staging directory is created.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("Failed to download extension {ExtensionId}: {Status}",
                    extensionId, response.StatusCode);
                return false;
            }

            // Save to temp file
            var tempFile = Path.GetTempFileName();
            // The package is unpacked beside the installed version first, so a corrupt package
            // leaves that version in place.
            var stagingPath = Path.Combine(targetPath, extensionId + ".download");
            try
            {
                await using (var fileStream = new FileStream(tempFile, FileMode.Create))
                {
                    // The stream is disposed at the end of this block, so the file is closed
                    // before the zip reader opens it.
                    await response.Content.CopyToAsync(fileStream, ct);
                }

                // Extract to target directory
                var extensionPath = Path.Combine(targetPath, extensionId);
                // If extraction throws, the finally block removes the partial staging directory
                // and the catch reports false.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempFile, stagingPath);

                // Remove old version if exists
                if (Directory.Exists(extensionPath))
                {
                    // The old version is deleted only after the new one has fully extracted; Move
                    // then renames staging into place within the same parent directory.
                    Directory.Delete(extensionPath, true);
                }

                Directory.Move(stagingPath, extensionPath);

                _logger.LogInformation("Extension {ExtensionId} v{Version} extracted to {Path}",
                    extensionId, version, extensionPath);

                return true;
            }
            finally
            {
                // Cleanup temp file
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
                // After a successful Move, staging no longer exists, so this only clears leftovers
                // from a failed extract or move.
                if (Directory.Exists(stagingPath))
                    Directory.Delete(stagingPath, true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading extension {ExtensionId}", extensionId);
            return false;
        }
    }

    /// <summary>
    /// Gets the extension catalog (list of assigned extensions).
    /// </summary>
    public async Task<List<ExtensionCatalogEntryDto>> GetExtensionCatalogAsync(CancellationToken ct)
    {
        try
        {
            // Ensure headers are set
            EnsureApiKeyHeader();

            var response = await _httpClient.GetAsync("/api/extensions/catalog", ct);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<ApiResponse<List<ExtensionCatalogEntryDto>>>(ct);

                // A successful status with Success false or null Data falls through to the warning
                // below, which then logs a success status code.
                if (result?.Success == true && result.Data != null)
                {
                    _logger.LogDebug("Retrieved {Count} extensions from catalog", result.Data.Count);
                    return result.Data;
                }
            }

            _logger.LogWarning("Failed to get extension catalog: {Status}", response.StatusCode);
            // An empty catalog and a failed fetch both yield an empty list, so callers cannot tell
            // them apart.
            return new List<ExtensionCatalogEntryDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting extension catalog");
            return new List<ExtensionCatalogEntryDto>();
        }
    }

    /// <summary>
    /// Gets the script tasks the server has pending for this agent.
    /// </summary>
    public async Task<List<AgentTaskDto>> GetPendingTasksAsync(CancellationToken ct)
    {
        try
        {
            // Ensure headers are set
            EnsureApiKeyHeader();

            var response = await _httpClient.GetAsync($"/api/agents/{AgentId}/tasks", ct);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<ApiResponse<List<AgentTaskDto>>>(ct);

                // Same fall-through as the catalog: Success false or null Data produces the
                // warning and an empty list.
                if (result?.Success == true && result.Data != null)
                {
                    _logger.LogDebug("Retrieved {Count} pending tasks", result.Data.Count);
                    return result.Data;
                }
            }

            _logger.LogWarning("Failed to get pending tasks: {Status}", response.StatusCode);
            return new List<AgentTaskDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting pending tasks");
            return new List<AgentTaskDto>();
        }
    }

    #region Private Methods

    /// <summary>
    /// Makes up to six attempts, the first plus one per RetryDelays entry. A success returns Ok. A
    /// 401 or another 4xx returns at once. A 5xx, an HttpRequestException or a timeout not caused
    /// by ct is retried after backoff. For example, six straight 503 responses wait 1+2+4+8+16 = 31
    /// seconds in total and return the last ServerError.
    /// </summary>
    private async Task<DataSubmissionResult> SubmitAsync<T>(
        string endpoint,
        T payload,
        CancellationToken ct)
    {
        // Always update API key before sending
        EnsureApiKeyHeader();

        // The header was set once above, so every attempt sends the same key; lastResult keeps the
        // latest retryable failure for return after the loop.
        DataSubmissionResult? lastResult = null;

        // attempt runs from 0 to 5 inclusive, one pass more than there are delays, so the final
        // attempt is followed by no wait.
        for (int attempt = 0; attempt <= RetryDelays.Length; attempt++)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync(endpoint, payload, ct);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Data submitted successfully to {Endpoint}", endpoint);
                    return DataSubmissionResult.Ok();
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _logger.LogWarning("Authentication failed (401) - token may need refresh");
                    // Returned without retrying, whatever attempt this is.
                    return DataSubmissionResult.AuthenticationRequired();
                }

                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Only the delta form of Retry-After is used; a date-form or missing header
                    // falls back to 60 seconds.
                    var retryAfter = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
                    _logger.LogWarning("Rate limited, waiting {Seconds}s", retryAfter.TotalSeconds);
                    await Task.Delay(retryAfter, ct);
                    lastResult = DataSubmissionResult.RateLimited(retryAfter);
                    // continue skips the backoff below, so the Retry-After wait replaces it, but
                    // this attempt still counts toward the six.
                    continue;
                }

                // Statuses reaching this point are non-success codes other than 401 and 429; 500
                // and above are retried, and everything else returns ClientError.
                if ((int)response.StatusCode >= 500)
                {
                    // Server error - retry
                    var errorBody = await response.Content.ReadAsStringAsync(ct);
                    _logger.LogWarning("Server error {Status}, will retry. Body: {Body}", response.StatusCode, errorBody);
                    lastResult = DataSubmissionResult.ServerError(response.StatusCode, errorBody);
                }
                else
                {
                    // Client error - don't retry
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    _logger.LogError("Request failed with {Status}, not retrying. Body: {Body}", response.StatusCode, errorContent);
                    return DataSubmissionResult.ClientError(response.StatusCode, errorContent);
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "HTTP request failed, attempt {Attempt}", attempt + 1);
                lastResult = DataSubmissionResult.NetworkError(ex.Message);
            }
            catch (TaskCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation requested by the caller propagates instead of being retried; this
                // filter also covers the Task.Delay for 429 inside this try.
                throw;
            }
            catch (TaskCanceledException ex)
            {
                // Timeout
                _logger.LogWarning(ex, "Request timed out, attempt {Attempt}", attempt + 1);
                // A TaskCanceledException without caller cancellation is treated as the client's
                // timeout and retried like a network failure.
                lastResult = DataSubmissionResult.NetworkError("Request timed out");
            }

            // Wait before retry (exponential backoff)
            if (attempt < RetryDelays.Length)
            {
                // Attempt 0 waits 1 second, attempt 4 waits 16 seconds. This delay sits outside
                // the try, so cancelling ct here throws out of the method.
                var delay = TimeSpan.FromSeconds(RetryDelays[attempt]);
                _logger.LogDebug("Retrying in {Seconds}s...", delay.TotalSeconds);
                await Task.Delay(delay, ct);
            }
        }

        _logger.LogError("All retry attempts exhausted for {Endpoint}", endpoint);
        // After six failed attempts, the most recent retryable failure is reported rather than a
        // generic error.
        return lastResult ?? DataSubmissionResult.NetworkError("All retries exhausted");
    }

    #endregion
}
