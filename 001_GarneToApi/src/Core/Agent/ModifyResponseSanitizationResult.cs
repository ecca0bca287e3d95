/*
 * Holds the result of sanitizing a modify response: a validity flag, the JSON payload and issue
 * messages, plus optional no-edit declarations set through init.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Agent;

public sealed record ModifyResponseSanitizationResult(
    bool IsValid,
    JsonElement Payload,
    IReadOnlyList<string> Issues)
{
    public bool DeclaredNoEdits { get; init; }

    public bool DeclaredAlreadySatisfied { get; init; }

    public string? NoEditsReason { get; init; }
}
