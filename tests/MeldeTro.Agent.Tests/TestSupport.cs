using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.Core.Communication;
using MeldeTro.Agent.Core.Configuration;
using MeldeTro.Agent.Core.Credentials;
using MeldeTro.Agent.Core.Ipc;
using MeldeTro.Agent.Core.Services;
using MeldeTro.Agent.SDK.Abstractions;
using MeldeTro.Agent.SDK.Ipc;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeTro.Agent.Tests;

/// <summary>
/// An HTTP handler that answers from the test's function and records every request with its body.
/// </summary>
public sealed class FakeHttpHandler : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, (HttpStatusCode Status, string Body)> _answer;

    public FakeHttpHandler(Func<HttpRequestMessage, (HttpStatusCode, string)> answer) => _answer = answer;

    public List<(string Method, string Path, string Body)> Requests { get; } = new();

    public HttpClient Client() => new(this) { BaseAddress = new Uri("http://meldetro.test") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Requests)
        {
            Requests.Add((request.Method.Method, request.RequestUri!.AbsolutePath, body));
        }
        var (status, answer) = _answer(request);
        return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
    }
}

/// <summary>
/// A plain pipe client that speaks the one-line-of-JSON wire format.
/// </summary>
public sealed class RawPipeClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;

    private RawPipeClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        _reader = new StreamReader(pipe);
        _writer = new StreamWriter(pipe) { AutoFlush = true };
    }

    public static async Task<RawPipeClient> ConnectAsync(string pipeName)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        return new RawPipeClient(pipe);
    }

    public async Task<IpcMessage> RequestAsync(string source, string action, object? payload = null)
    {
        var request = new IpcMessage
        {
            Type = IpcMessageType.Request,
            Action = action,
            Source = source,
            Payload = payload == null ? null : JsonSerializer.SerializeToElement(payload)
        };
        await _writer.WriteLineAsync(JsonSerializer.Serialize(request));
        var answer = await ReadAsync() ?? throw new IOException("Connection closed");
        Assert.Equal(request.Id, answer.CorrelationId);
        return answer;
    }

    /// <summary>
    /// The next message, or null when the server closed the connection.
    /// </summary>
    public async Task<IpcMessage?> ReadAsync()
    {
        var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15));
        return line == null ? null : JsonSerializer.Deserialize<IpcMessage>(line);
    }

    public async ValueTask DisposeAsync() => await _pipe.DisposeAsync();
}

/// <summary>
/// Keeps the machine's stored agent credentials aside while a test writes its own.
/// </summary>
public sealed class StoredCredentialsScope : IDisposable
{
    private static readonly string CredentialsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DORVOLOR", "MeldeTro", "Agent", "credentials.dat");

    private readonly byte[]? _saved = File.Exists(CredentialsPath) ? File.ReadAllBytes(CredentialsPath) : null;

    public StoredCredentialsScope() => Delete();

    public void Dispose()
    {
        Delete();
        if (_saved != null)
        {
            File.WriteAllBytes(CredentialsPath, _saved);
        }
    }

    private static void Delete()
    {
        if (File.Exists(CredentialsPath))
        {
            File.Delete(CredentialsPath);
        }
    }
}

/// <summary>
/// Keeps everything in Core's extensions folder aside while a test puts its own extensions there.
/// </summary>
public sealed class ExtensionsFolderScope : IDisposable
{
    public static readonly string ExtensionsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DORVOLOR", "MeldeTro", "Agent", "extensions");

    private readonly string _aside = $"{ExtensionsPath}.aside-{Guid.NewGuid():N}";

    public ExtensionsFolderScope()
    {
        if (Directory.Exists(ExtensionsPath))
        {
            Directory.Move(ExtensionsPath, _aside);
        }
        Directory.CreateDirectory(ExtensionsPath);
    }

    public void Dispose()
    {
        if (Directory.Exists(_aside))
        {
            Directory.Delete(ExtensionsPath, true);
            Directory.Move(_aside, ExtensionsPath);
        }
    }
}

/// <summary>
/// Core's IPC server, vault and extension manager (with its IPC handlers), wired as the program wires them.
/// </summary>
public static class CoreParts
{
    public static (NamedPipeIpcServer, ExtensionManagerService, CredentialVault) Create(FakeHttpHandler handler,
        ProcessIdentityValidator validator, CoreState coreState, string pipeName, bool startRegistration)
    {
        var server = new NamedPipeIpcServer(NullLogger<NamedPipeIpcServer>.Instance, validator, pipeName);
        var vault = new CredentialVault(NullLogger<CredentialVault>.Instance, server);
        var registration = new RegistrationService(NullLogger<RegistrationService>.Instance, handler.Client(),
            new AgentSettings(), coreState, vault);
        if (startRegistration)
        {
            _ = registration.StartAsync(CancellationToken.None);
        }
        var dataChannel = new DataChannel(handler.Client(), NullLogger<DataChannel>.Instance, coreState);
        var manager = new ExtensionManagerService(NullLogger<ExtensionManagerService>.Instance, server, validator,
            vault, dataChannel, registration, coreState.AgentId);
        return (server, manager, vault);
    }
}

/// <summary>
/// An extension that tells when it has started and counts its stops.
/// </summary>
public sealed class CountingExtension : ExtensionBase
{
    public const string ExtensionId = "ext.sdk";
    public TaskCompletionSource Started { get; } = new();
    public int Stops { get; private set; }
    public override string Id => ExtensionId;
    public override string Version => "1.0.0";
    protected override Task OnInitializeAsync(CancellationToken ct) => Task.CompletedTask;
    protected override Task OnStartAsync(CancellationToken ct) => Task.FromResult(Started.TrySetResult());

    protected override Task OnStopAsync(CancellationToken ct)
    {
        Stops++;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Points the WMI and registry stand-ins at the test data and, off Windows, puts the interpreter
/// stand-ins of stubs/bin first on PATH, as the README's start does.
/// </summary>
public static class StandIns
{
    public static void Use()
    {
        Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", Path.Combine(AppContext.BaseDirectory, "Data", "wmi.json"));
        Environment.SetEnvironmentVariable("REGISTRY_STANDIN_FILE", Path.Combine(AppContext.BaseDirectory, "Data", "registry.json"));
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "MeldeTro.Agent.sln")))
        {
            root = root.Parent!;
        }
        var bin = Path.Combine(root.FullName, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(bin + ":"))
        {
            Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");
        }
    }
}
