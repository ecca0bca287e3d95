/*
 * Builds the canonical prompt input for an agent request by reconciling a request envelope with a
 * parsed intent. File paths from both are trimmed, given forward slashes and deduplicated without
 * regard to case, then merged into one sorted scope. That scope drives the rebuilt intent's file
 * lists and a fresh envelope copy, and write access is stripped for read-only task types. The null
 * builder passes both inputs through untouched.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Build runs in a fixed order: it resolves the output and active paths, builds the scope, keeps
/// only the relevant sections inside it, rebuilds the envelope's scope, then filters the envelope
/// by role.
/// </summary>
public sealed class CanonicalPromptInputBuilder : ICanonicalPromptInputBuilder
{
    public CanonicalPromptInput Build(
        CanonicalRequestEnvelope envelope,
        AgentIntent intent,
        TaskType taskType)
    {
        // NormalizePath turns blank entries into null and OfType drops them. Distinct keeps the
        // first spelling, so "src\A.cs" and " src/a.cs " collapse to the single entry "src/A.cs".
        var resolvedFiles = envelope.Scope.ResolvedFiles
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The first non-blank value wins: the envelope's output target, then the intent's output
        // path, then its target path.
        var outputPath = NormalizePath(envelope.Output.TargetPath)
            ?? NormalizePath(intent.OutputPath)
            ?? NormalizePath(intent.TargetPath);

        // When the envelope names no active file, an artifact-only request skips the intent's
        // target path and falls to the first resolved file, or to null if there is none.
        var activeFile = NormalizePath(envelope.Scope.ActiveFile)
            ?? (envelope.Output.ArtifactOnly ? null : NormalizePath(intent.TargetPath))
            ?? resolvedFiles.FirstOrDefault();

        // The scope is the resolved files plus the active file, compared without case, so an
        // active file already listed adds nothing.
        var scopeSet = new HashSet<string>(resolvedFiles, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(activeFile))
        {
            scopeSet.Add(activeFile);
        }

        // Sections survive only when their normalized path is in scope; a section with a blank
        // path is always dropped.
        var relevantSections = intent.RelevantSections
            .Where(section =>
            {
                var normalized = NormalizePath(section.Path);
                return !string.IsNullOrWhiteSpace(normalized) && scopeSet.Contains(normalized);
            })
            .ToArray();

        // HashSet order is unspecified, so sorting gives DiscoveredFiles, SubjectFiles and the
        // envelope's file lists a stable order.
        var sortedScope = scopeSet.ToArray();
        Array.Sort(sortedScope, StringComparer.OrdinalIgnoreCase);

        // The envelope's diagnostics win only when they have at least one entry. Null or empty
        // falls back to the intent's, and to an empty array below if those are null too.
        var diagnostics = envelope.Scope.Diagnostics?.Count > 0
            ? envelope.Scope.Diagnostics
            : intent.Diagnostics;

        // The with-copy keeps every intent field not listed. Blank user input keeps the intent's
        // objective, and OriginalInput then prefers the intent's own value and falls back to the
        // objective. TargetPath prefers the output path over the active file.
        var rebuiltIntent = intent with
        {
            SessionId = intent.SessionId,
            Objective = string.IsNullOrWhiteSpace(envelope.UserInput) ? intent.Objective : envelope.UserInput,
            OriginalInput = string.IsNullOrWhiteSpace(envelope.UserInput)
                ? string.IsNullOrWhiteSpace(intent.OriginalInput) ? intent.Objective : intent.OriginalInput
                : envelope.UserInput,
            TargetPath = outputPath ?? activeFile,
            OutputPath = outputPath,
            IdeAction = intent.IdeAction,
            RelevantSections = relevantSections,
            DiscoveredFiles = sortedScope,
            SubjectFiles = sortedScope,
            DependencyImpact = envelope.Scope.DependencyImpact ?? intent.DependencyImpact,
            ImpactAnalysis = intent.ImpactAnalysis,
            Diagnostics = diagnostics ?? Array.Empty<WorkspaceDiagnostic>(),
            UseLocal = intent.UseLocal,
            HighRiskApprovalGranted = intent.HighRiskApprovalGranted,
            CanonicalEnvelope = FilterEnvelopeByRole(UpdateEnvelopeScope(envelope, sortedScope, activeFile), taskType)
        };

        // Modify tasks are relabeled RepoModify unless the envelope's intent kind passes
        // IsScaffoldIntentKind. The Intent object is carried over from the incoming envelope, so
        // the new Kind is visible through that envelope as well.
        if (taskType == TaskType.Modify &&
            !CanonicalIntentClassifier.IsScaffoldIntentKind(rebuiltIntent.CanonicalEnvelope.Intent.Kind))
        {
            rebuiltIntent.CanonicalEnvelope.Mode = "RepoModify";
            rebuiltIntent.CanonicalEnvelope.Intent.Kind = "RepoModify";
        }

        return new CanonicalPromptInput(rebuiltIntent.CanonicalEnvelope, rebuiltIntent);
    }

    public CanonicalPromptInput BuildFromIntent(AgentIntent intent, TaskType taskType)
    {
        // Reuses the intent's own envelope when it has one. Otherwise the adapter builds one from
        // the intent and task type before the normal Build path runs.
        var envelope = intent.CanonicalEnvelope ?? CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(intent, taskType);
        return Build(envelope, intent, taskType);
    }

    /// <summary>
    /// Returns a new envelope whose viewed files, resolved files and active file follow the
    /// computed scope. Identifiers, mode, intent, output and execution are carried over.
    /// </summary>
    private static CanonicalRequestEnvelope UpdateEnvelopeScope(
        CanonicalRequestEnvelope envelope,
        IReadOnlyList<string> resolvedFiles,
        string? activeFile)
    {
        // Keep the existing Source string; fall back to a resolver/none label only when it is absent.
        var scopeSource = string.IsNullOrWhiteSpace(envelope.Scope.Source)
            ? resolvedFiles.Count > 0 ? "resolver" : "none"
            : envelope.Scope.Source;
        // Writable files stay empty unless execution allows writing. When writing is allowed, an
        // empty writable list in the envelope widens to the whole scope, just as an empty readable
        // list does.
        return new CanonicalRequestEnvelope
        {
            RequestId = envelope.RequestId,
            SessionId = envelope.SessionId,
            Mode = envelope.Mode,
            UserInput = envelope.UserInput,
            Intent = envelope.Intent,
            Output = envelope.Output,
            Execution = envelope.Execution,
            UiContext = new CanonicalUiContextSummary
            {
                ViewedFiles = resolvedFiles,
                SelectedText = envelope.UiContext.SelectedText
            },
            Scope = new CanonicalScopeSummary
            {
                Source = scopeSource,
                ResolvedFiles = resolvedFiles,
                ReadableFiles = ResolveReadableFiles(envelope, resolvedFiles),
                WritableFiles = envelope.Execution.CanWrite ? ResolveWritableFiles(envelope, resolvedFiles) : Array.Empty<string>(),
                ActiveFile = activeFile,
                SelectedSymbol = envelope.Scope.SelectedSymbol,
                Diagnostics = envelope.Scope.Diagnostics,
                DependencyImpact = envelope.Scope.DependencyImpact
            },
            ParsedIntent = envelope.ParsedIntent,
            ResolvedIntent = envelope.ResolvedIntent,
            ResolvedScopeDecision = envelope.ResolvedScopeDecision,
            ResolvedTaskType = envelope.ResolvedTaskType
        };
    }

    /// <summary>
    /// Explain, Review and Search get a copy with writing and streaming switched off and no
    /// writable files. Any other task type gets back the same envelope instance, so it keeps what
    /// UpdateEnvelopeScope set.
    /// </summary>
    private static CanonicalRequestEnvelope FilterEnvelopeByRole(CanonicalRequestEnvelope envelope, TaskType taskType)
    {
        return taskType switch
        {
            TaskType.Explain or TaskType.Review => new CanonicalRequestEnvelope
            {
                RequestId = envelope.RequestId,
                SessionId = envelope.SessionId,
                Mode = envelope.Mode,
                UserInput = envelope.UserInput,
                Intent = envelope.Intent,
                Output = envelope.Output,
                Execution = new CanonicalExecutionSummary { CanWrite = false, Stream = false },
                UiContext = envelope.UiContext,
                Scope = new CanonicalScopeSummary
                {
                    Source = envelope.Scope.Source,
                    ResolvedFiles = envelope.Scope.ResolvedFiles,
                    ReadableFiles = envelope.Scope.ReadableFiles,
                    WritableFiles = Array.Empty<string>(),
                    ActiveFile = envelope.Scope.ActiveFile,
                    SelectedSymbol = envelope.Scope.SelectedSymbol,
                    Diagnostics = envelope.Scope.Diagnostics,
                    DependencyImpact = envelope.Scope.DependencyImpact
                },
                ParsedIntent = envelope.ParsedIntent,
                ResolvedIntent = envelope.ResolvedIntent,
                ResolvedScopeDecision = envelope.ResolvedScopeDecision,
                ResolvedTaskType = envelope.ResolvedTaskType
            },
            TaskType.Search => new CanonicalRequestEnvelope
            {
                RequestId = envelope.RequestId,
                SessionId = envelope.SessionId,
                Mode = envelope.Mode,
                UserInput = envelope.UserInput,
                Intent = envelope.Intent,
                Output = envelope.Output,
                Execution = new CanonicalExecutionSummary { CanWrite = false, Stream = false },
                UiContext = envelope.UiContext,
                Scope = new CanonicalScopeSummary
                {
                    Source = envelope.Scope.Source,
                    ResolvedFiles = envelope.Scope.ResolvedFiles,
                    ReadableFiles = envelope.Scope.ReadableFiles,
                    WritableFiles = Array.Empty<string>(),
                    ActiveFile = envelope.Scope.ActiveFile,
                    SelectedSymbol = envelope.Scope.SelectedSymbol,
                    Diagnostics = envelope.Scope.Diagnostics,
                    DependencyImpact = envelope.Scope.DependencyImpact
                },
                ParsedIntent = envelope.ParsedIntent,
                ResolvedIntent = envelope.ResolvedIntent,
                ResolvedScopeDecision = envelope.ResolvedScopeDecision,
                ResolvedTaskType = envelope.ResolvedTaskType
            },
            _ => envelope
        };
    }

    private static IReadOnlyList<string> ResolveReadableFiles(CanonicalRequestEnvelope envelope, IReadOnlyList<string> resolvedFiles)
    {
        var readable = envelope.Scope.ReadableFiles
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return readable.Length > 0 ? readable : resolvedFiles;
    }

    private static IReadOnlyList<string> ResolveWritableFiles(CanonicalRequestEnvelope envelope, IReadOnlyList<string> resolvedFiles)
    {
        var writable = envelope.Scope.WritableFiles
            .Select(NormalizePath)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return writable.Length > 0 ? writable : resolvedFiles;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input. Otherwise it trims the value and turns
    /// backslashes into forward slashes, so " src\x.cs " becomes "src/x.cs". Case is kept; only the
    /// comparisons ignore it.
    /// </summary>
    private static string? NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim().Replace('\\', '/');
    }
}

/// <summary>
/// Pass-through builder held as one shared instance. It returns the envelope and intent exactly as
/// given, with no path cleanup, scope rebuilding or write filtering.
/// </summary>
public sealed class NullCanonicalPromptInputBuilder : ICanonicalPromptInputBuilder
{
    public static readonly NullCanonicalPromptInputBuilder Instance = new();

    private NullCanonicalPromptInputBuilder()
    {
    }

    public CanonicalPromptInput Build(CanonicalRequestEnvelope envelope, AgentIntent intent, TaskType taskType)
    {
        return new CanonicalPromptInput(envelope, intent);
    }

    public CanonicalPromptInput BuildFromIntent(AgentIntent intent, TaskType taskType)
    {
        var envelope = intent.CanonicalEnvelope ?? CanonicalRequestEnvelopeAdapter.CreatePromptEnvelope(intent, taskType);
        return new CanonicalPromptInput(envelope, intent);
    }
}
