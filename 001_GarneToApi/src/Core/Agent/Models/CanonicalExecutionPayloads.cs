/*
 * Plain data holders for recording an agent run: a summary of execution settings, the UI context
 * the user had open, and a trace entry that gathers one stage's request envelope, classification,
 * prompt statistics, raw and parsed model output, response envelope and validation result.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Models;

public sealed class CanonicalExecutionSummary
{
    public bool Stream { get; set; }
    public bool UseLocal { get; set; }
    public string WriteScopeSource { get; set; } = "none";
    public string? PolicyMode { get; set; }
    public bool CanWrite { get; set; }
}

public sealed class CanonicalUiContextSummary
{
    public string? SelectedText { get; set; }
    public IReadOnlyList<string> ViewedFiles { get; set; } = [];
}

public sealed class CanonicalTraceEntry
{
    /// <summary>
    /// Each new entry gets its own run id, a fresh GUID in "N" format (32 hex digits with no
    /// hyphens), unless a caller assigns one.
    /// </summary>
    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    public string Stage { get; set; } = "";
    public string? SessionId { get; set; }
    public string? TaskType { get; set; }
    public CanonicalRequestEnvelope? CanonicalRequestEnvelope { get; set; }
    public string? FinalClassifiedIntent { get; set; }
    public IReadOnlyList<string>? FinalResolvedScope { get; set; }
    public IReadOnlyList<string>? ChosenTemplates { get; set; }
    public int? PromptCharCount { get; set; }
    public string? PromptHash { get; set; }
    public string? RawModelOutput { get; set; }
    public string? ParsedStructuredOutput { get; set; }
    public CanonicalResponseEnvelope? CanonicalResponseEnvelope { get; set; }
    public ValidationSummary? ValidationResult { get; set; }
    public IReadOnlyDictionary<string, string>? Metadata { get; set; }
}
