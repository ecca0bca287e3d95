/*
 * Turns a request into an app by stages and checks that the result actually runs. It chooses a
 * starter template, titles each stage, asks the generator for a stage's file edits and screens
 * them, and gives each stage a bounded view of the files written so far. Once the app is built, it
 * starts the app through the run probe and applies fixes the fixer proposes. If those fixes still
 * leave the app failing and it no longer builds either, the fixes are rolled back. Throughout, the
 * caller's `created` list of workspace-relative paths is shared state: methods read it for
 * context, add each path a fix writes, and remove any file a rollback deletes.
 */
using GarneTo.Api.Core.Agent.Interjection;
using GarneTo.Api.Core.Agent.Recovery.Templates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Scaffolds an app in stages: the provider generates each stage's file edits, the runner applies them
/// inside the workspace, and then builds, repairs, and starts the app to check that it really runs.
/// </summary>
public sealed partial class IncrementalScaffoldRunner
{
    // Context bounds: how many files a stage's context reads, and how much of each file body.
    private const int MaxFilesForStageContext = 160;
    /// <summary>
    /// Per-file cut applied both to stage context and to runtime-fix context: a 10,000-character
    /// file is passed on as its first 4,000 characters only.
    /// </summary>
    private const int MaxCharsPerContextFile = 4000;
    /// <summary>Path of the app's shared, AI-authored look-and-feel stylesheet (its look-and-feel contract).</summary>
    internal const string ScaffoldDesignSystemFileName = "design-system.css";
    // Bounded run-repair retries: starting the API and calling its endpoints is real verification, but
    // each attempt spends a request, so a run that still fails after two fixes is reported, not looped on.
    private const int MaxRunRepairAttempts = 2;
    private const int BackendBuildRepairAttempts = 6;
    private const int EscalatedBuildRepairAttempts = 6;
    private const int BackendApiRepairAttempts = 2;
    /// <summary>
    /// Only the planner, generator, file gateway and repair loop are required. Selectors with a
    /// Null… fallback are never null afterwards, so later code calls them directly. The probe,
    /// fixer, composers, template services and registry stay nullable, and each use checks them
    /// first.
    /// </summary>
    public IncrementalScaffoldRunner(IScaffoldStagePlanner planner, IScaffoldStageGenerator generator, IScaffoldFileGateway files, ScaffoldBuildRepairLoop repair, ILogger<IncrementalScaffoldRunner>? logger = null, IScaffoldRunProbe? runProbe = null, IScaffoldBuildFixer? runFixer = null, IScaffoldPlanComposer? planComposer = null, IScaffoldTemplateSelector? templateSelector = null, IScaffoldTemplateService? templateService = null, IScaffoldSchemaComposer? schemaComposer = null, ILlmScaffoldTemplateSelector? llmTemplateSelector = null, IRunInterjectionCoordinator? interjectionCoordinator = null, IRunResumeStateStore? runResumeStateStore = null, IScaffoldThemeSelector? themeSelector = null, IScaffoldLayoutSelector? layoutSelector = null, IScaffoldBackendStackSelector? backendStackSelector = null, IScaffoldTemplateRemoteSync? templateRemoteSync = null, IScaffoldTemplateRegistry? templateRegistry = null, IScaffoldModuleSelector? moduleSelector = null, ScaffoldVerificationPipeline? verificationPipeline = null, IScaffoldPlatformSelector? platformSelector = null, IConfiguration? pipelineConfiguration = null)
    {
        _planner = planner;
        _generator = generator;
        _files = files;
        _repair = repair;
        // With no configuration the pipeline is on; with configuration, a missing
        // "Scaffold:Pipeline:Enabled" key also counts as true, so only an explicit false turns it
        // off.
        _pipelineEnabled = pipelineConfiguration == null || pipelineConfiguration.GetValue("Scaffold:Pipeline:Enabled", true);
        // When no pipeline is injected, one is built over the same repair loop this runner uses,
        // so both work through one repair instance.
        _verification = verificationPipeline ?? new ScaffoldVerificationPipeline(repair);
        _runProbe = runProbe;
        _runFixer = runFixer;
        _planComposer = planComposer;
        _schemaComposer = schemaComposer;
        _templateSelector = templateSelector;
        _llmTemplateSelector = llmTemplateSelector;
        _templateService = templateService;
        _themeSelector = themeSelector ?? NullScaffoldThemeSelector.Instance;
        _platformSelector = platformSelector ?? NullScaffoldPlatformSelector.Instance;
        _layoutSelector = layoutSelector ?? NullScaffoldLayoutSelector.Instance;
        _backendStackSelector = backendStackSelector ?? NullScaffoldBackendStackSelector.Instance;
        _templateRemoteSync = templateRemoteSync;
        _templateRegistry = templateRegistry;
        _moduleSelector = moduleSelector ?? NullScaffoldModuleSelector.Instance;
        _logger = logger;
        _interjectionCoordinator = interjectionCoordinator ?? NullRunInterjectionCoordinator.Instance;
        _runResumeStateStore = runResumeStateStore ?? NullRunResumeStateStore.Instance;
    }
    private readonly IScaffoldStagePlanner _planner;
    private readonly IScaffoldStageGenerator _generator;
    private readonly IScaffoldFileGateway _files;
    private readonly ScaffoldBuildRepairLoop _repair;
    private readonly ScaffoldVerificationPipeline _verification;
    // A verification gate backed by the running app rather than its compiler: a build that compiles
    // can still fail at runtime. Probing starts the API, calls its endpoints, and hands the failures
    // to the fixer. Without a probe the run check is skipped.
    private readonly IScaffoldRunProbe? _runProbe;
    // Reads a running probe's findings and proposes file edits. Edits it suggests are applied through
    // the same file gateway as generation, so a fix keeps the same containment, atomic writes, and
    // undo story as the files the model first wrote; the build and probe then re-check the change.
    private readonly IScaffoldBuildFixer? _runFixer;
    // Proposes what an app consists of — domains and screens — from the one-line request.
    private readonly IScaffoldPlanComposer? _planComposer;
    private readonly IScaffoldSchemaComposer? _schemaComposer;
    private readonly IScaffoldTemplateSelector? _templateSelector;
    private readonly ILlmScaffoldTemplateSelector? _llmTemplateSelector;
    private readonly IScaffoldTemplateService? _templateService;
    private readonly IScaffoldThemeSelector _themeSelector;
    private readonly IScaffoldPlatformSelector _platformSelector;
    private readonly IScaffoldLayoutSelector _layoutSelector;
    private readonly IScaffoldBackendStackSelector _backendStackSelector;
    private readonly IScaffoldTemplateRemoteSync? _templateRemoteSync;
    private readonly IScaffoldTemplateRegistry? _templateRegistry;
    private readonly IScaffoldModuleSelector _moduleSelector;
    private readonly ILogger<IncrementalScaffoldRunner>? _logger;
    private readonly IRunInterjectionCoordinator _interjectionCoordinator;
    private readonly IRunResumeStateStore _runResumeStateStore;
    private readonly bool _pipelineEnabled;
    private const int CompletenessAttempts = 2;

