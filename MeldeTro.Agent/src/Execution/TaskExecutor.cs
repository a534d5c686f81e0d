using System.Diagnostics;
using System.Runtime.InteropServices;
using MeldeTro.Contracts.Tasks;
using Microsoft.Extensions.Logging;

namespace MeldeTro.Agent.Execution;

/// <summary>
/// Runs one server-sent script job from a temp file and turns every outcome, including failures,
/// into a TaskExecutionResult instead of throwing.
/// </summary>
public class TaskExecutor
{
    private readonly ILogger<TaskExecutor> _logger;
    private readonly string _tempPath;

    public TaskExecutor(ILogger<TaskExecutor> logger)
    {
        _logger = logger;
        // Every job writes into this one folder under the service account's temp path. The
        // constructor creates it with a new random name that only the agent's account may use, so
        // no other user can make or change it beforehand, and a later write can assume it exists.
        _tempPath = Directory.CreateTempSubdirectory("MeldeTro-Scripts-").FullName;
    }

    public async Task<TaskExecutionResult> ExecuteAsync(AgentTaskDto task, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Executing task {ExecutionId} - Package: {PackageName}",
            task.ExecutionId, task.PackageName);

        var result = new TaskExecutionResult { ExecutionId = task.ExecutionId };
        string? scriptPath = null;

        try
        {
            // Write script to file
            scriptPath = await WriteScriptToFileAsync(task);
            _logger.LogDebug("Script written to {ScriptPath}", scriptPath);

            // Execute based on script type
            var (exitCode, output, errorOutput) = await ExecuteScriptAsync(
                scriptPath,
                task.ScriptType,
                task.Parameters,
                task.TimeoutSeconds,
                cancellationToken);

            result.ExitCode = exitCode;
            result.Output = output;
            result.ErrorOutput = errorOutput;
            // Only exit code 0 counts as success. Any non-zero code from the script is reported as
            // a failure with its output kept.
            result.Success = exitCode == 0;

            _logger.LogInformation("Task {ExecutionId} completed with exit code {ExitCode}",
                task.ExecutionId, exitCode);
        }
        catch (OperationCanceledException)
        {
            // The negative codes -1 (cancelled), -2 (timed out) and -99 (agent-side error) mark
            // outcomes the agent produced rather than the script.
            result.ExitCode = -1;
            result.ErrorOutput = "Task execution was cancelled";
            result.Success = false;
            _logger.LogWarning("Task {ExecutionId} was cancelled", task.ExecutionId);
        }
        catch (TimeoutException)
        {
            result.ExitCode = -2;
            result.ErrorOutput = $"Task execution timed out after {task.TimeoutSeconds} seconds";
            result.Success = false;
            _logger.LogWarning("Task {ExecutionId} timed out", task.ExecutionId);
        }
        catch (Exception ex)
        {
            // An unsupported ScriptType also ends up here, because WriteScriptToFileAsync throws
            // NotSupportedException before anything is written.
            result.ExitCode = -99;
            result.ErrorOutput = $"Execution failed: {ex.Message}";
            result.Success = false;
            _logger.LogError(ex, "Task {ExecutionId} execution failed", task.ExecutionId);
        }
        finally
        {
            // Cleanup temp script file
            if (scriptPath != null && File.Exists(scriptPath))
            {
                try
                {
                    File.Delete(scriptPath);
                    _logger.LogDebug("Cleaned up script file {ScriptPath}", scriptPath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to clean up script file {ScriptPath}", scriptPath);
                }
            }
        }

        return result;
    }

    private async Task<string> WriteScriptToFileAsync(AgentTaskDto task)
    {
        // This mapping must stay in step with GetExecutableAndArguments. A type accepted here but
        // missing there would write a file and then fail.
        var extension = task.ScriptType.ToLowerInvariant() switch
        {
            "powershell" => ".ps1",
            "batch" => ".bat",
            "python" => ".py",
            _ => throw new NotSupportedException($"Unsupported script type: {task.ScriptType}")
        };

        // The file is named after ExecutionId, so a repeated id overwrites the earlier script
        // file.
        var scriptPath = Path.Combine(_tempPath, $"{task.ExecutionId}{extension}");
        await File.WriteAllTextAsync(scriptPath, task.ScriptContent);

        return scriptPath;
    }

    private async Task<(int exitCode, string output, string errorOutput)> ExecuteScriptAsync(
        string scriptPath,
        string scriptType,
        string? parameters,
        int timeoutSeconds,
        CancellationToken cancellationToken)
    {
        var (executable, arguments) = GetExecutableAndArguments(scriptPath, scriptType, parameters);
        _logger.LogDebug("Executing: {Executable} {Arguments}", executable, arguments);

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(scriptPath)
        };

        using var process = new Process { StartInfo = startInfo };
        var outputBuilder = new System.Text.StringBuilder();
        var errorBuilder = new System.Text.StringBuilder();

        // Handlers are attached before Start and BeginOutputReadLine, so no early lines are
        // missed. Reading both streams asynchronously stops a full pipe from blocking the child.
        // Null Data marks end of stream and is skipped.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                outputBuilder.AppendLine(e.Data);
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                errorBuilder.AppendLine(e.Data);
            }
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The timeout clock starts only after the process has started. A timeout of 0 seconds
        // cancels at once, so the job is killed and reported as timed out.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            await process.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            try
            {
                // The whole tree is killed because cmd.exe, powershell.exe and python.exe may have
                // started children that would otherwise keep running. A failed kill is ignored so
                // the timeout is still reported.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Ignore kill errors
            }
            throw new TimeoutException($"Script execution timed out after {timeoutSeconds} seconds");
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Ignore kill errors
            }
            // The original OperationCanceledException is rethrown so ExecuteAsync reports it as
            // cancelled (-1).
            throw;
        }

        return (process.ExitCode, outputBuilder.ToString(), errorBuilder.ToString());
    }

    private static (string executable, string arguments) GetExecutableAndArguments(
        string scriptPath,
        string scriptType,
        string? parameters)
    {
        // Parameters are appended verbatim, unquoted, after the script path. Only the path is
        // quoted, which keeps paths with spaces working. Null or whitespace parameters add
        // nothing.
        var paramSuffix = string.IsNullOrWhiteSpace(parameters) ? "" : $" {parameters}";

        return scriptType.ToLowerInvariant() switch
        {
            "powershell" => (
                "powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"{paramSuffix}"
            ),
            "batch" => (
                "cmd.exe",
                $"/c \"{scriptPath}\"{paramSuffix}"
            ),
            "python" => (
                "python.exe",
                $"\"{scriptPath}\"{paramSuffix}"
            ),
            _ => throw new NotSupportedException($"Unsupported script type: {scriptType}")
        };
    }
}

public class TaskExecutionResult
{
    public Guid ExecutionId { get; set; }
    public int ExitCode { get; set; }
    public string? Output { get; set; }
    public string? ErrorOutput { get; set; }
    public bool Success { get; set; }
}
