/*
 * Writes each run record as one JSON object per line: start, event, end and approval records go to
 * the output writer, and errors go to the error writer. The Web serializer defaults camel-case
 * anonymous-type property names and keep null values. Keys of the RenderEnd dictionary are written
 * exactly as given.
 */
using System.Text.Json;

namespace PelvoRia.Rendering;

public sealed record CliJsonPatch(string TargetPath, string Diff);

public sealed class JsonRenderer(TextWriter output, TextWriter error) : IRunRenderer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The start record carries a fixed sequence of 1.
    /// </summary>
    public void RenderStart(RunDescriptor descriptor) => Emit(output, new
    {
        type = "run_start",
        sequence = 1,
        taskId = descriptor.TaskId,
        workspace = descriptor.Workspace,
        mode = descriptor.Mode,
        provider = descriptor.Provider,
        model = descriptor.Model,
        version = descriptor.CliVersion
    });

    public void RenderEvent(GarneTo.Contracts.Worker.WorkerTaskEvent item)
    {
        // The name is copied only when the payload is an object with a string eventName property;
        // otherwise eventName is written as null.
        var name = item.Payload.ValueKind is JsonValueKind.Object
            && item.Payload.TryGetProperty("eventName", out var eventName)
            && eventName.ValueKind is JsonValueKind.String
                ? eventName.GetString()
                : null;

        Emit(output, new
        {
            type = "event",
            sequence = item.Sequence,
            timestamp = item.TimestampUtc,
            eventName = name,
            payload = item.Payload
        });
    }

    public void RenderEnd(RunCompletion completion)
    {
        // The cast drops fractional milliseconds, so a duration of 1234.9 ms becomes 1234.
        var body = new Dictionary<string, object>
        {
            ["type"] = "run_end",
            ["status"] = completion.Status,
            ["exitCode"] = completion.ExitCode,
            ["message"] = completion.Message,
            ["durationMs"] = (long)completion.Duration.TotalMilliseconds,
            ["usage"] = new { completion.Usage.Calls, completion.Usage.InputTokens, completion.Usage.OutputTokens },
            ["changedFiles"] = completion.ChangedFiles
        };
        // The usage entry is replaced in turn, each later form repeating the earlier fields, so
        // the last non-null of PhaseWallTime, SubInvestigations and ProofMetrics sets its shape.
        // With only ProofMetrics set, phaseWallTime and subInvestigations appear as null.
        if (completion.Usage.PhaseWallTime is { } phaseWallTime)
            body["usage"] = new
            {
                completion.Usage.Calls,
                completion.Usage.InputTokens,
                completion.Usage.OutputTokens,
                phaseWallTime
            };
        // Outcome, noticed and findings are added only when non-null, so an absent value drops the
        // key instead of writing null.
        if (completion.Outcome is { } outcome)
            body["outcome"] = outcome;
        if (completion.Usage.SubInvestigations is { } investigations)
            body["usage"] = new
            {
                completion.Usage.Calls,
                completion.Usage.InputTokens,
                completion.Usage.OutputTokens,
                completion.Usage.PhaseWallTime,
                subInvestigations = investigations
            };
        if (completion.Usage.ProofMetrics is { } proofMetrics)
            body["usage"] = new
            {
                completion.Usage.Calls,
                completion.Usage.InputTokens,
                completion.Usage.OutputTokens,
                completion.Usage.PhaseWallTime,
                completion.Usage.SubInvestigations,
                proofMetrics
            };
        if (completion.Noticed is { } noticed)
            body["noticed"] = noticed;
        if (completion.Findings is { } findings)
            body["findings"] = findings;
        Emit(output, body);
    }

    public void RenderError(string message) => Emit(error, new { type = "error", message });

    /// <summary>
    /// When patches is not passed it stays null and is written as a null field.
    /// </summary>
    public void RenderApprovalRequest(string kind, string id, string tool, IReadOnlyList<string> targets, IReadOnlyList<CliJsonPatch> patches = null)
        => Emit(output, new { type = "approval_request", kind, id, tool, targets, patches });
    public void RenderApprovalDecision(string id, string decision, string source)
        => Emit(output, new { type = "approval_decision", id, decision, source });

    /// <summary>
    /// Serializing without indentation keeps every record on exactly one line.
    /// </summary>
    private static void Emit(TextWriter writer, object value) => writer.WriteLine(JsonSerializer.Serialize(value, Json));
}