    // Cap on feature stages.
    private const int MaxFeatureStages = 6;

    // Bootstrap shell: the React entry the app shell replaces before any feature is built, so "npm run
    // dev" answers on the very first page refresh.
    /// <summary>
    /// Branded placeholder the features replace. Pure CSS animation — no GIF, extra dependency, or
    /// image asset required; keyframes are inlined in the .jsx so it works in any scaffolded app.
    /// </summary>
    private const string BootstrapEntrySource = """
        import React from 'react'
        import { createRoot } from 'react-dom/client'
        import App from './App'

        const el = document.getElementById('root')
        if (el) createRoot(el).render(<React.StrictMode><App /></React.StrictMode>)

        """;
    /// <summary>
    /// The styles live in a JSX style element holding a template literal, so the placeholder needs
    /// no separate CSS file; the sd-boot prefix keeps its class names apart from the app's own. The
    /// empty data-garneto-placeholder attribute marks the card in the markup.
    /// </summary>
    private const string BootstrapAppSource = """
        import React from 'react'

        export default function App() {
          return (
            <div className="sd-boot">
              <header className="sd-boot-header">
                <span className="sd-boot-logo" />
                <strong>Your App</strong>
              </header>
              <main className="sd-boot-main">
                <div className="sd-boot-card" data-garneto-placeholder="">
                  <div className="sd-boot-gear">&#9881;&#65039;</div>
                  <h1>Your app is being built</h1>
                  <p>Features are coming online now &mdash; this screen will update automatically.</p>
                </div>
              </main>
              <style>{`
                *{box-sizing:border-box}
                body{margin:0}
                .sd-boot{min-height:100vh;display:flex;flex-direction:column;font-family:system-ui,-apple-system,Segoe UI,sans-serif;background:#f6f7fb;color:#111827}
                .sd-boot-header{display:flex;align-items:center;gap:10px;padding:16px 24px;border-bottom:1px solid #e5e7eb;background:#fff}
                .sd-boot-logo{width:26px;height:26px;border-radius:8px;background:linear-gradient(135deg,#6366f1,#8b5cf6)}
                .sd-boot-main{flex:1;display:flex;align-items:center;justify-content:center;padding:24px}
                .sd-boot-card{text-align:center;max-width:440px;padding:44px 36px;border-radius:22px;background:#fff;box-shadow:0 12px 44px rgba(17,24,39,.08)}
                .sd-boot-gear{font-size:40px;margin-bottom:14px;display:inline-block;animation:sd-spin 3.2s linear infinite}
                .sd-boot-card h1{font-size:24px;margin:0 0 10px}
                .sd-boot-card p{color:#6b7280;margin:0;line-height:1.55}
                @keyframes sd-spin{to{transform:rotate(360deg)}}
              `}</style>
            </div>
          )
        }

        """;
    /// <summary>
    /// Static, so one value is shared by every runner instance in the process rather than held per
    /// run.
    /// </summary>
    private static IReadOnlyList<string>? _installedDotNetSdks;
    private const string BackendOnlyTemplateId = "backend-only";
    private const int StageVerificationAttempts = 2;

