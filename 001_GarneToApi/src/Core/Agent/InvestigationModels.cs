/*
 * Declares the investigation vocabulary. This covers intent, mode and depth, lifecycle and
 * readiness, cause standing, evidence sufficiency, and per-step progress, question, hypothesis and
 * tool-failure states. A resolver turns a request and an intent into an InvestigationContract.
 * Only four of these enums carry a string converter; the others' own declarations do not fix a
 * string form.
 */
using System.Text.Json.Serialization;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public enum InvestigationIntent
{
    DeterministicEdit,
    LocalizedFix,
    BugInvestigation,
    FeatureTracing,
    ArchitecturalAudit,
    SecurityAudit,
    RepositoryDiscovery,
    MigrationAssessment,
    DocumentAuthoring,
    TestAuthoring
}

public enum InvestigationMode
{
    Quick,
    Standard,
    Deep,
    Architectural,
    ValidationFocus
}

/// <summary>
/// Members run from None at 0 to Exhaustive at 5, so any numeric comparison of depths follows this
/// declaration order.
/// </summary>
public enum InvestigationDepth
{
    None,
    Targeted,
    Contextual,
    Structural,
    RepositoryAudit,
    Exhaustive
}

public enum InvestigationLifecycleStatus
{
    None,
    Completed,
    ClarificationRequired,
    Incomplete,
    Blocked
}

/// <summary>How firmly a concluded cause is established.</summary>
public enum InvestigationCauseStanding { None, Unconfirmed, Confirmed }

/// <summary>Whether the concluded cause may be handed off for an edit.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<InvestigationReadiness>))]
public enum InvestigationReadiness { Investigating, ReadyForHandoff, Blocked }

/// <summary>Whether observed evidence is enough to conclude or narrowly continue.</summary>
public enum InvestigationContextSufficiency { Unknown, Sufficient, Insufficient }

/// <summary>
/// There is no None member, so an unset value reads as PromptExceedsModelLimit, the zero member.
/// </summary>
public enum InvestigationDispatchFailureReason
{
    PromptExceedsModelLimit,
    CompletionBudgetBelowFloor
}

/// <summary>
/// Serialized by name, so renaming a member changes the JSON text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<InvestigationProgressKind>))]
public enum InvestigationProgressKind
{
    QuestionAnswered,
    HypothesisSupported,
    HypothesisRejected,
    Contradiction,
    Prerequisite,
    NoInformation
}

[JsonConverter(typeof(JsonStringEnumConverter<InvestigationQuestionStatus>))]
public enum InvestigationQuestionStatus
{
    Open,
    Answered,
    Blocked
}

[JsonConverter(typeof(JsonStringEnumConverter<InvestigationToolFailureKind>))]
public enum InvestigationToolFailureKind
{
    None,
    PathNotFound,
    InvalidArguments,
    Unsupported,
    ExecutionFailed,
    AccessDenied
}

public enum ProactiveCompactionSeverity
{
    Moderate,
    Aggressive
}

public enum ReproductionSource
{
    Reported,
    Observed
}

public enum InvestigationHypothesisStatus
{
    Proposed,
    Supported,
    Rejected
}

public interface IInvestigationDepthResolver
{
    /// <summary>
    /// Request, intent and workspace metadata must always be passed, although the metadata may be
    /// null. The other four parameters default to null.
    /// </summary>
    InvestigationContract Resolve(
        AgentRequest request,
        AgentIntent intent,
        WorkspaceMetadata? workspaceMetadata,
        string? modelInvestigationIntent = null,
        TaskType? resolvedTaskType = null,
        string? resolvedOperation = null,
        string? intentKind = null);
}
