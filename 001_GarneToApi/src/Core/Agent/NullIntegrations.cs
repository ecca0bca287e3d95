/*
 * Supplies inert implementations of the enterprise policy, failure replay and intent fallback
 * services, plus a record grouping an evaluation scenario with its changed files, unexpected
 * changes, and optional validation and test summaries. The policy and classifier types are
 * singletons reached through Instance behind private constructors, while the replay type is
 * created normally. Lookups return fixed defaults, null or empty lists, and the replay and export
 * actions throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class NullEnterprisePolicyService : IEnterprisePolicyService
{
    public static readonly NullEnterprisePolicyService Instance = new NullEnterprisePolicyService();

    /// <summary>
    /// The same policy object is returned for every call, whatever workspacePath is; it is
    /// disabled, sets AllowedScopes to resolved_scope and changed_files matched ignoring case, and
    /// leaves the other lists empty.
    /// </summary>
    private static readonly EnterpriseEffectivePolicy DefaultPolicy = new()
    {
        Enabled = false,
        AllowedScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "resolved_scope", "changed_files" },
        ProtectedPaths = Array.Empty<string>(),
        CommandWhitelist = Array.Empty<string>(),
        AllowedModels = Array.Empty<string>(),
        Review = new EnterpriseReviewRequirementOptions(),
        TelemetryAudit = new EnterpriseTelemetryAuditOptions(),
        ModelRouting = new EnterpriseModelRoutingPolicyOptions(),
        ProviderSecurity = new EnterpriseProviderSecurityOptions(),
        AdminDefaults = new EnterpriseAdminDefaultsOptions()
    };

    private NullEnterprisePolicyService()
    {
    }

    public EnterpriseEffectivePolicy GetEffectivePolicy(string? workspacePath = null)
    {
        return DefaultPolicy;
    }
}

public sealed record EvaluationAssertionContext(
    AgentEvaluationScenario Scenario,
    IReadOnlyList<string> FilesChanged,
    IReadOnlyList<string> UnexpectedFilesChanged,
    ValidationSummary? Validation,
    TestSummary? Tests);

public sealed class NullFailureReplayService : IFailureReplayService
{
    /// <summary>
    /// Reports disabled; Capture returns null even when force is true, and lookups return null or
    /// an empty list.
    /// </summary>
    public bool IsEnabled => false;

    public FailureReplayBundle? Capture(
        AgentRequest request,
        AgentResponse response,
        string? taskId = null,
        string? taskType = null,
        string? failureReason = null,
        bool force = false)
    {
        return null;
    }

    public FailureReplayBundle? GetBundle(string bundleId)
    {
        return null;
    }

    public IReadOnlyList<FailureReplayBundleSummary> ListBundles(string? sessionId = null)
    {
        return Array.Empty<FailureReplayBundleSummary>();
    }

    /// <summary>
    /// Replay and export cannot produce a result here, so both throw InvalidOperationException
    /// instead of returning a response.
    /// </summary>
    public Task<FailureReplayRunResponse> ReplayAsync(FailureReplayRunRequest request, CancellationToken cancellationToken = default)
    {
        throw new InvalidOperationException("Failure replay is disabled.");
    }

    public FailureReplayExportResponse Export(FailureReplayExportRequest request)
    {
        throw new InvalidOperationException("Failure replay is disabled.");
    }
}

public sealed class NullIntentFallbackClassifier : IIntentFallbackClassifier
{
    public static readonly NullIntentFallbackClassifier Instance = new NullIntentFallbackClassifier();

    private NullIntentFallbackClassifier()
    {
    }

    public Task<CanonicalIntentSummary?> ClassifyAsync(
        AgentRequest request,
        AgentIntent parsedIntent,
        CanonicalIntentSummary initialSummary,
        CancellationToken cancellationToken = default)
    {
        // Always yields a completed task holding null, so no alternative summary is offered.
        return Task.FromResult<CanonicalIntentSummary?>(null);
    }
}