    /// <summary>
    /// Word used in user-facing messages for a stage's half of the app; any component other than
    /// Frontend or Backend reads as "project".
    /// </summary>
    private static string ComponentWord(ScaffoldStageComponent component)
        => component switch
        {
            ScaffoldStageComponent.Frontend => "front end",
            ScaffoldStageComponent.Backend => "backend",
            _ => "project"
        };

    /// <summary>
    /// Resolution order: an explicit template id goes to the deterministic selector and is flagged
    /// true; otherwise the model-backed selector decides; otherwise the deterministic ranker runs
    /// without an id and is flagged false. A missing deterministic selector yields a choice holding
    /// null rather than throwing.
    /// </summary>
    private async Task<ScaffoldTemplateChoice> SelectTemplateAsync(
        string objective,
        string? templateId,
        string? appDepth,
        CancellationToken cancellationToken)
    {
        // A whitespace-only id counts as no id, so it falls through to automatic selection.
        if (!string.IsNullOrWhiteSpace(templateId))
            return new ScaffoldTemplateChoice(_templateSelector?.Select(
                new ScaffoldTemplateSelectionRequest(objective, templateId, appDepth)), true);

        if (_llmTemplateSelector is not null)
            return await _llmTemplateSelector.ChooseAsync(objective, appDepth, cancellationToken).ConfigureAwait(false);

        // No selector registered (tests, degraded host): the deterministic ranker alone.
        return new ScaffoldTemplateChoice(_templateSelector?.Select(
            new ScaffoldTemplateSelectionRequest(objective, null, appDepth)), false);
    }

    /// <summary>
    /// Whether a selected template provides the backend deterministically: only for a backend-only
    /// run that has no design document to generate from.
    /// </summary>
    internal static bool UsesBackendStarterTemplate(bool backendOnly, string? designDocument)
        => backendOnly && !GeneratesFromScratchForDesign(designDocument);

    /// <summary>
    /// Whether a design document is present, which makes the scaffold generate from the design
    /// rather than install a starter.
    /// </summary>
    internal static bool GeneratesFromScratchForDesign(string? designDocument)
        => !string.IsNullOrWhiteSpace(designDocument);

    /// <summary>
    /// One run stage's header: its name, followed by its intent when it has one.
    /// </summary>
    internal static string BuildStageHeader(
        int index, int stageCount, ScaffoldStage stage, bool designDriven)
    {
        // A null name becomes empty. Name " Auth " with intent "Sign-in and tokens" gives "Auth —
        // Sign-in and tokens."; with a blank intent it gives "Auth.".
        var name = stage.Name?.Trim() ?? string.Empty;
        var tail = string.IsNullOrWhiteSpace(stage.Intent) ? "." : " — " + stage.Intent + ".";
        return name + tail;
    }

    internal static string BuildDesignPointHeader(
        IReadOnlyList<ScaffoldStage> stages,
        int index,
        bool designDriven)
    {
        // The index must be valid for the list, because the stage is read directly by position.
        var stage = stages[index];
        return BuildStageHeader(index, stages.Count, stage, designDriven);
    }

