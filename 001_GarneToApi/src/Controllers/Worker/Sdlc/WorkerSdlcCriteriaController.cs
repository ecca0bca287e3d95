/*
 * Handles a POST that checks a stage's acceptance criteria and records the outcome. It first
 * collects evidence strings, keyed by criterion check name, from build evidence, release
 * snapshots, checklists, project registers, test runs and git state. If every unmet criterion has
 * a check key, the outcome comes from that evidence alone. Otherwise a language model provider is
 * set up from the caller's selection, access tier and ambient scopes, and it judges the criteria
 * with the evidence. Both paths end in the same review-application call, and a 60-second limit
 * covers all awaited work.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.Billing;
using GarneTo.Contracts.Common;
using GarneTo.Contracts.Worker;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>
/// Both parts are optional. A null provider selection falls back to a built-in default provider
/// that does not use the caller's own key.
/// </summary>
public sealed record SdlcVerificationRequest(
    WorkerProviderSelection? ProviderSelection = null,
    WorkerModelSettings? ModelSettings = null);

[ApiController]
[WorkerModeOnly]
[Authorize(Policy = "agent-access")]
[Route("worker/v1/sdlc/projects/{slug}/stages/{key}/verify-criteria")]
[SdlcCloudAuthorize, SdlcPermission("work")]
public sealed class WorkerSdlcCriteriaController : WorkerControllerSupport
{
    /// <summary>
    /// The logger is typed for the verifier because it is handed to the SdlcCriteriaVerifier
    /// created during model-based verification.
    /// </summary>
    private readonly ITransitionalWorkerWorkspaceService _workspaces; private readonly SdlcProjectService _projects; private readonly ISdlcAccess _access; private readonly ILLMProviderFactory _providers; private readonly IWorkerByokCredentialStore _credentials; private readonly SdlcGit _git; private readonly IAccessTierResolver _tiers; private readonly ModelProviderRegistry _registry; private readonly Microsoft.Extensions.Logging.ILogger<SdlcCriteriaVerifier> _logger;
    public WorkerSdlcCriteriaController(ITransitionalWorkerWorkspaceService workspaces, SdlcProjectService projects, ISdlcAccess access, ILLMProviderFactory providers, IWorkerByokCredentialStore credentials, SdlcGit git, IAccessTierResolver tiers, ModelProviderRegistry registry, Microsoft.Extensions.Logging.ILogger<SdlcCriteriaVerifier> logger) { _workspaces = workspaces; _projects = projects; _access = access; _providers = providers; _credentials = credentials; _git = git; _tiers = tiers; _registry = registry; _logger = logger; }

    /// <summary>
    /// Rule failures map to 409 and a missing project maps to 404. Timeouts map to 504 only when
    /// the caller's own token was not cancelled.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult> Verify(string workspaceId, string slug, string key, SdlcVerificationRequest request, CancellationToken cancellationToken)
    {
        if (!_access.IsAvailable()) return StatusCode(StatusCodes.Status403Forbidden, new ApiError("sdlc_not_available", "SDLC projects are not available on this account.", HttpContext.TraceIdentifier));
        try
        {
            ModelSettingsValidator.Validate(request.ModelSettings);
            var root = _workspaces.RequireRoot(workspaceId);
            var artifacts = _projects.ReadReviewArtifacts(root, slug, key);
            var project = _projects.Get(root, slug)?.Project ?? throw new SdlcProjectNotFoundException(slug);
            var stage = project.Stages.FirstOrDefault(s => s.Key == key) ?? throw new SdlcProjectException("Stage not found.");
            // Approved stages are rejected before any git or model work starts, so they are never
            // re-reviewed.
            if (stage.Status == SdlcStageStatus.Approved) throw new SdlcProjectException("Approved stages cannot be changed by criteria verification.");
            // Linking to the request token lets a client abort end the work early. The separate
            // 60-second cancellation is what the catch filter turns into a timeout response.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(TimeSpan.FromSeconds(60));
            // Each key is a criterion check name and each value is the evidence text. A criterion
            // with a check is approved deterministically only when its key is present here.
            var facts = new Dictionary<string, string>();
            var buildEvidence = stage.BuildEvidence;
            if (buildEvidence is not null) facts["builds"] = buildEvidence;
            if (stage.Kind == SdlcStageKind.Release)
            {
                var release = _projects.ReleaseSnapshot(root, slug);
                // Release facts are trusted only from a snapshot at most five minutes old. For
                // example, a snapshot checked six minutes ago adds neither release fact.
                if (release is not null && release.CheckedAt >= DateTimeOffset.UtcNow.AddMinutes(-5))
                {
                    var head = await _git.HeadAsync(root, timeout.Token);
                    // A run counts only if its headSha equals the local HEAD, its status is
                    // "completed" and its conclusion is "success". A missing property fails the
                    // match.
                    if (release.Runs.ValueKind == System.Text.Json.JsonValueKind.Array && release.Runs.EnumerateArray().Any(run => run.TryGetProperty("headSha", out var sha) && sha.GetString() == head && run.TryGetProperty("status", out var status) && status.GetString() == "completed" && run.TryGetProperty("conclusion", out var conclusion) && conclusion.GetString() == "success")) facts["release-pipeline-green"] = "GitHub release workflow passed for current commit " + head + ".";
                    if (release.ProductionApprovedSha == head) facts["production-approval"] = "GitHub review history records production approval for " + head + ".";
                }
            }
            if (stage.Kind == SdlcStageKind.Uat)
            {
                var checklist = _projects.ReadChecklist(root, slug, key);
                // Comparing with true also covers a null checklist, which adds no fact.
                if (checklist?.AllSigned == true) facts["every-acceptance-item-signed"] = $"All {checklist.Items.Count} acceptance items signed for revision {checklist.Revision}.";
            }
            // Register lookups run only when an unmet criterion actually uses that check.
            if (stage.Acceptance.Any(c => !c.Met && c.Check == "no-open-high-bugs") && _projects.NoHighBugs(root, slug)) facts["no-open-high-bugs"] = "No open critical, high, or untriaged bugs in the project register.";
            if (stage.Acceptance.Any(c => !c.Met && c.Check == "work-items-done") && _projects.WorkItemsDone(root, slug)) facts["work-items-done"] = "Every recorded work item has verified merged status or an explicit, ancestry-verified direct integration review.";
            var tests = stage.LatestTestRun;
            if (tests is not null)
            {
                var inspected = await _git.InspectAsync(root, timeout.Token);
                var head = inspected.IsRepository ? await _git.HeadAsync(root, timeout.Token) : null;
                // If the recorded run no longer matches the repository state, test facts are
                // invalidated. The project and stage are then re-read so that later steps and the
                // review use the updated data.
                if (!tests.IsCurrent(inspected.IsRepository, head))
                {
                    project = _projects.InvalidateTestFacts(root, slug).Project;
                    stage = project.Stages.Single(s => s.Key == key);
                    facts.Remove("builds");
                }
                else
                {
                if (tests.AllPassed) facts["tests-green"] = $"{tests.Path}: all {tests.Suites} declared suites passed.";
                if (tests.BuildsVerified) facts["builds"] = $"{tests.Path}: declared suite compilation completed successfully.";
                var repository = project.Repository;
                // Remote verification needs a passing, build-verified run whose branch is both the
                // project's working branch and the branch currently checked out.
                var remoteVerified = repository is not null && tests.AllPassed && tests.BuildsVerified && tests.Branch == repository.WorkingBranch && inspected.Branch == tests.Branch;
                if (remoteVerified)
                {
                    var actual = head;
                    var remote = await _git.RemoteHeadAsync(root, tests.Branch, timeout.Token);
                    // The published branch counts as verified only when its remote head equals the
                    // local HEAD.
                    remoteVerified = actual == remote;
                }
                if (remoteVerified) facts["suites-green-on-working-branch"] = $"{tests.Path}: compilation and all declared suites passed on published {tests.Branch} at {head}.";
                }
            }
            if (stage.Acceptance.Any(c => !c.Met && c.Check == "repository-connected"))
            {
                var repository = project.Repository;
                if (repository is not null)
                {
                    var inspected = await _git.InspectAsync(root, timeout.Token);
                    // The origin must equal the registered remote URL exactly, using ordinal,
                    // case-sensitive comparison, before reachability is probed.
                    if (inspected.IsRepository && string.Equals(inspected.Origin, repository.RemoteUrl, StringComparison.Ordinal))
                    {
                        var probe = await _git.ProbeAsync(repository.RemoteUrl, timeout.Token);
                        if (probe.Reachable) facts["repository-connected"] = $"Origin {inspected.Origin} is reachable; branch {inspected.Branch}.";
                    }
                }
            }
            var selection = request.ProviderSelection ?? new("deepseek", false);
            // When every unmet criterion carries a check key, no model is called. Unmet criteria
            // without a matching fact are simply left out of the verified list. If all criteria
            // are already met, the list is empty.
            if (stage.Acceptance.All(c => c.Met || c.Check is not null))
            {
                var deterministicChecks = stage.Acceptance.Where(c => !c.Met && c.Check is not null && facts.ContainsKey(c.Check!)).Select(c => new SdlcVerifiedCriterion(c.Id, facts[c.Check!]));
                return Ok(_projects.ApplyCriteriaReview(root, slug, key, stage, artifacts, [.. deterministicChecks]));
            }
            var settings = WorkerModelSettingsMapper.Map(request.ModelSettings, _credentials);
            var providerKey = selection.UseOwnKey ? _credentials.Get(selection.ProviderId) : null;
            // Own-key mode needs either a stored credential for the provider or at least one
            // connection API key in the mapped settings.
            if (selection.UseOwnKey && string.IsNullOrWhiteSpace(providerKey) && (settings?.ConnectionApiKeys.Count ?? 0) <= 0) throw new SdlcProjectException("The selected BYOK credential is not available to this worker.");
            var subject = User.FindFirstValue(ClaimTypes.NameIdentifier) ?? User.FindFirstValue("sub");
            // A subject that is not a GUID resolves the tier with no cloud user id.
            var tier = await _tiers.ResolveAsync(Guid.TryParse(subject, out var cloudUserId) ? cloudUserId : null, selection.UseOwnKey, selection.ProviderId, timeout.Token);
            if (!string.IsNullOrWhiteSpace(selection.ModelId))
            {
                if (!selection.UseOwnKey) throw new SdlcProjectException("Fixed model selection requires BYOK.");
                // A fixed model must exist in the registry as BYOK-eligible with chat or agentic
                // capability. Model and provider ids are compared after trimming and without
                // regard to case.
                if (!_registry.GetProfiles().Any(profile => profile.ByokEligible && (profile.Capabilities.Contains(ModelCapability.Chat) || profile.Capabilities.Contains(ModelCapability.Agentic)) && string.Equals(profile.ModelId, selection.ModelId.Trim(), StringComparison.OrdinalIgnoreCase) && string.Equals(profile.Provider, selection.ProviderId.Trim(), StringComparison.OrdinalIgnoreCase))) throw new SdlcProjectException("The selected model is not available for this BYOK provider.");
                // The selected model overrides the resolved routing, pinning the tier to that
                // model and provider.
                tier = tier with { Mode = RoutingMode.Fixed, FixedModelId = selection.ModelId, ByokProvider = selection.ProviderId };
            }
            // These ambient scopes stay open until the method returns, so provider creation and
            // verification run inside them. They are disposed in reverse order.
            using var tierScope = AccessTierAmbientContext.Begin(tier);
            var agentRequest = new AgentRequest { ProviderSelection = new AgentProviderSelection { ProviderId = selection.ProviderId, UseOwnKey = selection.UseOwnKey, ApiKey = providerKey } };
            using var providerBinding = RunProviderBinding.Begin(agentRequest);
            using var settingsBinding = ModelSettingsAmbientContext.Begin(settings, selection.UseOwnKey, selection.ProviderId, root);
            var provider = _providers.Create(VerificationProvider(selection, providerKey));
            // The verifier receives the same facts map, so deterministic evidence also informs the
            // model-based judgement.
            var verified = await new SdlcCriteriaVerifier(_logger).VerifyAsync(stage, artifacts, facts, provider, timeout.Token);
            return Ok(_projects.ApplyCriteriaReview(root, slug, key, stage, artifacts, verified));
        }
        catch (WorkerEndpointException error) { return Error(error); }
        catch (SdlcProjectNotFoundException error) { return StatusCode(StatusCodes.Status404NotFound, new ApiError("sdlc_project_not_found", error.Message, HttpContext.TraceIdentifier)); }
        catch (SdlcProjectException error) { return StatusCode(StatusCodes.Status409Conflict, new ApiError("sdlc_rule", error.Message, HttpContext.TraceIdentifier)); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return StatusCode(StatusCodes.Status504GatewayTimeout, new ApiError("sdlc_review_timeout", "Criteria verification timed out; retry when ready.", HttpContext.TraceIdentifier)); }
    }

    /// <summary>
    /// Builds a structured-output provider selection. A preferred model is passed only in own-key
    /// mode, so a model id without BYOK has no effect here.
    /// </summary>
    internal static LlmProviderSelection VerificationProvider(WorkerProviderSelection selection, string? apiKey) =>
        LlmProviderSelectionResolver.Resolve(false, LlmExecutionProfile.Structured, new AgentProviderSelection
        {
            ProviderId = selection.ProviderId,
            UseOwnKey = selection.UseOwnKey,
            ApiKey = apiKey,
            ModelId = selection.ModelId
        }, preferredModel: selection.UseOwnKey ? selection.ModelId : null);
}
