using System.Text.Json;
using GarneTo.Contracts.Worker;
using PelvoRia.Rendering;
using PelvoRia.Worker;

namespace PelvoRia.App;

/// <summary>
/// Shows background tasks of the conversation that finished since the CLI last looked, then
/// tells the worker the CLI has delivered them, so each is shown once.
/// </summary>
public sealed class BackgroundResultDelivery(WorkerClient client, IRunRenderer renderer)
{
    private const string Consumer = "cli";

    public async Task DeliverAsync(string? conversationId, string workspaceRoot, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(conversationId)) return;
        var queue = await client.ListConversationQueueAsync(conversationId, workspaceRoot, cancellationToken);
        if (queue.ValueKind != JsonValueKind.Array) return;
        foreach (var item in queue.EnumerateArray())
        {
            if (Text(item, "state") != "done"
                || Text(item, "id") is not { } id
                || !item.TryGetProperty("completion", out var completion)
                || Text(completion, "answer") is not { } answer
                || completion.TryGetProperty("deliveredTo", out var delivered) && delivered.ValueKind == JsonValueKind.Array
                    && delivered.EnumerateArray().Any(consumer => consumer.ValueKind == JsonValueKind.String && consumer.GetString() == Consumer))
                continue;
            var completedAt = completion.TryGetProperty("completedAt", out var at) && at.TryGetDateTimeOffset(out var time) ? time : DateTimeOffset.UtcNow;
            renderer.RenderEvent(new WorkerTaskEvent(1, 0, id, id, "background_completion", completedAt, string.Empty,
                JsonSerializer.SerializeToElement(new { eventName = "background_completion", message = answer })));
            await client.AcknowledgeBackgroundResultAsync(conversationId, workspaceRoot, id, cancellationToken);
        }
    }

    private static string? Text(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