    /// <summary>
    /// Returns null when nothing was run. Otherwise it probes once, then loops: fixer edits are
    /// screened, the prior content of each file is recorded, a diff is reported, the edits are
    /// applied and the app is probed again. The loop ends when the app passes, the budget is used,
    /// no fixer exists, the fixer throws, or no usable edit remains. After that, a still-failing
    /// app is rebuilt and the fixes may be undone.
    /// </summary>
    private async Task<ScaffoldRunReport?> RunAndRepairAsync(
        string workspaceRoot,
        List<string> created,
        ScaffoldRepairReport? finalBuild,
        IReadOnlyList<ScaffoldApiEndpoint> contractEndpoints,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken,
        int? maxRepairAttempts = null)
    {
        // No probe, or a build that already failed its verification: there is nothing to run.
        if (_runProbe is null || finalBuild?.Verification is { AllPassed: false })
            return null;

        // With the default budget of 2 the app is probed at most three times: the first run plus
        // one run after each fix.
        int repairBudget = maxRepairAttempts ?? MaxRunRepairAttempts;
        await UnpinListeningAddressAsync(workspaceRoot, created, report).ConfigureAwait(false);
        await report(ScaffoldProgress.Build("Testing the finished app: starting a separate copy of its API to call every endpoint…"));
        ScaffoldRunReport runReport = await _runProbe.ProbeAsync(workspaceRoot, cancellationToken, report, contractEndpoints).ConfigureAwait(false);
        int attempts = 0;
        // What each file held before the first runtime fix touched it (null for files a fix created),
        // so fixes that leave the app no longer building can be undone.
        var beforeRuntimeFixes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Without a fixer the body never runs, so the result is the single first probe.
        while (runReport.Failed && _runFixer is not null && attempts < repairBudget)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await report(ScaffoldProgress.Verify(runReport.Summarize()));
            // Runtime failures become failed check results with source "runtime", carrying their
            // diagnostics, so the fixer receives them in the check-result form.
            var failures = runReport.Failures
                .Select(f => new ScaffoldCheckResult(f.What, ScaffoldCheckStatus.Failed, "runtime", f.Diagnostics))
                .ToArray();
            var relevantFiles = ReadRuntimeRelevantFiles(workspaceRoot, created, runReport);
            ScaffoldFixResult fix;
            try
            {
                // Exhausted credits are rethrown so they end the whole run. Any other fixer
                // exception only stops run-repair, leaving the last probe report as the result.
                fix = await _runFixer.ProposeFixAsync(
                    new ScaffoldFixRequest(workspaceRoot, failures, relevantFiles, null, null),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (GarneTo.Api.Infrastructure.LLM.Cloud.ManagedCreditsExhaustedException) { throw; }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Scaffold run fixer threw; stopping run-repair.");
                break;
            }

            // Edits are dropped when null, pathless, empty-bodied or pointing outside the
            // workspace, so a fix can neither blank a file nor escape the workspace through this
            // path.
            var safeEdits = fix.Edits
                .Where(e => e is not null
                    && !string.IsNullOrWhiteSpace(e.TargetPath)
                    && !string.IsNullOrEmpty(e.NewContent)
                    && ScaffoldBuildRepairLoop.IsWithinWorkspace(e.TargetPath))
                .ToArray();
            // An empty fix ends repair without counting an attempt.
            if (safeEdits.Length == 0)
                break;

            var changes = new List<ScaffoldChangedFile>(safeEdits.Length);
            foreach (var edit in safeEdits)
            {
                string? before = _files.Read(workspaceRoot, edit.TargetPath);
                // TryAdd keeps the first-seen content. If fix 1 and fix 2 both touch App.jsx, a
                // rollback returns it to its content before fix 1. A null value means the file did
                // not exist before the fixes.
                beforeRuntimeFixes.TryAdd(NormalizePath(edit.TargetPath), before);
                changes.Add(ScaffoldLineDiff.Build(NormalizePath(edit.TargetPath), before, edit.NewContent));
            }
            // The fixer's own explanation is preferred; the built rationale is used only when it
            // gave none.
            string rationale = !string.IsNullOrWhiteSpace(fix.Explanation)
                ? fix.Explanation.Trim()
                : BuildRunRepairRationale(runReport, changes);
            await report(ScaffoldProgress.Repair(
                $"Applying a runtime fix — {changes.Count} file{(changes.Count == 1 ? string.Empty : "s")} changed",
                rationale,
                changes,
                BuildRunFailureCause(runReport),
                "Re-starting the app to confirm it runs.",
                null));
            var applied = _files.Apply(workspaceRoot, safeEdits);
            // Files a fix writes join created, without case-insensitive duplicates, so later
            // context reads and any rollback rebuild include them.
            foreach (var path in applied)
            {
                if (!created.Contains(NormalizePath(path), StringComparer.OrdinalIgnoreCase))
                    created.Add(NormalizePath(path));
            }
            attempts++;
            await report(ScaffoldProgress.Build($"Testing again after fix {attempts}…"));
            runReport = await _runProbe.ProbeAsync(workspaceRoot, cancellationToken, report, contractEndpoints).ConfigureAwait(false);
        }

        // Rollback is considered only when the app still fails and at least one file was changed
        // by a fix.
        if (runReport.Failed && beforeRuntimeFixes.Count > 0)
        {
            // The fixes are kept if the app still builds; only a failed rebuild leads to restoring
            // the earlier files.
            ScaffoldRepairReport rebuilt = await _repair.VerifyAndRepairAsync(
                workspaceRoot,
                ScopeToHalf(created, ScaffoldStageComponent.General, ScaffoldStageKind.Domain),
                0,
                cancellationToken,
                null,
                null,
                null,
                null,
                null,
                null).ConfigureAwait(false);
            if (!rebuilt.Verification.AllPassed)
            {
                // Files that existed are rewritten with their recorded content; files the fixes
                // created are deleted and removed from created, so context no longer offers them.
                var restores = beforeRuntimeFixes
                    .Where(pair => pair.Value is not null)
                    .Select(pair => new ScaffoldFileEdit(pair.Key, pair.Value!))
                    .ToArray();
                var added = beforeRuntimeFixes
                    .Where(pair => pair.Value is null)
                    .Select(pair => pair.Key)
                    .ToArray();
                if (restores.Length > 0)
                    _files.Apply(workspaceRoot, restores);
                if (added.Length > 0)
                {
                    _files.Delete(workspaceRoot, added);
                    created.RemoveAll(path => added.Contains(NormalizePath(path), StringComparer.OrdinalIgnoreCase));
                }
                // The count covers every file the fixes touched, restored and deleted alike.
                _logger?.LogWarning("Runtime fixes left the app not building; restored {Files} file(s) to the build that passed.", beforeRuntimeFixes.Count);
                await report(ScaffoldProgress.Decision(
                    "Whether to keep the runtime fixes",
                    "undo them and keep the version that builds",
                    "they did not make the app start, and they left it no longer building")).ConfigureAwait(false);
            }
        }

        // The final summary is reported whether the app passed, failed or was rolled back.
        await report(ScaffoldProgress.Verify(runReport.Summarize()));
        return runReport;
    }

