using System.Net.Http.Json;
using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Http;
using MeldeTro.Contracts.Auth;
using MeldeTro.Contracts.Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Core.Services;

/// <summary>
/// Gives Core its agent identity: the credentials stored in the vault, or else a registration at
/// the server, retried as AgentSettings says.
/// </summary>
public class RegistrationService : BackgroundService
{
    private readonly ILogger<RegistrationService> _logger;
    private readonly HttpClient _httpClient;
    private readonly AgentSettings _settings;
    private readonly CoreState _coreState;
    private readonly CredentialVault _credentialVault;
    private readonly TaskCompletionSource _registrationCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="httpClient">A client whose base address is AgentSettings.ApiBaseUrl.</param>
    public RegistrationService(
        ILogger<RegistrationService> logger,
        HttpClient httpClient,
        AgentSettings settings,
        CoreState coreState,
        CredentialVault credentialVault)
    {
        _logger = logger;
        _httpClient = httpClient;
        _settings = settings;
        _coreState = coreState;
        _credentialVault = credentialVault;
    }

    /// <summary>
    /// Completes once CoreState holds an agent id and API key.
    /// </summary>
    public Task RegistrationCompleted => _registrationCompleted.Task;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_credentialVault.LoadCredentials() && _credentialVault.TryGetAgentId(out var storedAgentId))
        {
            Complete(storedAgentId, await _credentialVault.GetApiKeyAsync(stoppingToken));
            _logger.LogInformation("Using stored credentials for agent {AgentId}", storedAgentId);
            return;
        }

        for (var attempt = 1; attempt <= _settings.MaxRegistrationRetries; attempt++)
        {
            var result = await RegisterAsync(stoppingToken);
            if (result.Success && result.Data != null)
            {
                _credentialVault.Initialize(_settings.ApiBaseUrl, result.Data.ApiKey, result.Data.AgentId);
                Complete(result.Data.AgentId, result.Data.ApiKey);
                _logger.LogInformation("Registered as agent {AgentId}", result.Data.AgentId);
                return;
            }

            _logger.LogWarning("Registration attempt {Attempt}/{Max} failed: {Status} {Error}",
                attempt, _settings.MaxRegistrationRetries, result.StatusCode, result.ErrorMessage);
            if (attempt < _settings.MaxRegistrationRetries)
            {
                await Task.Delay(TimeSpan.FromSeconds(_settings.RegistrationRetryDelaySeconds), stoppingToken);
            }
        }

        _logger.LogError("Registration failed after {Max} attempts", _settings.MaxRegistrationRetries);
    }

    private void Complete(Guid agentId, string apiKey)
    {
        _coreState.AgentId = agentId;
        _coreState.ApiKey = apiKey;
        _registrationCompleted.TrySetResult();
    }

    private async Task<ApiCallResult<AgentCredentials>> RegisterAsync(CancellationToken ct)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(
                "/api/agents/register", new { machineName = Environment.MachineName }, ct);
            if (!response.IsSuccessStatusCode)
            {
                return new ApiCallResult<AgentCredentials>(false, null, response.StatusCode,
                    await response.Content.ReadAsStringAsync(ct));
            }

            var body = await response.Content.ReadFromJsonAsync<ApiResponse<AgentCredentials>>(ct);
            return new ApiCallResult<AgentCredentials>(body?.Success == true && body.Data != null, body?.Data, response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new ApiCallResult<AgentCredentials>(false, null, null, ex.Message);
        }
    }
}
