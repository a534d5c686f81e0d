using System.Text.Json;
using MeldeTro.Agent.Collectors;
using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.Core.Communication;
using MeldeTro.Agent.Execution;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Core.Services;

/// <summary>
/// The agent's own work once it is registered: hardware and software inventory every
/// InventoryIntervalHours, and the server's pending script tasks every TaskPollIntervalSeconds.
/// </summary>
public class AgentWorker : BackgroundService
{
    private readonly ILogger<AgentWorker> _logger;
    private readonly AgentSettings _settings;
    private readonly AgentState _state;
    private readonly RegistrationService _registrationService;
    private readonly DataChannel _dataChannel;
    private readonly HardwareCollector _hardwareCollector;
    private readonly SoftwareCollector _softwareCollector;
    private readonly TaskExecutor _taskExecutor;

    public AgentWorker(
        ILogger<AgentWorker> logger,
        AgentSettings settings,
        AgentState state,
        RegistrationService registrationService,
        DataChannel dataChannel,
        HardwareCollector hardwareCollector,
        SoftwareCollector softwareCollector,
        TaskExecutor taskExecutor)
    {
        _logger = logger;
        _settings = settings;
        _state = state;
        _registrationService = registrationService;
        _dataChannel = dataChannel;
        _hardwareCollector = hardwareCollector;
        _softwareCollector = softwareCollector;
        _taskExecutor = taskExecutor;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _registrationService.RegistrationCompleted.WaitAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            if (_state.LastInventoryCollection == null
                || DateTime.UtcNow - _state.LastInventoryCollection >= TimeSpan.FromHours(_settings.InventoryIntervalHours))
            {
                await SendInventoryAsync(stoppingToken);
            }

            foreach (var task in await _dataChannel.GetPendingTasksAsync(stoppingToken))
            {
                var result = await _taskExecutor.ExecuteAsync(task, stoppingToken);
                await _dataChannel.SubmitTaskResultAsync(
                    JsonSerializer.SerializeToElement(result, JsonSerializerOptions.Web), stoppingToken);
            }

            await Task.Delay(TimeSpan.FromSeconds(_settings.TaskPollIntervalSeconds), stoppingToken);
        }
    }

    private async Task SendInventoryAsync(CancellationToken ct)
    {
        var hardware = await _hardwareCollector.CollectAsync(ct);
        await _dataChannel.SubmitInventoryAsync(
            JsonSerializer.SerializeToElement(hardware, JsonSerializerOptions.Web), "hardware", hardware.CollectedAt, ct);

        var collectedAt = DateTime.UtcNow;
        var software = await _softwareCollector.CollectAsync(ct);
        await _dataChannel.SubmitInventoryAsync(
            JsonSerializer.SerializeToElement(software, JsonSerializerOptions.Web), "software", collectedAt, ct);

        _state.LastInventoryCollection = DateTime.UtcNow;
        _logger.LogInformation("Inventory sent");
    }
}
