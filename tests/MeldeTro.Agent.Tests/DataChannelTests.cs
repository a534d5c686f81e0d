using System.Net;
using System.Text.Json;
using MeldeTro.Agent.Core.Communication;
using MeldeTro.Agent.Core.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace MeldeTro.Agent.Tests;

public class DataChannelTests
{
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.BadRequest)]
    public async Task ClientErrors_AreNotRetried(HttpStatusCode status)
    {
        var handler = new FakeHttpHandler(_ => (status, "{}"));
        var channel = new DataChannel(handler.Client(), NullLogger<DataChannel>.Instance,
            new CoreState { AgentId = Guid.NewGuid(), ApiKey = "key" });

        var result = await channel.SubmitLogsAsync(JsonSerializer.SerializeToElement(new[] { "line" }));

        Assert.False(result.Success);
        Assert.False(result.ShouldRetry);
        Assert.Equal(status, result.StatusCode);
        Assert.Equal(status == HttpStatusCode.Unauthorized ? DataSubmissionResult.AuthenticationRequired().ErrorMessage : "{}",
            result.ErrorMessage);
        Assert.Single(handler.Requests);
    }
}
