using MeldeTro.Agent.Execution;
using MeldeTro.Contracts.Tasks;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

/// <summary>
/// TaskExecutor with the interpreters of stubs/bin off Windows.
/// </summary>
public class TaskExecutorTests
{
    private readonly TaskExecutor _executor = new(NullLogger<TaskExecutor>.Instance);

    public TaskExecutorTests() => StandIns.Use();

    [Theory]
    [InlineData("python", "print('hello from python')", 0, "hello from python")]
    [InlineData("batch", "echo failing\nexit 3", 3, "failing")]
    [InlineData("powershell", "Write-Output \"hello from $($PSVersionTable.PSEdition)\"", 0, "hello from Core")]
    public async Task Script_RunsThroughItsInterpreter_ExitCodeDecidesSuccess(string type, string script, int exitCode, string output)
    {
        var result = await _executor.ExecuteAsync(new AgentTaskDto { ExecutionId = Guid.NewGuid(), ScriptType = type, ScriptContent = script });

        Assert.Equal(exitCode, result.ExitCode);
        Assert.Equal(exitCode == 0, result.Success);
        Assert.Equal(output, result.Output?.Trim());
    }

    [Fact]
    public async Task ScriptPastItsTimeout_GivesMinus2_UnknownType_GivesMinus99WithNoFileLeft_InAFolderOfTheAgentsOwn()
    {
        var folder = await _executor.ExecuteAsync(new AgentTaskDto
        {
            ExecutionId = Guid.NewGuid(), ScriptType = "python", ScriptContent = "import os\nprint(os.path.dirname(os.path.abspath(__file__)))"
        });
        var scriptsPath = folder.Output!.Trim();
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(scriptsPath));

        var slow = await _executor.ExecuteAsync(new AgentTaskDto
        {
            ExecutionId = Guid.NewGuid(), ScriptType = "python", ScriptContent = "import time\ntime.sleep(30)", TimeoutSeconds = 1
        });
        Assert.Equal((-2, false), (slow.ExitCode, slow.Success));

        var unknown = new AgentTaskDto { ExecutionId = Guid.NewGuid(), ScriptType = "ruby", ScriptContent = "puts 1" };
        Assert.Equal(-99, (await _executor.ExecuteAsync(unknown)).ExitCode);
        Assert.Empty(Directory.GetFiles(scriptsPath, $"{unknown.ExecutionId}*"));
    }
}
