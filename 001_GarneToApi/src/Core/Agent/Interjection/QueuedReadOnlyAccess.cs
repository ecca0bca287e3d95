using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>The workspace paths a queued read-only task may read; it may write none.</summary>
public sealed record QueuedReadOnlyAccess([property: JsonPropertyName("paths")] IReadOnlyList<string> Paths);

/// <summary>
/// Accepts null, or a short token of letters, digits and <c>- _ . :</c> (a queue id or a placement
/// such as <c>after:q-1234</c>); anything else is refused.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed partial class ReadableIdentifierAttribute : ValidationAttribute
{
    public int MaximumLength { get; set; } = 128;

    public override bool IsValid(object? value) =>
        value is null || value is string text && text.Length <= MaximumLength && Token().IsMatch(text);

    [GeneratedRegex("^[A-Za-z0-9_.:-]+$")]
    private static partial Regex Token();
}
