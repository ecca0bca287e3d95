/*
 * Checks the web-default JSON shape of WorkerTaskCreateRequest: the client-turn fields are left
 * out unless set, while conversationId is always written, as null when not given.
 */
using System.Text.Json;
using GarneTo.Contracts.Worker;
using Xunit;

namespace GarneToContracts.Tests.Cli;

public sealed class WorkerTaskCreateRequestTests
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [Fact]
    public void The_client_turn_fields_are_written_only_when_the_CLI_sets_them()
    {
        // Only the three positional values are given here, so clientTurnId and
        // interactiveSurfaceExpected must be absent rather than null.
        var bare = JsonSerializer.SerializeToElement(new WorkerTaskCreateRequest("ws1", "fix it", "dev"), Json);
        Assert.False(bare.TryGetProperty("clientTurnId", out _));
        Assert.False(bare.TryGetProperty("interactiveSurfaceExpected", out _));
        Assert.Equal(JsonValueKind.Null, bare.GetProperty("conversationId").ValueKind);

        // With the turn fields set by name, each one appears under its camel-case key.
        var full = JsonSerializer.SerializeToElement(new WorkerTaskCreateRequest("ws1", "fix it", "dev", ClientTurnId: "turn-1", ClientTurnSummary: "multi-file execution", InteractiveSurfaceExpected: true), Json);
        Assert.Equal("turn-1", full.GetProperty("clientTurnId").GetString());
        Assert.Equal("multi-file execution", full.GetProperty("clientTurnSummary").GetString());
        Assert.True(full.GetProperty("interactiveSurfaceExpected").GetBoolean());
    }
}
