/*
 * Builds a CanonicalRequestEnvelope, a single summary of scope, output target, write permission,
 * intent kind and UI context, from either an incoming AgentRequest (FromRequest) or an already
 * parsed AgentIntent (CreatePromptEnvelope). The With* methods change the envelope they are given
 * and return that same instance, so they can be chained as later stages produce a parsed intent,
 * an intent summary, a scope decision or a resolved intent. Write scope is recomputed at several
 * of these steps from the intent kind, the task type and the current Output target, so an
 * envelope's writable files depend on the order of the calls. Every path is trimmed, uses forward
 * slashes and is de-duplicated ignoring case. Intent kinds for generate-style prompts come from
 * keyword regexes applied in a fixed precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using GarneTo.Api;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent;

public static class CanonicalRequestEnvelopeAdapter
{
    /// <summary>
    /// Matches any of these words as a whole word, in any letter case, so "examples" matches but
    /// "exemplary" does not.
    /// </summary>
    private static readonly Regex ExamplePromptRegex = new(@"\b(example|examples|sample|snippet|demo)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches explanation phrasing such as "how does" or "walk me through" anywhere in the prompt.
    /// </summary>
    private static readonly Regex ExplainPromptRegex = new(@"\b(explain|what is|what are|how does|how do|why|walk me through|concept)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a yes/no question: does/do/is/are followed within 120 characters by a word such as
    /// "contains", "uses" or "registered". It also matches fixed phrases like "check whether" or
    /// "is there any". For example, "does the startup register a logger" matches.
    /// </summary>
    private static readonly Regex InspectionQuestionRegex = new(@"(?:^|\b)(?:(?:does|do|is|are)\b[\s\S]{0,120}\b(?:contain|contains|have|has|include|includes|use|uses|register|registered|registration|active|enabled|present)\b|check if|check whether|is there any|does this file|is this file)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches an improvement verb and a quality word within 80 characters of each other, in either
    /// order ("harden the validation", "error handling could improve"), or one of two fixed
    /// phrasings.
    /// </summary>
    private static readonly Regex ImprovementPlanRegex = new(@"(?:\b(improve|improvement|strengthen|harden|tighten)\b[\s\S]{0,80}\b(error handling|validation|guardrails?|safety|reliability)\b|\b(error handling|validation|guardrails?|safety|reliability)\b[\s\S]{0,80}\b(improve|improvement|strengthen|harden|tighten)\b|\bminimum necessary changes?\b|\bvalidate with the relevant build or test command\b)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex ExplicitRepoScopeRegex = new(@"(^|\s)@([^\s]+)|\b([A-Za-z]:)?[A-Za-z0-9_./\\-]+\.[A-Za-z0-9]+\b|\b(project|workspace|repo|repository|solution|codebase|file|folder|this file|current file|selected code|selection)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Builds the first envelope straight from the request, before any intent parsing has run.
    /// ParsedIntent, ResolvedIntent and ResolvedScopeDecision are not set here.
    /// </summary>
    public static CanonicalRequestEnvelope FromRequest(AgentRequest request)
    {
        // Changes the caller's request: a missing context is replaced with an empty one, so every
        // later Context access below is non-null.
        request.Context ??= new AgentRequestContext();
        var viewedFiles = CollectViewedFiles(request.TargetPath, request.RelevantSections);
        // A target that is a run-history summary section or a synthetic section path is not a real
        // file, so it never becomes the active file or the output target.
        var normalizedTargetPath = ScaffoldRunHistory.IsSummarySection(request.TargetPath) || ScopedSectionPathRules.IsSyntheticPath(request.TargetPath)
            ? null
            : NormalizePath(request.TargetPath);
        // Active file precedence is the real target path, then the IDE action's target, then the
        // first collected viewed file.
        var activeFile = normalizedTargetPath ?? NormalizePath(request.Context.IdeAction?.TargetPath) ?? viewedFiles.FirstOrDefault();
        var selectedText = request.Context.IdeAction?.Selection?.Content;
        var selectedSymbol = request.Context.IdeAction?.Symbol?.Name;
        var scopeSource = ResolveInitialScopeSource(request, viewedFiles.Length, selectedText);
        // OriginalInput wins when it is non-blank. Intent is inferred from this raw text, while
        // UserInput stores the sanitized copy.
        var effectiveInput = !string.IsNullOrWhiteSpace(request.OriginalInput) ? request.OriginalInput : request.Input;
        var cleanedInput = ObjectiveSanitizer.Clean(effectiveInput);
        return new CanonicalRequestEnvelope
        {
            SessionId = request.SessionId,
            Mode = request.Context.Mode.ToString(),
            UserInput = cleanedInput,
            Intent = InferIntentSummary(request, effectiveInput, forceDirectNonRepo: false),
            Scope = new CanonicalScopeSummary
            {
                Source = scopeSource,
                ResolvedFiles = viewedFiles,
                ReadableFiles = viewedFiles,
                WritableFiles = IsWriteTask(request.TaskType) ? viewedFiles : Array.Empty<string>(),
                ActiveFile = activeFile,
                SelectedSymbol = string.IsNullOrWhiteSpace(selectedSymbol) ? null : selectedSymbol.Trim(),
                Diagnostics = request.Diagnostics ?? Array.Empty<WorkspaceDiagnostic>(),
                DependencyImpact = null
            },
            Output = new CanonicalOutputSummary
            {
                TargetPath = IsWriteTask(request.TaskType) ? normalizedTargetPath : null,
                Purpose = IsWriteTask(request.TaskType) && !string.IsNullOrWhiteSpace(normalizedTargetPath) ? "mutation_target" : "none",
                ArtifactOnly = false
            },
            Execution = new CanonicalExecutionSummary
            {
                Stream = request.Stream,
                UseLocal = request.UseLocal,
                PolicyMode = request.ExecutionMode?.ToString(),
                CanWrite = IsWriteTask(request.TaskType),
                WriteScopeSource = IsWriteTask(request.TaskType) ? scopeSource : "none"
            },
            UiContext = new CanonicalUiContextSummary
            {
                ViewedFiles = viewedFiles,
                SelectedText = string.IsNullOrWhiteSpace(selectedText) ? null : selectedText.Trim()
            }
        };
    }

    /// <summary>
    /// Merges a parsed intent into the envelope and stores it, so GetParsedIntentOrThrow succeeds
    /// afterwards.
    /// </summary>
    public static CanonicalRequestEnvelope WithParsedIntent(CanonicalRequestEnvelope envelope, AgentIntent parsedIntent)
    {
        envelope.ParsedIntent = parsedIntent;
        envelope.Scope.DependencyImpact = parsedIntent.DependencyImpact;
        // Diagnostics from the request are replaced outright; a null list becomes empty rather
        // than keeping the earlier value.
        envelope.Scope.Diagnostics = parsedIntent.Diagnostics ?? Array.Empty<WorkspaceDiagnostic>();
        // The symbol and selection from the parsed intent override the request's values only when
        // they are non-blank.
        envelope.Scope.SelectedSymbol = !string.IsNullOrWhiteSpace(parsedIntent.IdeAction?.Symbol?.Name)
            ? parsedIntent.IdeAction!.Symbol!.Name!.Trim()
            : envelope.Scope.SelectedSymbol;
        envelope.UiContext.SelectedText = !string.IsNullOrWhiteSpace(parsedIntent.IdeAction?.Selection?.Content)
            ? parsedIntent.IdeAction!.Selection!.Content!.Trim()
            : envelope.UiContext.SelectedText;

        if (!string.IsNullOrWhiteSpace(parsedIntent.TargetPath))
        {
            envelope.Scope.ActiveFile = NormalizePath(parsedIntent.TargetPath);
            // A target path becomes the write target only when none is set yet and writing is
            // allowed. An explicit OutputPath below overrides it regardless of CanWrite.
            if (string.IsNullOrWhiteSpace(envelope.Output.TargetPath) && envelope.Execution.CanWrite)
            {
                envelope.Output.TargetPath = NormalizePath(parsedIntent.TargetPath);
                envelope.Output.Purpose = "mutation_target";
            }
        }

        if (!string.IsNullOrWhiteSpace(parsedIntent.OutputPath))
        {
            envelope.Output.TargetPath = NormalizePath(parsedIntent.OutputPath);
            envelope.Output.Purpose = "mutation_target";
        }

        // Section-derived files are used only when the request produced no files at all; an
        // existing file list is never replaced here.
        if (envelope.Scope.ResolvedFiles.Count == 0 && parsedIntent.RelevantSections.Count > 0)
        {
            var discovered = parsedIntent.RelevantSections
                .Where(section => !ScaffoldRunHistory.IsSummarySection(section.Path) && !ScopedSectionPathRules.IsSyntheticPath(section.Path))
                .Select(section => NormalizePath(section.Path))
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            envelope.Scope.ResolvedFiles = discovered;
            envelope.Scope.ReadableFiles = discovered;
            // Here every discovered file is writable for a write intent. Unlike WithIntentSummary
            // and WithResolvedIntent, an artifact-only output target does not narrow this list.
            envelope.Scope.WritableFiles = IsWriteIntent(envelope.Intent.Kind, envelope.ResolvedTaskType) ? discovered : Array.Empty<string>();
            envelope.UiContext.ViewedFiles = discovered;
        }

        return envelope;
    }

    /// <summary>
    /// Applies an externally decided intent summary. It recomputes CanWrite, so a non-write kind
    /// with a non-write task type turns off writing that FromRequest had allowed.
    /// </summary>
    public static CanonicalRequestEnvelope WithIntentSummary(CanonicalRequestEnvelope envelope, CanonicalIntentSummary summary, TaskType? taskType = null)
    {
        envelope.ResolvedTaskType = taskType;
        envelope.Intent = summary;
        envelope.Execution.CanWrite = IsWriteIntent(summary.Kind, taskType);
        envelope.Execution.WriteScopeSource = envelope.Execution.CanWrite ? envelope.Scope.Source : "none";
        // Writable files come from the current Output. If it is artifact-only with a target, that
        // single file is the only writable entry; otherwise all resolved files are writable.
        envelope.Scope.WritableFiles = envelope.Execution.CanWrite
            ? ResolveWritableScopeFiles(envelope, envelope.Scope.ResolvedFiles)
            : Array.Empty<string>();
        // Readable files fall back to resolved files only when the readable list is empty.
        envelope.Scope.ReadableFiles = envelope.Scope.ReadableFiles.Count > 0 ? envelope.Scope.ReadableFiles : envelope.Scope.ResolvedFiles;
        return envelope;
    }

    /// <summary>
    /// Re-infers the intent from the stored sanitized input, not the raw text FromRequest used. It
    /// does not recompute CanWrite or the writable files.
    /// </summary>
    public static CanonicalRequestEnvelope WithIntentSummary(
        CanonicalRequestEnvelope envelope,
        AgentRequest request,
        TaskType taskType,
        bool forceDirectNonRepo)
    {
        envelope.ResolvedTaskType = taskType;
        envelope.Intent = InferIntentSummary(request, envelope.UserInput, forceDirectNonRepo);
        return envelope;
    }

    /// <summary>
    /// Replaces the whole Scope object with the scope decision's files. The selected symbol,
    /// diagnostics and dependency impact are carried over from the old scope.
    /// </summary>
    public static CanonicalRequestEnvelope WithScopeDecision(
        CanonicalRequestEnvelope envelope,
        AgentScopeDecision scopeDecision,
        string source)
    {
        envelope.ResolvedScopeDecision = scopeDecision;
        // Inside the initializer, envelope.Scope still refers to the old scope, so
        // ResolveScopedActiveFile and the carried fields read pre-decision values.
        envelope.Scope = new CanonicalScopeSummary
        {
            Source = string.IsNullOrWhiteSpace(source) ? envelope.Scope.Source : source.Trim(),
            ResolvedFiles = scopeDecision.Files,
            ReadableFiles = scopeDecision.Files,
            WritableFiles = IsWriteIntent(envelope.Intent.Kind, scopeDecision.ResolvedTaskType)
                ? ResolveWritableScopeFiles(envelope, scopeDecision.Files)
                : Array.Empty<string>(),
            ActiveFile = ResolveScopedActiveFile(envelope, scopeDecision.Files) ?? scopeDecision.Files.FirstOrDefault(),
            SelectedSymbol = envelope.Scope.SelectedSymbol,
            Diagnostics = envelope.Scope.Diagnostics,
            DependencyImpact = envelope.Scope.DependencyImpact
        };
        // Write permission follows the decision's own ResolvedTaskType, not the envelope's
        // ResolvedTaskType.
        envelope.Execution.CanWrite = IsWriteIntent(envelope.Intent.Kind, scopeDecision.ResolvedTaskType);
        envelope.Execution.WriteScopeSource = envelope.Execution.CanWrite ? envelope.Scope.Source : "none";
        return envelope;
    }

    /// <summary>
    /// Unlike WithParsedIntent, non-empty discovered files always replace the current scope, and
    /// writable files honour an artifact-only output target.
    /// </summary>
    public static CanonicalRequestEnvelope WithResolvedIntent(CanonicalRequestEnvelope envelope, AgentIntent resolvedIntent)
    {
        envelope.ResolvedIntent = resolvedIntent;

        if (!string.IsNullOrWhiteSpace(resolvedIntent.TargetPath))
        {
            envelope.Scope.ActiveFile = NormalizePath(resolvedIntent.TargetPath);
            if (string.IsNullOrWhiteSpace(envelope.Output.TargetPath) && envelope.Execution.CanWrite)
            {
                envelope.Output.TargetPath = NormalizePath(resolvedIntent.TargetPath);
                envelope.Output.Purpose = "mutation_target";
            }
        }

        if (!string.IsNullOrWhiteSpace(resolvedIntent.OutputPath))
        {
            envelope.Output.TargetPath = NormalizePath(resolvedIntent.OutputPath);
            envelope.Output.Purpose = "mutation_target";
        }

        if (resolvedIntent.DiscoveredFiles.Count > 0)
        {
            var discovered = resolvedIntent.DiscoveredFiles
                .Select(NormalizePath)
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            envelope.Scope.ResolvedFiles = discovered;
            envelope.Scope.ReadableFiles = discovered;
            envelope.Scope.WritableFiles = IsWriteIntent(envelope.Intent.Kind, envelope.ResolvedTaskType)
                ? ResolveWritableScopeFiles(envelope, discovered)
                : Array.Empty<string>();
            envelope.UiContext.ViewedFiles = discovered;
        }

        // Dependency impact and diagnostics are overwritten unconditionally, even with null, and
        // there is no empty-list fallback here.
        envelope.Scope.DependencyImpact = resolvedIntent.DependencyImpact;
        envelope.Scope.Diagnostics = resolvedIntent.Diagnostics;
        return envelope;
    }

    /// <summary>
    /// Builds a complete envelope from an intent without any AgentRequest. It sets ParsedIntent,
    /// ResolvedIntent and ResolvedTaskType together, so the getter methods never throw for it.
    /// </summary>
    public static CanonicalRequestEnvelope CreatePromptEnvelope(AgentIntent intent, TaskType taskType)
    {
        // Candidates are gathered in the order subject files, discovered files, then non-summary
        // section paths. That order makes the first subject file the active file when there is
        // one.
        var fileCandidates = intent.SubjectFiles
            .Concat(intent.DiscoveredFiles)
            .Concat(intent.RelevantSections
                .Where(section => !ScaffoldRunHistory.IsSummarySection(section.Path) && !ScopedSectionPathRules.IsSyntheticPath(section.Path))
                .Select(section => section.Path ?? string.Empty));
        // The target path is added to the scope only when there is no OutputPath. An output path
        // itself is never added to the readable files.
        var explicitOrSelectedTarget = string.IsNullOrWhiteSpace(intent.OutputPath)
            ? intent.TargetPath ?? string.Empty
            : string.Empty;
        var normalizedFiles = fileCandidates
            .Append(explicitOrSelectedTarget)
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var normalizedTargetPath = NormalizePath(intent.OutputPath) ?? NormalizePath(intent.TargetPath);
        var activeFile = normalizedFiles.FirstOrDefault();
        // Precedence of the scope source, traced: OutputPath "out/a.md" with no files, no
        // TargetPath and no sections fails the first test (no files), the second (blank
        // TargetPath), the third (no sections) and the fourth, giving "none".
        var scopeSource = !string.IsNullOrWhiteSpace(normalizedTargetPath) && normalizedFiles.Length > 0
            ? "explicit_path"
            : !string.IsNullOrWhiteSpace(intent.TargetPath)
                ? "explicit_path"
            : intent.RelevantSections.Count > 0
                ? "viewed_files"
                : normalizedFiles.Length > 0
                    ? "resolver"
                : "none";

        return new CanonicalRequestEnvelope
        {
            SessionId = intent.SessionId,
            Mode = AgentMode.Interactive.ToString(),
            UserInput = ObjectiveSanitizer.Clean(string.IsNullOrWhiteSpace(intent.OriginalInput) ? intent.Objective : intent.OriginalInput),
            Intent = new CanonicalIntentSummary
            {
                Kind = taskType switch
                {
                    TaskType.Plan => "RepoPlan",
                    TaskType.RepoModify or TaskType.Modify or TaskType.MultiFileModify or TaskType.Fix => "RepoModify",
                    _ => "GenerateStandaloneArtifact"
                },
                Confidence = 0.8
            },
            Scope = new CanonicalScopeSummary
            {
                Source = scopeSource,
                ResolvedFiles = normalizedFiles,
                ReadableFiles = normalizedFiles,
                WritableFiles = IsWriteTask(taskType) ? ResolveWritablePromptFiles(normalizedTargetPath, normalizedFiles) : Array.Empty<string>(),
                ActiveFile = activeFile,
                SelectedSymbol = intent.IdeAction?.Symbol?.Name,
                Diagnostics = intent.Diagnostics,
                DependencyImpact = intent.DependencyImpact
            },
            Output = new CanonicalOutputSummary
            {
                TargetPath = IsWriteTask(taskType) ? normalizedTargetPath : null,
                Purpose = IsWriteTask(taskType) && !string.IsNullOrWhiteSpace(normalizedTargetPath) ? "mutation_target" : "none",
                ArtifactOnly = !string.IsNullOrWhiteSpace(intent.OutputPath)
                    && !string.Equals(
                        NormalizePath(intent.OutputPath),
                        NormalizePath(intent.TargetPath),
                        StringComparison.OrdinalIgnoreCase)
            },
            Execution = new CanonicalExecutionSummary
            {
                Stream = true,
                UseLocal = intent.UseLocal,
                PolicyMode = null,
                CanWrite = IsWriteTask(taskType),
                WriteScopeSource = IsWriteTask(taskType) ? scopeSource : "none"
            },
            UiContext = new CanonicalUiContextSummary
            {
                ViewedFiles = normalizedFiles,
                SelectedText = intent.IdeAction?.Selection?.Content
            },
            ParsedIntent = intent,
            ResolvedIntent = intent,
            ResolvedTaskType = taskType
        };
    }

    /// <summary>
    /// Replaces Output wholesale. A blank target forces purpose "none" and ArtifactOnly false
    /// whatever was passed. CanWrite and WritableFiles are not recomputed, so an already computed
    /// writable list does not reflect the new target.
    /// </summary>
    public static CanonicalRequestEnvelope WithOutputTarget(
        CanonicalRequestEnvelope envelope,
        string? targetPath,
        string purpose,
        bool artifactOnly)
    {
        envelope.Output = new CanonicalOutputSummary
        {
            TargetPath = NormalizePath(targetPath),
            Purpose = string.IsNullOrWhiteSpace(targetPath) ? "none" : purpose,
            ArtifactOnly = artifactOnly && !string.IsNullOrWhiteSpace(targetPath)
        };
        return envelope;
    }

    /// <summary>
    /// Requires WithParsedIntent or CreatePromptEnvelope to have run first.
    /// </summary>
    public static AgentIntent GetParsedIntentOrThrow(CanonicalRequestEnvelope envelope)
    {
        return envelope.ParsedIntent ?? throw new InvalidOperationException("Canonical request envelope is missing parsed intent.");
    }

    public static AgentIntent GetResolvedIntentOrParsed(CanonicalRequestEnvelope envelope)
    {
        return envelope.ResolvedIntent ?? GetParsedIntentOrThrow(envelope);
    }

    /// <summary>
    /// Returns the stored decision when present, ignoring resolvedTaskType. Otherwise it builds one
    /// from the resolved files, for example two files give IsBroadRequest true and RequiresPlan
    /// true.
    /// </summary>
    public static AgentScopeDecision GetScopeDecisionOrDefault(CanonicalRequestEnvelope envelope, TaskType resolvedTaskType)
    {
        if (envelope.ResolvedScopeDecision is not null)
        {
            return envelope.ResolvedScopeDecision;
        }

        var files = envelope.Scope.ResolvedFiles
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new AgentScopeDecision
        {
            Files = files,
            Confidence = envelope.Intent.Confidence,
            IsBroadRequest = files.Length > 1,
            RequiresPlan = resolvedTaskType == TaskType.Plan || files.Length > 1,
            NeedsClarification = false,
            ClarificationMessage = null,
            FolderPath = null,
            ResolvedTaskType = resolvedTaskType
        };
    }

    [Obsolete("Use ICanonicalScopeResolver for canonical scope-source resolution.")]
    public static string ResolveScopeSource(
        AgentRequest request,
        AgentIntent parsedIntent,
        bool fileResolverRan,
        bool isExecutionMode)
    {
        // Same precedence as ResolveInitialScopeSource, except that selection and viewed-file
        // checks read the parsed intent instead of the request.
        if (!string.IsNullOrWhiteSpace(request.TargetPath) ||
            request.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)))
        {
            return "explicit_path";
        }

        if (!string.IsNullOrWhiteSpace(parsedIntent.IdeAction?.Selection?.Content))
        {
            return "selection";
        }

        if (parsedIntent.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)))
        {
            return "viewed_files";
        }

        if (fileResolverRan)
        {
            return "resolver";
        }

        return isExecutionMode ? "resolver" : "resolver";
    }

    /// <summary>
    /// When forceDirectNonRepo is set, the task type is ignored and only ExampleOnly or Explain can
    /// result.
    /// </summary>
    private static CanonicalIntentSummary InferIntentSummary(AgentRequest request, string prompt, bool forceDirectNonRepo)
    {
        if (forceDirectNonRepo)
        {
            if (ExamplePromptRegex.IsMatch((prompt ?? string.Empty).Trim()))
            {
                return new CanonicalIntentSummary { Kind = "ExampleOnly", Confidence = 0.95 };
            }

            return new CanonicalIntentSummary { Kind = "Explain", Confidence = 0.92 };
        }

        // A missing task type is treated as Generate, so prompt keywords decide the kind.
        return (request.TaskType ?? TaskType.Generate) switch
        {
            TaskType.Plan => new CanonicalIntentSummary { Kind = "RepoPlan", Confidence = 0.90 },
            TaskType.RepoModify or TaskType.Modify or TaskType.MultiFileModify or TaskType.Fix =>
                new CanonicalIntentSummary { Kind = "RepoModify", Confidence = 0.88 },
            _ => InferGenerateIntent(prompt)
        };
    }

    /// <summary>
    /// The checks run in a fixed order, and the first match wins.
    /// </summary>
    private static CanonicalIntentSummary InferGenerateIntent(string prompt)
    {
        var normalizedPrompt = (prompt ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedPrompt))
        {
            return new CanonicalIntentSummary { Kind = "GenerateStandaloneArtifact", Confidence = 0.50 };
        }

        // "show me an example of a linked list" matches Example and has no repo words, giving
        // ExampleOnly. Adding "in Program.cs" makes it repo-scoped, so it falls through to the
        // later checks.
        if (ExamplePromptRegex.IsMatch(normalizedPrompt) && !ExplicitRepoScopeRegex.IsMatch(normalizedPrompt))
        {
            return new CanonicalIntentSummary { Kind = "ExampleOnly", Confidence = 0.86 };
        }

        // "improve error handling in the project" matches both the improvement pattern and the
        // repo words ("project"), giving RepoPlan.
        if (ExplicitRepoScopeRegex.IsMatch(normalizedPrompt) && ImprovementPlanRegex.IsMatch(normalizedPrompt))
        {
            return new CanonicalIntentSummary { Kind = "RepoPlan", Confidence = 0.86 };
        }

        // "explain Program.cs" matches Explain, and the dotted file name counts as repo scope,
        // giving RepoAnalysis rather than Explain.
        if ((ExplainPromptRegex.IsMatch(normalizedPrompt) || InspectionQuestionRegex.IsMatch(normalizedPrompt))
            && ExplicitRepoScopeRegex.IsMatch(normalizedPrompt))
        {
            return new CanonicalIntentSummary { Kind = "RepoAnalysis", Confidence = 0.84 };
        }

        if ((ExplainPromptRegex.IsMatch(normalizedPrompt) || InspectionQuestionRegex.IsMatch(normalizedPrompt))
            && !ExplicitRepoScopeRegex.IsMatch(normalizedPrompt))
        {
            return new CanonicalIntentSummary { Kind = "Explain", Confidence = 0.84 };
        }

        // Anything unmatched, including a repo-scoped prompt with no explain, inspection or
        // improvement wording, counts as a standalone generate request.
        return new CanonicalIntentSummary { Kind = "GenerateStandaloneArtifact", Confidence = 0.72 };
    }

    /// <summary>
    /// Any section with a non-blank path counts as explicit here, including summary or synthetic
    /// sections that CollectViewedFiles later drops.
    /// </summary>
    private static string ResolveInitialScopeSource(AgentRequest request, int viewedFileCount, string? selectedText)
    {
        if (!string.IsNullOrWhiteSpace(request.TargetPath) ||
            request.RelevantSections.Any(section => !string.IsNullOrWhiteSpace(section.Path)))
        {
            return "explicit_path";
        }

        if (!string.IsNullOrWhiteSpace(selectedText))
        {
            return "selection";
        }

        return viewedFileCount > 0 ? "viewed_files" : "resolver";
    }

    /// <summary>
    /// Collects the target and section paths into a case-insensitive set, dropping run-history
    /// summaries, synthetic paths and blank paths.
    /// </summary>
    private static string[] CollectViewedFiles(string? targetPath, IReadOnlyList<CodeContextSection> sections)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedTarget = NormalizePath(targetPath);
        if (!string.IsNullOrWhiteSpace(normalizedTarget) && !ScaffoldRunHistory.IsSummarySection(normalizedTarget) && !ScopedSectionPathRules.IsSyntheticPath(normalizedTarget))
        {
            values.Add(normalizedTarget);
        }

        foreach (var section in sections)
        {
            if (ScaffoldRunHistory.IsSummarySection(section.Path) || ScopedSectionPathRules.IsSyntheticPath(section.Path))
            {
                continue;
            }

            var normalized = NormalizePath(section.Path);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                values.Add(normalized);
            }
        }

        return values.ToArray();
    }

    /// <summary>
    /// Keeps the current active file unless the output is artifact-only and the active file is that
    /// output target. In that case it takes the first non-blank scope file, or null.
    /// </summary>
    private static string? ResolveScopedActiveFile(
        CanonicalRequestEnvelope envelope,
        IReadOnlyList<string> scopeFiles)
    {
        var scopedActive = NormalizePath(envelope.Scope.ActiveFile);
        if (!string.IsNullOrWhiteSpace(scopedActive)
            && (!envelope.Output.ArtifactOnly
                || !string.Equals(scopedActive, NormalizePath(envelope.Output.TargetPath), StringComparison.OrdinalIgnoreCase)))
        {
            return scopedActive;
        }

        return scopeFiles
            .Select(NormalizePath)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// An artifact-only output with a target narrows writing to that one file; otherwise the given
    /// files are returned unchanged.
    /// </summary>
    private static IReadOnlyList<string> ResolveWritableScopeFiles(
        CanonicalRequestEnvelope envelope,
        IReadOnlyList<string> fallbackFiles)
    {
        var outputTarget = NormalizePath(envelope.Output.TargetPath);

        return envelope.Output.ArtifactOnly && !string.IsNullOrWhiteSpace(outputTarget)
            ? new[] { outputTarget! }
            : fallbackFiles;
    }

    /// <summary>
    /// Unlike ResolveWritableScopeFiles, any non-blank target narrows writing to it, artifact-only
    /// or not.
    /// </summary>
    private static IReadOnlyList<string> ResolveWritablePromptFiles(
        string? outputTargetPath,
        IReadOnlyList<string> fallbackFiles)
    {
        var normalizedTarget = NormalizePath(outputTargetPath);
        return !string.IsNullOrWhiteSpace(normalizedTarget)
            ? new[] { normalizedTarget! }
            : fallbackFiles;
    }

    /// <summary>
    /// Blank input gives null, which the .OfType&lt;string&gt;() calls rely on to drop entries. "
    /// src\Foo.cs " becomes "src/Foo.cs"; letter case is kept.
    /// </summary>
    private static string? NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().Replace('\\', '/');
    }

    /// <summary>
    /// Plan and Generate are not write tasks; only the four modify or fix types are.
    /// </summary>
    private static bool IsWriteTask(TaskType? taskType)
    {
        return taskType is TaskType.RepoModify or TaskType.Modify or TaskType.MultiFileModify or TaskType.Fix;
    }

    /// <summary>
    /// Plan tasks can still write when the intent kind is RepoPlan, and InlineEdit grants writing
    /// even without a write task type. Kind comparison ignores letter case.
    /// </summary>
    private static bool IsWriteIntent(string? intentKind, TaskType? taskType)
    {
        return IsWriteTask(taskType)
            || string.Equals(intentKind, "RepoModify", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intentKind, "RepoPlan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(intentKind, "InlineEdit", StringComparison.OrdinalIgnoreCase);
    }
}
