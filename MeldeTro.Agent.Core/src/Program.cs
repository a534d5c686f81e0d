using MeldeTro.Agent.Collectors;
using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.Core.Communication;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.Core.Services;
using MeldeTro.Agent.Execution;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The Agent Core service: registration, the IPC server and the extensions it runs, inventory and
// script tasks. A Windows service when Windows starts it as one, a console program elsewhere.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
var settings = builder.Configuration.GetSection(AgentSettings.SectionName).Get<AgentSettings>() ?? new AgentSettings();

builder.Services.AddSingleton(settings);
builder.Services.AddSingleton(_ => new HttpClient(new HttpClientHandler
{
    ServerCertificateCustomValidationCallback = settings.ValidateSslCertificate
        ? null
        : HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
})
{
    BaseAddress = new Uri(settings.ApiBaseUrl)
});
builder.Services.AddSingleton<CoreState>();
builder.Services.AddSingleton<AgentState>();
builder.Services.AddSingleton<ProcessIdentityValidator>();
builder.Services.AddSingleton<IIpcServer, NamedPipeIpcServer>();
builder.Services.AddSingleton<CredentialVault>();
builder.Services.AddSingleton<DataChannel>();
builder.Services.AddSingleton<RegistrationService>();
builder.Services.AddSingleton<HardwareCollector>();
builder.Services.AddSingleton<SoftwareCollector>();
builder.Services.AddSingleton<TaskExecutor>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<RegistrationService>());
builder.Services.AddHostedService(sp =>
{
    // The stored agent id, or Guid.Empty before the first registration.
    var vault = sp.GetRequiredService<CredentialVault>();
    vault.LoadCredentials();
    vault.TryGetAgentId(out var agentId);
    return ActivatorUtilities.CreateInstance<ExtensionManagerService>(sp, agentId);
});

builder.Services.AddHostedService<AgentWorker>();

await builder.Build().RunAsync();
