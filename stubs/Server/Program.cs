// Stand-in for the MeldeTro server, for machines that have none. It registers agents, serves the
// extensions in the folder named by the ExtensionsPath setting as its catalog, prints one line for
// each piece of data an agent sends, and hands out the script tasks queued for an agent. Agents and
// tasks live in memory only.

using System.Collections.Concurrent;
using System.IO.Compression;
using MeldeTro.Agent.SDK.Configuration;
using MeldeTro.Contracts.Auth;
using MeldeTro.Contracts.Common;
using MeldeTro.Contracts.Extensions;
using MeldeTro.Contracts.Tasks;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var extensionsPath = app.Configuration["ExtensionsPath"] ?? Path.Combine(AppContext.BaseDirectory, "extensions");
var agents = new ConcurrentDictionary<string, Guid>();
var tasks = new ConcurrentDictionary<Guid, ConcurrentQueue<AgentTaskDto>>();

// Every endpoint but registration needs an API key the server issued.
app.Use(async (context, next) =>
{
    if (context.Request.Path != "/api/agents/register"
        && !agents.ContainsKey(context.Request.Headers["X-Api-Key"].ToString()))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

app.MapPost("/api/agents/register", () =>
{
    var credentials = new AgentCredentials
    {
        AgentId = Guid.NewGuid(),
        ApiKey = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
    };
    agents[credentials.ApiKey] = credentials.AgentId;
    Console.WriteLine($"/api/agents/register agent {credentials.AgentId} key {credentials.ApiKey}");
    return new ApiResponse<AgentCredentials> { Success = true, Data = credentials };
});

app.MapGet("/api/extensions/catalog", async (CancellationToken ct) =>
{
    var catalog = new List<ExtensionCatalogEntryDto>();
    foreach (var (_, manifest) in await LoadManifestsAsync(ct))
    {
        catalog.Add(new ExtensionCatalogEntryDto
        {
            ExtensionId = manifest.Id,
            LatestVersion = manifest.Version,
            Platforms = string.Join(",", manifest.Compatibility.Platforms)
        });
    }
    return new ApiResponse<List<ExtensionCatalogEntryDto>> { Success = true, Data = catalog };
});

app.MapGet("/api/extensions/{id}/download/{version}", async (string id, string version, CancellationToken ct) =>
{
    var folder = (await LoadManifestsAsync(ct))
        .FirstOrDefault(e => e.Manifest.Id == id && e.Manifest.Version == version).Folder;
    if (folder == null)
    {
        return Results.NotFound();
    }

    var archive = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, archive, CompressionLevel.Fastest, includeBaseDirectory: false);
    return Results.File(archive.ToArray(), "application/zip", $"{id}-{version}.zip");
});

foreach (var endpoint in new[] { "inventory", "logs", "task-result", "monitoring" })
{
    app.MapPost($"/api/agents/{{id}}/{endpoint}", async (HttpRequest request) =>
    {
        using var reader = new StreamReader(request.Body);
        Console.WriteLine($"{request.Path} {await reader.ReadToEndAsync()}");
        return Results.Ok();
    });
}

// The operator queues a task for an agent; the agent's next poll takes the whole queue.
app.MapPost("/api/agents/{id:guid}/tasks", (Guid id, AgentTaskDto task) =>
{
    task.ExecutionId = Guid.NewGuid();
    tasks.GetOrAdd(id, _ => new ConcurrentQueue<AgentTaskDto>()).Enqueue(task);
    return new ApiResponse<AgentTaskDto> { Success = true, Data = task };
});

app.MapGet("/api/agents/{id:guid}/tasks", (Guid id) =>
{
    var pending = new List<AgentTaskDto>();
    if (tasks.TryGetValue(id, out var queue))
    {
        while (queue.TryDequeue(out var task))
        {
            pending.Add(task);
        }
    }
    return new ApiResponse<List<AgentTaskDto>> { Success = true, Data = pending };
});

app.Run();

// Each folder under ExtensionsPath with an extension.json, with its manifest.
async Task<List<(string Folder, ExtensionManifest Manifest)>> LoadManifestsAsync(CancellationToken ct)
{
    var found = new List<(string, ExtensionManifest)>();
    foreach (var folder in Directory.Exists(extensionsPath) ? Directory.GetDirectories(extensionsPath) : [])
    {
        var manifestPath = Path.Combine(folder, "extension.json");
        if (File.Exists(manifestPath))
        {
            found.Add((folder, await ExtensionManifest.LoadAsync(manifestPath, ct)));
        }
    }
    return found;
}
