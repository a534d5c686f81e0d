using MeldeTro.Agent.Configuration;
using MeldeTro.Agent.SDK.Abstractions;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

public class LifecycleTests
{
    [Fact]
    public async Task ExtensionBase_StartNeedsInitialize_StopTwiceIsHarmless_HealthFollowsState()
    {
        var extension = new CountingExtension();
        Assert.Equal(HealthStatus.Unhealthy, extension.GetHealth().Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => extension.StartAsync(CancellationToken.None));

        await extension.InitializeAsync(new ExtensionContext(NullLogger.Instance, null!, null!, null!, Guid.Empty, "", ""), CancellationToken.None);
        await extension.StartAsync(CancellationToken.None);
        Assert.Equal(HealthStatus.Healthy, extension.GetHealth().Status);

        await extension.StopAsync(CancellationToken.None);
        await extension.StopAsync(CancellationToken.None);
        Assert.Equal(1, extension.Stops);
        Assert.Equal("Extension not running", extension.GetHealth().Message);
    }

    [Fact]
    public void AgentState_ThirdAuthFailureNeedsReregistration_BackoffCapsAt30Seconds()
    {
        var state = new AgentState();
        state.RecordAuthFailure();
        state.RecordAuthFailure();
        Assert.False(state.NeedsReregistration);
        state.RecordAuthFailure();
        Assert.True(state.NeedsReregistration);

        Assert.Equal(TimeSpan.FromSeconds(1), state.GetBackoffDelay());
        for (var i = 0; i < 7; i++)
        {
            state.RecordConnectionFailure();
        }
        Assert.Equal(TimeSpan.FromSeconds(30), state.GetBackoffDelay());
    }
}