    /// <summary>
    /// Builds the fixer's view of the app. It joins every failure's description and diagnostics
    /// into one text, reads each distinct created file and drops unreadable or blank ones. Files
    /// whose name appears in that text come first, then runtime entry files, capped at 160 and cut
    /// to 4,000 characters each.
    /// </summary>
    private IReadOnlyList<ScaffoldFileSnapshot> ReadRuntimeRelevantFiles(
        string workspaceRoot,
        IReadOnlyCollection<string> created,
        ScaffoldRunReport runReport)
    {
        string diagnostics = string.Join('\n', runReport.Failures
            .SelectMany(failure => failure.Diagnostics.Prepend(failure.What)));
        var files = created
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => (Path: path, Content: _files.Read(workspaceRoot, path)))
            .Where(file => file.Content is not null)
            .ToArray();
        var snapshots = new List<ScaffoldFileSnapshot>();
        // Files the failures name come first, then the app's runtime entry files.
        foreach (var (path, content) in files
            .Where(file => !string.IsNullOrWhiteSpace(file.Content))
            .OrderByDescending(file => diagnostics.Contains(System.IO.Path.GetFileName(file.Path), StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(file => IsRuntimeEntryFile(file))
            .Take(MaxFilesForStageContext))
        {
            snapshots.Add(new ScaffoldFileSnapshot(
                path,
                content!.Length > MaxCharsPerContextFile ? content.Substring(0, MaxCharsPerContextFile) : content));
        }
        return snapshots;
    }

    /// <summary>
    /// Null or blank paths and missing or empty folder lists give false.
    /// </summary>
    internal static bool WritesIntoDocumentFolder(string? path, IReadOnlyList<string>? documentFolders)
    {
        if (string.IsNullOrWhiteSpace(path) || documentFolders is null || documentFolders.Count == 0)
            return false;
        // Backslashes become slashes and leading slashes and dots are stripped, so
        // ".\docs\spec.md" becomes "docs/spec.md". That matches folder "/docs/", whose slashes are
        // trimmed before "/" is appended.
        string normalized = path.Replace('\\', '/').TrimStart('/', '.');
        return documentFolders.Any(folder =>
            normalized.StartsWith(folder.Trim('/') + "/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Makes up to two generation attempts and returns the first that yields usable edits. Edits
    /// are dropped when null, pathless, outside the workspace, inside a document folder, or
    /// rewriting a shipped file for this stage. If both attempts come back empty, it throws when
    /// the last attempt's exception was a provider failure, and otherwise returns an empty array.
    /// </summary>
    private async Task<ScaffoldFileEdit[]> GenerateStageEditsWithRetryAsync(
        ScaffoldStageRequest request,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken)
    {
        ScaffoldStageProviderException? lastProviderFailure = null;
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<ScaffoldFileEdit> generated;
            try
            {
                // Exhausted credits are rethrown at once. Any other exception is logged and counts
                // as an empty result, so the loop can try again.
                generated = await _generator.GenerateStageAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (GarneTo.Api.Infrastructure.LLM.Cloud.ManagedCreditsExhaustedException) { throw; }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Incremental scaffold stage '{Stage}' generation attempt {Attempt} threw.", request.Stage.Name, attempt);
                // The cast gives null for other exception types. A non-provider throw on attempt 2
                // therefore clears a provider failure from attempt 1, while a plain empty result
                // on attempt 2 keeps it.
                lastProviderFailure = ex as ScaffoldStageProviderException;
                generated = Array.Empty<ScaffoldFileEdit>();
            }

            var edits = generated
                .Where(edit => edit is not null
                    && !string.IsNullOrWhiteSpace(edit.TargetPath)
                    && ScaffoldBuildRepairLoop.IsWithinWorkspace(edit.TargetPath))
                .Where(edit => !WritesIntoDocumentFolder(edit.TargetPath, request.DocumentFolders))
                .Where(edit => !RewritesAShippedFile(edit.TargetPath, request.Stage.Name, request.TemplateContext?.AppliedModules))
                .ToArray();
            if (edits.Length > 0)
                return edits;

            // The retry note is sent only after the first attempt; a second empty result goes
            // straight to the outcome below.
            if (attempt == 1)
                await report(ScaffoldProgress.Note("The " + request.Stage.Name.ToLowerInvariant() + " came back empty — trying that step once more.")).ConfigureAwait(false);
        }

        // Edits that were all filtered out, with no provider failure, yield an empty array rather
        // than an error, so the caller decides what an empty stage means.
        if (lastProviderFailure is not null)
            throw new InvalidOperationException(
                "Could not generate scaffold stage '" + request.Stage.Name + "' because the model service failed after two attempts: " + ProviderReason(lastProviderFailure),
                lastProviderFailure);
        return Array.Empty<ScaffoldFileEdit>();
    }

    /// <summary>
    /// Inherited snapshots come first, unchanged and uncounted toward the 160-file cap. After them
    /// come the created files scoped to the stage's component and kind, without case-insensitive
    /// duplicates and with entity contract files first. Files that cannot be read are skipped; the
    /// rest are cut to 4,000 characters.
    /// </summary>
    private IReadOnlyList<ScaffoldFileSnapshot> ReadContext(
        string workspaceRoot,
        IReadOnlyCollection<string> created,
        IReadOnlyList<ScaffoldFileSnapshot>? inherited = null,
        ScaffoldStageComponent component = ScaffoldStageComponent.General,
        ScaffoldStageKind kind = ScaffoldStageKind.Domain)
    {
        // Entity contract files first, so the stage sees the shared types before what builds on them.
        var ordered = ScopeToHalf(created, component, kind)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(path => IsEntityContractFile(path))
            .ToList();
        // Inherited snapshots are copied into a new list, so adding files here leaves the caller's
        // list unchanged.
        var context = new List<ScaffoldFileSnapshot>(inherited ?? Array.Empty<ScaffoldFileSnapshot>());
        foreach (var path in ordered.Take(MaxFilesForStageContext))
        {
            string? content = _files.Read(workspaceRoot, path);
            if (content is not null)
                context.Add(new ScaffoldFileSnapshot(
                    path,
                    content.Length > MaxCharsPerContextFile ? content.Substring(0, MaxCharsPerContextFile) : content));
        }
        return context;
    }
}
