/*
 * Bundles the inputs for resolving an agent's scope: the user input, an optional task type, the
 * shared request context, an optional target path, paths already in scope and workspace
 * diagnostics. Every property maps to an explicit camel-case JSON key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Contracts.Models;

public sealed class AgentScopeResolutionRequest
{
    /// <summary>
    /// When the key is omitted, this defaults to an empty string rather than null.
    /// </summary>
    [JsonPropertyName("input")]
    public string Input { get; set; } = string.Empty;

    [JsonPropertyName("taskType")]
    public TaskType? TaskType { get; set; }

    [JsonPropertyName("context")]
    // Scope resolution needs the same active-file/workspace/desktop contract as
    // prompt execution without allocating or simulating a full agent run.
    public AgentRequestContext Context { get; set; } = new();

    [JsonPropertyName("targetPath")]
    public string? TargetPath { get; set; }

    /// <summary>
    /// Scoped paths and diagnostics both default to empty lists when their keys are missing.
    /// </summary>
    [JsonPropertyName("scopedPaths")]
    public IReadOnlyList<string> ScopedPaths { get; set; } = [];

    [JsonPropertyName("diagnostics")]
    public IReadOnlyList<WorkspaceDiagnostic> Diagnostics { get; set; } = [];

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; set; }

    [JsonPropertyName("preferredExtension")]
    public string? PreferredExtension { get; set; }

    [JsonPropertyName("canonicalIntentKind")]
    public string? CanonicalIntentKind { get; set; }
}
