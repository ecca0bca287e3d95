/*
 * Carries the editor state and agent settings that a client sends with a request. It is a mutable
 * DTO, and each property is bound to a camel-case JSON key through an explicit attribute.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Contracts.Models;

using GarneTo.Api.Context;

public sealed class AgentRequestContext
{
    [JsonPropertyName("activeFilePath")]
    public string? ActiveFilePath { get; set; }

    [JsonPropertyName("workspaceRoot")]
    public string? WorkspaceRoot { get; set; }

    [JsonPropertyName("desktopRoot")]
    public string? DesktopRoot { get; set; }

    [JsonPropertyName("activeFileContent")]
    public string? ActiveFileContent { get; set; }

    /// <summary>
    /// Defaults to an empty list, so an omitted key reads as no open files rather than null.
    /// </summary>
    [JsonPropertyName("openFilePaths")]
    public IReadOnlyList<string> OpenFilePaths { get; set; } = [];

    /// <summary>
    /// When the key is absent, this stays false.
    /// </summary>
    [JsonPropertyName("allowWrite")]
    public bool AllowWrite { get; set; }

    /// <summary>
    /// Like the open paths, this defaults to an empty list when omitted.
    /// </summary>
    [JsonPropertyName("providers")]
    public IReadOnlyList<GarneTo.Api.Contracts.ProviderDefinitionDto> Providers { get; set; } = [];

    /// <summary>
    /// Created without a comparer, so keys match case-sensitively.
    /// </summary>
    [JsonPropertyName("responderModels")]
    public Dictionary<string, string> ResponderModels { get; set; } = new();

    [JsonPropertyName("agentId")]
    public string? AgentId { get; set; }

    [JsonPropertyName("agentMode")]
    public string? AgentMode { get; set; }

    [JsonPropertyName("executionMode")]
    public string? ExecutionMode { get; set; }

    [JsonPropertyName("preferredResponderRole")]
    public string? PreferredResponderRole { get; set; }

    /// <summary>
    /// The JSON key here is canonicalIntent, which differs from the property name.
    /// </summary>
    [JsonPropertyName("canonicalIntent")]
    public CanonicalIntentAnalysisDto? CanonicalIntentAnalysis { get; set; }

    [JsonPropertyName("canonicalResponse")]
    public CanonicalResponseConfigurationDto? CanonicalResponse { get; set; }

    [JsonPropertyName("responseFormat")]
    public CanonicalResponseFormat? ResponseFormat { get; set; }
}
