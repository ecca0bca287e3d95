/*
 * Declares the consent model for agent actions. Enums classify an action by category, scope and
 * risk and record what allowed it. A gate turns one ActionRequest into one ActionDecision while
 * streaming events through a callback, and a store keeps per-session grants as category and scope
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// Typed classification of an agent action before consent.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ActionCategory>))]
public enum ActionCategory
{
    ReadFile,
    WriteFile,
    RunCommand,
    Network,
    Mcp,
    Git,
    Deploy,
    Other,
}

[JsonConverter(typeof(JsonStringEnumConverter<ActionScope>))]
public enum ActionScope
{
    Workspace,
    OutsideWorkspace,
    External,
}

[JsonConverter(typeof(JsonStringEnumConverter<ActionRisk>))]
public enum ActionRisk
{
    Low,
    Medium,
    High,
}

/// <summary>How a decision was allowed.</summary>
public enum AllowedBy
{
    Autonomous,
    Setting,
    SessionGrant,
    Mixed,
    AlwaysAllowedTool,
}

/// <summary>
/// Members do not line up with AllowedBy by number. TaskProbeGrant sits fourth here, so Mixed is 4
/// in this enum but 3 in AllowedBy, and an integer cast between the two shifts every later value.
/// </summary>
public enum ActionDecisionSource
{
    Autonomous,
    Setting,
    SessionGrant,
    TaskProbeGrant,
    Mixed,
    AlwaysAllowedTool,
    User,
    Cancelled,
    SurfaceUnavailable,
    TaskTestFileGrant,
}

public enum ActionDecisionSubmissionStatus
{
    Accepted,
    NotWaiting,
    Invalid,
}

/// <summary>
/// Routes every agent action through one consent decision.
/// </summary>
public interface IActionGate
{
    /// <summary>
    /// The CancellationToken has no default, so every caller must supply one.
    /// </summary>
    Task<ActionDecision> RequestAsync(
        ActionRequest action,
        AgentRequest request,
        Func<AgentStreamEvent, Task> onStream,
        CancellationToken cancellationToken);
}

/// <summary>Session-scoped sticky grants.</summary>
public interface ISessionGrantStore
{
    IReadOnlySet<(ActionCategory Category, ActionScope Scope)> Get(string sessionKey);

    void Add(string sessionKey, IEnumerable<ActionPart> parts);

    void Clear(string sessionKey);
}
