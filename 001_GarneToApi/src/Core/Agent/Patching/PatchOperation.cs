/*
 * Holds one patch operation: its type, content and reason, plus an optional symbol name, anchor
 * text, line range and search/replace texts.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public sealed class PatchOperation
{
    public PatchOperationType OperationType { get; init; }
    public string Content { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public string? SymbolName { get; init; }
    public string? AnchorText { get; init; }
    public int? StartLine { get; init; }
    public int? EndLine { get; init; }
    public string? SearchText { get; init; }
    public string? ReplaceText { get; init; }
}
