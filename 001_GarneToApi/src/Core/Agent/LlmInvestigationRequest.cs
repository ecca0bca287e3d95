/*
 * Carries everything one LLM investigation needs as a single immutable record: task, owner and
 * session identity, workspace location and outline, objective and conversation text, file scope,
 * model and provider choices, and an optional earlier result to continue from. Every member is
 * init-only, so a variation is made with a with-expression rather than by mutation. Unset strings
 * default to empty and lists to empty arrays, so they are never null unless a caller sets null
 * explicitly; only SubInvestigation and ContinuedFrom default to null.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Core.Agent;

public sealed record LlmInvestigationRequest
{
    /// <summary>
    /// Request-scoped runtime telemetry and limits for one sub-investigation.
    /// It is not serialized as part of the request contract.
    /// </summary>
    [JsonIgnore]
    public SubInvestigationLimits? SubInvestigation { get; init; }

    public string TaskId { get; init; } = string.Empty;
    public string OwnerTaskId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public string WorkspaceRoot { get; init; } = string.Empty;
    public string Objective { get; init; } = string.Empty;
    public string Conversation { get; init; } = string.Empty;
    public string ProjectMemory { get; init; } = string.Empty;
    public string ObjectiveIdentity { get; init; } = string.Empty;
    public TaskType TaskType { get; init; } = TaskType.Unknown;
    public string IntentKind { get; init; } = string.Empty;
    public ExternalCapabilityNeed ExternalCapability { get; init; } = ExternalCapabilityNeed.None;
    public bool UseLocal { get; init; }
    /// <summary>
    /// Record equality compares this list and the other list members by reference, so two requests
    /// holding equal file names in separate lists are not equal.
    /// </summary>
    public IReadOnlyList<string> ScopedFiles { get; init; } = Array.Empty<string>();
    public string DeliverablePath { get; init; } = string.Empty;
    public bool AllowDocumentWrites { get; init; }
    public IReadOnlyList<CodeContextSection> ExistingSections { get; init; } = Array.Empty<CodeContextSection>();
    public IReadOnlyList<AgentImageAttachment> Images { get; init; } = Array.Empty<AgentImageAttachment>();
    public bool UseOwnKey { get; init; }
    public string ProviderId { get; init; } = string.Empty;

    /// <summary>
    /// Workspace metadata facade for the request.
    /// </summary>
    public WorkspaceMetadata WorkspaceMetadata { get; init; } = WorkspaceMetadata.Empty;

    /// <summary>
    /// Investigation operation for the request.
    /// </summary>
    public InvestigationIntent InvestigationIntent { get; init; } = InvestigationIntent.RepositoryDiscovery;

    /// <summary>
    /// Investigation contract for the request.
    /// </summary>
    public InvestigationContract InvestigationContract { get; init; } = InvestigationContract.Empty;

    public LlmExecutionProfile ExecutionProfile { get; init; } = LlmExecutionProfile.Reasoning;
    public InvestigationMode Mode { get; init; } = InvestigationMode.Standard;
    public string ExperienceMode { get; init; } = string.Empty;
    /// <summary>
    /// Left null unless set; nothing here ties it to ContinuationEvidence, which defaults to empty
    /// on its own.
    /// </summary>
    public LlmInvestigationResult? ContinuedFrom { get; init; }
    public string ContinuationEvidence { get; init; } = string.Empty;
    public string WorkspaceOutline { get; init; } = string.Empty;
}
