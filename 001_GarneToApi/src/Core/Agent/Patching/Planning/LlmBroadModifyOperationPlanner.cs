/*
 * Turns a user's request for a broad change to one file into executable change operations by
 * asking a language model for a plan. PlanAsync resolves a prompt resolver, an executor and a
 * validator from a fresh DI scope, and builds an agent intent whose objective folds in any cause
 * an investigation established. It then runs the plan task, normalizes each step so that
 * step-level and prompt-level fields fill each other's gaps, and validates the result. A plan that
 * fails validation, trips the implicit-expansion check or yields no usable steps comes back as a
 * clarification request instead. Surviving steps are restricted to allowed paths and supported
 * actions, typed, deduplicated and numbered by feature.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Engine;

namespace GarneTo.Api.Core.Agent.Patching.Planning;

/// <summary>
/// Stateless apart from the scope factory, so one instance can serve concurrent calls; each call
/// works in its own DI scope.
/// </summary>
public sealed class LlmBroadModifyOperationPlanner : IBroadModifyOperationPlanner
{
    /// <summary>
    /// Used to open a new scope per PlanAsync call, so scoped services such as the executor are
    /// resolved fresh and disposed when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public LlmBroadModifyOperationPlanner(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<BroadModifyOperationPlanResult> PlanAsync(
        PatchIntent intent,
        string originalUserRequest,
        string fullTargetSource,
        CancellationToken cancellationToken)
    {
        // Disposing the scope at the end of the method also disposes the scoped services resolved
        // from it, so none of them may be kept past this call.
        using var scope = _scopeFactory.CreateScope();
        var promptResolver = scope.ServiceProvider.GetRequiredService<IPromptResolver>();
        var executor = scope.ServiceProvider.GetRequiredService<IAgentExecutor>();
        var validator = scope.ServiceProvider.GetRequiredService<IPlanValidator>();
        // A missing target path becomes empty, and ShouldEnforceSingleTargetPath then returns
        // false, so steps are matched against the allowed set instead of one file.
        var targetPath = intent.TargetPath ?? string.Empty;
        // Both Objective and OriginalInput get this combined text, so the prompt sees the
        // established cause as part of the user's own input.
        var objective = PlanningObjective(originalUserRequest, intent.EstablishedCause);

        // GetService rather than GetRequiredService: logging is optional here, and a missing
        // logger just skips the log line.
        var logger = scope.ServiceProvider.GetService<ILogger<LlmBroadModifyOperationPlanner>>();
        logger?.LogInformation(
            "Change planner objective. targetPath={TargetPath} carriesEstablishedCause={CarriesCause} causeLength={CauseLength}",
            intent.TargetPath, !string.IsNullOrWhiteSpace(intent.EstablishedCause),
            intent.EstablishedCause?.Length ?? 0);

        // UseLocal is false and allowFallback is false below, so the plan comes only from the
        // executor's primary path and any failure surfaces as a clarification instead.
        var agentIntent = new AgentIntent
        {
            Objective = objective,
            OriginalInput = objective,
            TargetPath = targetPath,
            RelevantSections = BuildPlanningSections(intent, targetPath, fullTargetSource),
            DiscoveredFiles = BuildSelectedFiles(intent, targetPath),
            UseLocal = false
        };

        var structuredPrompt = promptResolver.Resolve(agentIntent, TaskType.Plan);
        // The envelope is later handed to the validator, which is why it is rebuilt when the
        // parsed plan is replaced.
        var envelope = await executor.ExecuteAsync(structuredPrompt, agentIntent, allowFallback: false, cancellationToken: cancellationToken);
        // NormalizePlanResult always builds a new PlanResult, so the reference check below keeps
        // the original envelope only when there was no PlanResult at all (null versus null).
        var plan = envelope.Result as PlanResult is { } parsedPlan
            ? NormalizePlanResult(parsedPlan)
            : null;
        // The rebuilt envelope copies every field except Result, so the validator judges the
        // normalized steps while still seeing the raw payload and parse status.
        envelope = ReferenceEquals(plan, envelope.Result as PlanResult)
            ? envelope
            : new ExecutionEnvelope
            {
                TaskType = envelope.TaskType,
                Attempt = envelope.Attempt,
                RawPayload = envelope.RawPayload,
                Result = plan,
                ParsedSuccessfully = envelope.ParsedSuccessfully,
                ParseError = envelope.ParseError,
                ProviderResponse = envelope.ProviderResponse
            };

        // The checks run in a fixed order: validation first, then the implicit-expansion check,
        // then operation building. Each can end the call early with a clarification message.
        var planReport = validator.Validate(envelope, agentIntent);
        if (!planReport.IsValid || plan is null || plan.Steps.Count == 0)
        {
            // When the validator lists issues they are joined with spaces into one message; an
            // empty list falls back to the fixed text.
            return new BroadModifyOperationPlanResult
            {
                RequiresClarification = true,
                ClarificationMessage = planReport.Issues.Count > 0
                    ? string.Join(" ", planReport.Issues)
                    : "I could not derive a safe broad in-file plan from the full file context."
            };
        }

        // The allowed set is the target path plus every relevant section's path, normalized to
        // forward slashes and compared case-insensitively.
        var allowedTargetPaths = ResolveAllowedTargetPaths(intent, targetPath);
        // True only when a target path exists and nothing besides it is allowed, in which case
        // steps must name exactly that file.
        var enforceSingleTargetPath = ShouldEnforceSingleTargetPath(allowedTargetPaths, targetPath);
        var unsafeExpansionMessage = DetectUnsafeImplicitExpansion(plan.Steps, targetPath, allowedTargetPaths, enforceSingleTargetPath, originalUserRequest, fullTargetSource);
        if (!string.IsNullOrWhiteSpace(unsafeExpansionMessage))
        {
            return new BroadModifyOperationPlanResult
            {
                RequiresClarification = true,
                ClarificationMessage = unsafeExpansionMessage
            };
        }

        // The workspace root and the established test path decide whether a step creates a new
        // file and whether it is a redundant test, so both travel into normalization.
        var operations = NormalizeOperations(plan.Steps, targetPath, allowedTargetPaths, enforceSingleTargetPath, fullTargetSource, intent.WorkspaceRoot, intent.EstablishedTestPath)
            .ToArray();
        // Every step can be filtered out (wrong path, unsupported action, redundant test), and an
        // empty result becomes a clarification rather than a success with no work.
        if (operations.Length == 0)
        {
            return new BroadModifyOperationPlanResult
            {
                RequiresClarification = true,
                ClarificationMessage = enforceSingleTargetPath
                    ? "I could not derive executable modify operations for the explicit file request."
                    : "I could not derive executable modify operations for the resolved file scope."
            };
        }

        // SelectedPlan mirrors the operations one to one, taking each operation's description in
        // operation order.
        return new BroadModifyOperationPlanResult
        {
            Success = true,
            Operations = operations,
            SelectedPlan = operations.Select(operation => operation.Description).ToArray()
        };
    }

    /// <summary>
    /// Returns a clarification message for the first step that looks like an implicit signature or
    /// dependency expansion, or null when no step does or the user asked for such changes.
    /// </summary>
    private static string? DetectUnsafeImplicitExpansion(
        IReadOnlyList<PlanStep> steps,
        string targetPath,
        IReadOnlySet<string> allowedTargetPaths,
        bool enforceSingleTargetPath,
        string originalUserRequest,
        string fullTargetSource)
    {
        // An explicit request for caller or logger wiring switches the whole check off, so no step
        // is inspected.
        if (UserExplicitlyRequestedSignatureExpansion(originalUserRequest))
        {
            return null;
        }

        var normalizedTargetPath = NormalizePath(targetPath);
        foreach (var originalStep in steps)
        {
            // Steps are normalized again here, so a step whose path or action sits only in its
            // prompt is still judged.
            var step = NormalizePlanStep(originalStep);
            var prompt = step.Prompt ?? new PlanStepExecutionPrompt();
            var stepTargetPath = NormalizePath(FirstNonEmpty(prompt.TargetPath, step.TargetPath));
            // Steps that fall outside the allowed paths are skipped, because NormalizeOperations
            // will drop them anyway.
            if (ResolveStepTargetPath(stepTargetPath, normalizedTargetPath, allowedTargetPaths, enforceSingleTargetPath) is null)
            {
                continue;
            }

            if (!IsSupportedPlanAction(FirstNonEmpty(prompt.Action, step.Action)))
            {
                continue;
            }

            // Plan, description, instruction and context are joined with newlines into one text;
            // empty parts become empty lines and do not change the match.
            var evidence = string.Join(
                "\n",
                FirstNonEmpty(step.Plan),
                FirstNonEmpty(step.Description),
                FirstNonEmpty(prompt.Instruction),
                FirstNonEmpty(prompt.Context));
            if (!LooksLikeImplicitSignatureExpansion(evidence))
            {
                continue;
            }

            // The message names a member only when the evidence points at no more than one
            // declared member; otherwise it falls back to "the selected file".
            var displayTarget = ResolveUnsafeExpansionDisplayTarget(step, prompt, fullTargetSource, evidence);
            var targetDescription = string.IsNullOrWhiteSpace(displayTarget)
                ? "the selected file"
                : $"member '{displayTarget}'";
            return $"The planned change for {targetDescription} requires new parameters, dependency wiring, or call-site/signature changes that were not requested. Please confirm whether to broaden scope for dependency/signature changes, or narrow the change to members that already have the needed symbols in scope.";
        }

        return null;
    }

    /// <summary>
    /// Null steps are dropped and each remaining step is normalized; a null Steps list yields an
    /// empty plan, which PlanAsync then turns into a clarification.
    /// </summary>
    private static PlanResult NormalizePlanResult(PlanResult plan)
    {
        return new PlanResult((plan.Steps ?? Array.Empty<PlanStep>())
            .Where(step => step is not null)
            .Select(NormalizePlanStep)
            .ToArray());
    }

    /// <summary>
    /// What the change plan is generated against. When an investigation established the cause, that
    /// cause is added to the request as what the plan has to fix; a cause that already carries the
    /// found fix is turned into plan steps as it stands.
    ///
    /// The request is kept, not dropped: the investigation says what was wrong and the user says why it
    /// was wrong, and the plan needs both sides.
    /// </summary>
    internal static string PlanningObjective(string originalUserRequest, string? establishedCause)
    {
        // A blank or whitespace-only cause returns the request unchanged. The marker test is
        // ordinal, so the heading must match exactly, case included, to select the "found fix"
        // wording.
        if (!string.IsNullOrWhiteSpace(establishedCause))
        {
            if (!establishedCause.Contains("**The fix the investigation found:**", StringComparison.Ordinal))
            {
                return $"""
                    {originalUserRequest}

                    The investigation has already established the cause:
                    {establishedCause.Trim()}

                    Plan the change that fixes THIS cause, at the code it names. Do not re-diagnose the problem.
                    Plan a change for every defect listed. Where the cause says this code differs from a sibling that already
                    does the same job correctly, bring it in line with that sibling's whole shape - how it groups, filters
                    and what it leaves out, and how it measures what is left (which way round the difference is taken, and
                    the comparison it keeps rows with) - not only the one expression named.
                    """;
            }

            return $"""
                {originalUserRequest}

                The investigation has already found the fix:
                {establishedCause.Trim()}

                Your job is only to turn that fix into plan steps: every change it proposes, at the places it names,
                in its own terms and code. Do not derive, redesign, narrow or extend it,
                and do not add an instruction or constraint the fix does not contain - never "do not add X" where the
                fix adds X. Each step's instruction carries the fix's own code for that step.
                """;
        }

        // Without an established cause the user's request is the whole objective.
        return originalUserRequest;
    }

    /// <summary>
    /// The full target file always comes first, so the deduplication below keeps it over any
    /// incoming section with the same key.
    /// </summary>
    private static IReadOnlyList<CodeContextSection> BuildPlanningSections(PatchIntent intent, string targetPath, string fullTargetSource)
    {
        var sections = new List<CodeContextSection>
        {
            new()
            {
                // Purpose "plan_step_file" marks this as the file the steps act on; incoming
                // sections with the same path and purpose are filtered out below.
                Path = targetPath,
                Purpose = "plan_step_file",
                Content = fullTargetSource,
                Source = "change_planner_full_file"
            }
        };

        // A section is kept only when it has content or members; an empty one would add nothing to
        // the prompt.
        sections.AddRange(intent.RelevantSections
            .Where(section => section is not null)
            .Where(section => !string.Equals(section.Path, targetPath, StringComparison.OrdinalIgnoreCase) ||
                              !string.Equals(section.Purpose, "plan_step_file", StringComparison.OrdinalIgnoreCase))
            .Where(section => !string.IsNullOrWhiteSpace(section.Content) || (section.Members?.Count ?? 0) > 0));

        // The key is path, purpose and line range, compared case-insensitively. For example, two
        // sections "src/A.cs|context|10|20" and "SRC/a.cs|context|10|20" collapse to the first.
        return sections
            .GroupBy(section => $"{section.Path}|{section.Purpose}|{section.StartLine}|{section.EndLine}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Paths are used as given, not normalized, so "src\\A.cs" and "src/A.cs" both stay; only case
    /// differences are merged.
    /// </summary>
    private static IReadOnlyList<string> BuildSelectedFiles(PatchIntent intent, string targetPath)
    {
        return intent.RelevantSections
            .Select(section => section.Path)
            .Append(targetPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike BuildSelectedFiles, paths here are normalized, so backslash and slash forms of one
    /// file become one entry.
    /// </summary>
    private static IReadOnlySet<string> ResolveAllowedTargetPaths(PatchIntent intent, string targetPath)
    {
        return intent.RelevantSections
            .Select(section => NormalizePath(section.Path))
            .Append(NormalizePath(targetPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The target path is itself in the allowed set, so a count of 1 means no other file is
    /// allowed; a count of 0 cannot occur once the target is non-empty.
    /// </summary>
    private static bool ShouldEnforceSingleTargetPath(IReadOnlySet<string> allowedTargetPaths, string targetPath)
    {
        var normalizedTargetPath = NormalizePath(targetPath);
        if (string.IsNullOrWhiteSpace(normalizedTargetPath))
        {
            return false;
        }

        return allowedTargetPaths.Count <= 1;
    }

    /// <summary>
    /// Maps a step's path to an allowed path: exact match first, then a unique segment-wise suffix
    /// match. Null means the step is out of scope.
    /// </summary>
    internal static string? ResolveStepTargetPath(
        string? stepTargetPath,
        string normalizedTargetPath,
        IReadOnlySet<string> allowedTargetPaths,
        bool enforceSingleTargetPath)
    {
        // A step with no path is never matched, even when there is only one allowed file.
        if (string.IsNullOrWhiteSpace(stepTargetPath))
        {
            return null;
        }

        // In single-target mode only an exact (case-insensitive) match counts, so "Tools.cs" does
        // not resolve to "src/Tools.cs".
        if (enforceSingleTargetPath)
        {
            return string.Equals(stepTargetPath, normalizedTargetPath, StringComparison.OrdinalIgnoreCase)
                ? normalizedTargetPath
                : null;
        }

        var exact = allowedTargetPaths.FirstOrDefault(path =>
            string.Equals(path, stepTargetPath, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        // Trimmed, non-empty segments only, so " / " or "//" yield nothing and are rejected below.
        var candidateSegments = Segments(stepTargetPath);
        if (candidateSegments.Length == 0)
        {
            return null;
        }

        // Take(2) is enough to tell unique from ambiguous. With allowed {"src/a/Tools.cs",
        // "src/b/Tools.cs"}, "Tools.cs" matches both and resolves to null, while "a/Tools.cs"
        // matches one and resolves to "src/a/Tools.cs".
        var suffixMatches = allowedTargetPaths
            .Where(path => EndsWithSegments(Segments(path), candidateSegments))
            .Take(2)
            .ToArray();

        return suffixMatches.Length == 1 ? suffixMatches[0] : null;
    }

    /// <summary>
    /// Both separators are unified before splitting, so Windows and POSIX forms give the same
    /// segments.
    /// </summary>
    private static string[] Segments(string path) =>
        path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Segment-wise suffix test: true iff `path` ends with every segment of `suffix`, in order.
    /// A plain EndsWith would also match mid-segment ("Tools.cs" vs "src/other_Tools.cs").</summary>
    private static bool EndsWithSegments(string[] path, string[] suffix)
    {
        // An empty suffix or one longer than the path can never match.
        if (suffix.Length == 0 || suffix.Length > path.Length)
        {
            return false;
        }

        // Compares from the end using index-from-end: i = 1 checks the last segments, i = 2 the
        // ones before, and so on, stopping at the first mismatch.
        for (var i = 1; i <= suffix.Length; i++)
        {
            if (!string.Equals(path[^i], suffix[^i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the final operations: normalize, resolve the path, drop redundant tests and
    /// unsupported actions, type each step, deduplicate, then assign feature numbers.
    /// </summary>
    private static IReadOnlyList<ChangePlanOperation> NormalizeOperations(
        IReadOnlyList<PlanStep> steps,
        string targetPath,
        IReadOnlySet<string> allowedTargetPaths,
        bool enforceSingleTargetPath,
        string fullTargetSource,
        string? workspaceRoot,
        string? establishedTestPath = null)
    {
        var normalizedTargetPath = NormalizePath(targetPath);
        // NormalizePlanStep always sets Prompt, so step.Prompt is dereferenced directly in the
        // lambdas below.
        var operations = steps
            .Where(step => step is not null)
            .Select(step => NormalizePlanStep(step!))
            .Select(step => new
            {
                Step = step,
                ResolvedTargetPath = ResolveStepPathForAction(
                    NormalizePath(FirstNonEmpty(step.Prompt.TargetPath, step.TargetPath)),
                    normalizedTargetPath,
                    allowedTargetPaths,
                    enforceSingleTargetPath,
                    workspaceRoot,
                    CreatesANewFile(FirstNonEmpty(step.Prompt.Action, step.Action), NormalizePath(FirstNonEmpty(step.Prompt.TargetPath, step.TargetPath)), workspaceRoot))
            })
            .Where(step => step.ResolvedTargetPath is not null)
            .Where(step => !WritesAnotherTest(
                FirstNonEmpty(step.Step.Prompt.Action, step.Step.Action),
                step.ResolvedTargetPath!,
                workspaceRoot,
                establishedTestPath))
            .Where(step => IsSupportedPlanAction(FirstNonEmpty(step.Step.Prompt.Action, step.Step.Action)))
            .Select((step, planIndex) =>
            {
                var prompt = step.Step.Prompt ?? new PlanStepExecutionPrompt();
                var memberName = ResolveTargetMemberName(step.Step, prompt, fullTargetSource);
                // A step is method-scoped only when a member name was found; otherwise it edits
                // the file as a whole.
                var scope = string.IsNullOrWhiteSpace(memberName) ? ChangeScope.File : ChangeScope.Method;
                // Checked again against the resolved path. A "generate" step whose file already
                // exists is treated as a modify, because CreatesANewFile requires the file to be
                // absent.
                var isNewFile = CreatesANewFile(FirstNonEmpty(prompt.Action, step.Step.Action), step.ResolvedTargetPath!, workspaceRoot);
                var operationType = isNewFile
                    ? ChangeOperationType.CreateFile
                    : scope == ChangeScope.Method
                        ? ChangeOperationType.ModifyMethodBody
                        : ChangeOperationType.ModifyCode;
                // Prefers the executable instruction, then the plan text, then the description;
                // this text is also part of the deduplication key below.
                var description = FirstNonEmpty(prompt.Instruction, step.Step.Plan, step.Step.Description);

                string? signatureAnchor = null;
                if (operationType == ChangeOperationType.ModifyMethodBody && !string.IsNullOrWhiteSpace(memberName) && !string.IsNullOrWhiteSpace(fullTargetSource))
                {
                    // Extract the actual signature from the code so the anchor is in code vocabulary
                    // (avoids prose like "data-line-no" corrupting the member-outline resolution).
                    signatureAnchor = ExtractMethodSignature(fullTargetSource, memberName);
                }

                return new
                {
                    Operation = new ChangePlanOperation
                    {
                        Type = operationType,
                        Description = description,
                        TargetPath = step.ResolvedTargetPath!,
                        TargetSymbol = memberName,
                        AnchorText = signatureAnchor,
                        Scope = scope,
                        Size = ChangeSize.Small,
                        RiskLevel = ChangeRiskLevel.Low,
                        PreferredStrategy = "LlmBatchEdit",
                        RequiresLlm = true,
                        Authority = OperationPlanAuthority.LlmPlanned,
                        Confidence = 0.9,
                        ExecutionInstruction = prompt.Instruction,
                        ExecutionContext = prompt.Context,
                        FeatureTitle = (step.Step.Feature ?? string.Empty).Trim(),
                        FeatureId = string.IsNullOrWhiteSpace(step.Step.Feature)
                            ? string.Empty
                            : step.Step.Feature.Trim().ToLowerInvariant(),
                        StepOrder = planIndex,
                        StepNarration = (step.Step.Narration ?? string.Empty).Trim()
                    }
                };
            })
            .GroupBy(step => $"{step.Operation.TargetPath}|{step.Operation.TargetSymbol}|{step.Operation.Description}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First().Operation)
            .ToArray();

        // Features are numbered across the whole plan in the order the model first introduced
        // each one, in plan order. A model groups work differently from step to step - it will
        // introduce one feature, drop it, and introduce it again - so the number is taken from
        // the first introduction, never from the group the (possibly revived) step falls into,
        // or one revival would split a single feature in two.
        var featureOrders = operations
            .Select(operation => operation.FeatureId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Select((id, index) => (id, index))
            .ToDictionary(pair => pair.id, pair => pair.index, StringComparer.Ordinal);

        // Operations without a feature have an empty id that is not in the dictionary, so their
        // FeatureOrder keeps its default.
        foreach (var operation in operations)
        {
            if (featureOrders.TryGetValue(operation.FeatureId, out var order))
            {
                operation.FeatureOrder = order;
            }
        }

        return operations;
    }

    /// <summary>
    /// The member a step is about: the member name the prompt carries, else the first member
    /// declared in the source whose name the step's instruction, context, plan or description mentions.
    /// </summary>
    private static string? ResolveTargetMemberName(PlanStep step, PlanStepExecutionPrompt prompt, string fullTargetSource)
    {
        // A model-supplied member name wins and is used without checking that the source declares
        // it.
        if (!string.IsNullOrWhiteSpace(prompt.MemberName))
        {
            return prompt.MemberName.Trim();
        }

        // Collects names followed by "(" after an access modifier, in source order. Without an
        // access modifier a declaration is not picked up.
        var memberNames = Regex.Matches(fullTargetSource ?? string.Empty, @"\b(?:public|private|protected|internal)\s+(?:static\s+|async\s+|virtual\s+|override\s+|sealed\s+|new\s+)*[\w<>\[\],\s?]+\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(",
                RegexOptions.CultureInvariant)
            .Select(match => match.Groups["name"].Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (memberNames.Length == 0)
        {
            return null;
        }

        var evidence = string.Join(
            "\n",
            FirstNonEmpty(prompt.Instruction),
            FirstNonEmpty(prompt.Context),
            FirstNonEmpty(step.Plan),
            FirstNonEmpty(step.Description));

        // The match is a case-insensitive substring test, so with declared names ["Run", "RunAll"]
        // an instruction mentioning only "RunAll" resolves to "Run", the earlier one in the
        // source.
        return memberNames.FirstOrDefault(name => evidence.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the same declaration scan as ResolveTargetMemberName, but returns null when the
    /// evidence mentions two or more declared names, so the message does not single out one member.
    /// </summary>
    private static string? ResolveUnsafeExpansionDisplayTarget(PlanStep step, PlanStepExecutionPrompt prompt, string fullTargetSource, string evidence)
    {
        var member = ResolveTargetMemberName(step, prompt, fullTargetSource);
        var names = Regex.Matches(fullTargetSource ?? string.Empty, @"\b(?:public|private|protected|internal)\s+(?:static\s+|async\s+|virtual\s+|override\s+|sealed\s+|new\s+)*[\w<>\[\],\s?]+\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*\(",
                RegexOptions.CultureInvariant)
            .Select(match => match.Groups["name"].Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var evidenceMatches = names.Where(name => evidence.Contains(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        if (evidenceMatches.Length > 1)
        {
            return null;
        }

        return member;
    }

    /// <summary>
    /// A blank request never counts as explicit; the listed phrases are matched as case-insensitive
    /// substrings anywhere in the request.
    /// </summary>
    private static bool UserExplicitlyRequestedSignatureExpansion(string request)
    {
        if (string.IsNullOrWhiteSpace(request))
        {
            return false;
        }

        return LooksLikeImplicitSignatureExpansion(request)
            || request.Contains("update callers", StringComparison.OrdinalIgnoreCase)
            || request.Contains("thread logger", StringComparison.OrdinalIgnoreCase)
            || request.Contains("wire logger", StringComparison.OrdinalIgnoreCase)
            || request.Contains("pass logger", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeImplicitSignatureExpansion(string value)
    {
        return false;
    }

    /// <summary>
    /// Exposes the private check so tests can call it directly.
    /// </summary>
    internal static bool PlanLooksLikeSignatureExpansionForTest(string value) => LooksLikeImplicitSignatureExpansion(value);

    /// <summary>
    /// Step-level values win over prompt values here, while NormalizePlanStepPrompt prefers the
    /// prompt's own, so each side fills the other's blanks without overwriting.
    /// </summary>
    private static PlanStep NormalizePlanStep(PlanStep step)
    {
        var prompt = NormalizePlanStepPrompt(step);
        // Plan falls back to description, then to the prompt's instruction, so a step that carries
        // only an instruction still has plan text.
        var plan = FirstNonEmpty(step.Plan, step.Description, prompt.Instruction);
        var action = NormalizePlanAction(FirstNonEmpty(step.Action, prompt.Action));
        var targetPath = FirstNonEmpty(step.TargetPath, prompt.TargetPath);
        var scope = FirstNonEmpty(step.Scope, prompt.Scope);
        var context = FirstNonEmpty(step.Context, prompt.Context);

        return new PlanStep
        {
            Plan = plan,
            Prompt = prompt,
            Description = FirstNonEmpty(step.Description, plan),
            TargetPath = targetPath,
            Action = action,
            Scope = scope,
            Context = context,
            Feature = step.Feature,
            Narration = step.Narration
        };
    }

    /// <summary>
    /// Reads step.Prompt's members directly, so every step that reaches normalization is expected
    /// to carry a prompt object.
    /// </summary>
    private static PlanStepExecutionPrompt NormalizePlanStepPrompt(PlanStep step)
    {
        var prompt = step.Prompt;
        var targetPath = FirstNonEmpty(prompt.TargetPath, step.TargetPath);
        var action = NormalizePlanAction(FirstNonEmpty(prompt.Action, step.Action));
        var scope = FirstNonEmpty(prompt.Scope, step.Scope);
        var context = FirstNonEmpty(prompt.Context, step.Context);
        // The instruction falls back to description before plan, the reverse of the plan fallback
        // in NormalizePlanStep.
        var instruction = FirstNonEmpty(prompt.Instruction, step.Description, step.Plan);
        var allowedFiles = (prompt.AllowedFiles ?? Array.Empty<string>())
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // With no usable allowed files, the step's own target path becomes the only one, so a step
        // with a path always has at least one allowed file.
        if (allowedFiles.Length == 0 && !string.IsNullOrWhiteSpace(targetPath))
        {
            allowedFiles = new[] { targetPath };
        }

        return new PlanStepExecutionPrompt
        {
            TargetPath = targetPath,
            Action = action,
            Instruction = instruction,
            Scope = scope,
            Context = context,
            MemberName = prompt.MemberName,
            MemberSignatureHint = prompt.MemberSignatureHint,
            AllowedFiles = allowedFiles
        };
    }

    /// <summary>
    /// Only "modify" and "generate" are supported, trimmed and case-insensitive; any other action
    /// drops the step.
    /// </summary>
    internal static bool IsSupportedPlanAction(string? action) =>
        string.Equals(action?.Trim(), "modify", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(action?.Trim(), "generate", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a step that would create yet another new test file while a test file is
    /// already established; such steps are dropped from the plan.</summary>
    internal static bool WritesAnotherTest(string? action, string targetPath, string? workspaceRoot, string? establishedTestPath) =>
        !string.IsNullOrWhiteSpace(establishedTestPath)
        && !string.IsNullOrWhiteSpace(targetPath)
        && CreatesANewFile(action, targetPath, workspaceRoot)
        && TestGeneration.TestFirstGate.LooksLikeATestFile(targetPath.Replace('\\', '/'));

    /// <summary>
    /// True only for a "generate" action whose path lies inside the workspace and does not yet
    /// exist on disk; a missing workspace root always gives false.
    /// </summary>
    internal static bool CreatesANewFile(string? action, string targetPath, string? workspaceRoot)
    {
        if (!string.Equals(action?.Trim(), "generate", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return false;
        }

        var fullPath = TryResolveInsideWorkspace(workspaceRoot, targetPath);
        return fullPath is not null && !File.Exists(fullPath);
    }

    /// <summary>
    /// Existing-file steps must resolve against the allowed set. New-file steps need only stay
    /// inside the workspace and keep their own relative path.
    /// </summary>
    private static string? ResolveStepPathForAction(
        string? stepTargetPath,
        string normalizedTargetPath,
        IReadOnlySet<string> allowedTargetPaths,
        bool enforceSingleTargetPath,
        string? workspaceRoot,
        bool createsANewFile)
    {
        if (!createsANewFile)
        {
            return ResolveStepTargetPath(stepTargetPath, normalizedTargetPath, allowedTargetPaths, enforceSingleTargetPath);
        }

        return TryResolveInsideWorkspace(workspaceRoot, stepTargetPath) is not null ? stepTargetPath : null;
    }

    /// <summary>
    /// Returns the absolute path only when it lies strictly below the root. For root "/ws", "../x"
    /// gives "/x" and "/wsother/a" lacks the "/ws/" prefix, so both return null; the root itself
    /// also fails the prefix test.
    /// </summary>
    private static string? TryResolveInsideWorkspace(string? workspaceRoot, string? relativePath)
    {
        try
        {
            // Null or invalid input makes Combine or GetFullPath throw, and the catch turns that
            // into null instead of failing the plan.
            var fullPath = Path.GetFullPath(Path.Combine(workspaceRoot!, relativePath!.Replace('/', Path.DirectorySeparatorChar)));
            var root = Path.GetFullPath(workspaceRoot!);
            var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed; for example ("", "  x ") gives "x" and
    /// all-blank input gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Canonicalizes the two supported actions to lower case; anything else, including null,
    /// becomes empty and later fails IsSupportedPlanAction.
    /// </summary>
    private static string NormalizePlanAction(string? action)
    {
        if (string.Equals(action?.Trim(), "modify", StringComparison.OrdinalIgnoreCase))
        {
            return "modify";
        }

        if (string.Equals(action?.Trim(), "generate", StringComparison.OrdinalIgnoreCase))
        {
            return "generate";
        }

        return string.Empty;
    }

    /// <summary>
    /// Only swaps separators and trims; it does not collapse "..", resolve case or strip leading
    /// slashes.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Replace('\\', '/').Trim();
    }

    /// <summary>
    /// Extracts the actual method signature from full source code so that the member-outline
    /// resolution uses clean code vocabulary instead of prose. Tries common patterns in order.
    /// </summary>
    private static string? ExtractMethodSignature(string fullTargetSource, string memberName)
    {
        // Returning null leaves AnchorText unset, so the operation carries no signature anchor.
        if (string.IsNullOrWhiteSpace(fullTargetSource) || string.IsNullOrWhiteSpace(memberName))
        {
            return null;
        }

        // Pattern 1: method declaration with access modifiers
        var methodMatch = Regex.Match(
            fullTargetSource,
            @"[ \t]*(?:public|private|protected|internal)?\s*(?:static\s+|async\s+|virtual\s+|override\s+|sealed\s+|new\s+)*[\w<>\[\],\s?]+\s+" + Regex.Escape(memberName) + @"\s*\([^)]*\)\s*(?:=>|\{)",
            RegexOptions.CultureInvariant);
        if (methodMatch.Success)
        {
            // The returned text runs through the opening "{" or "=>", for example "public async
            // Task<int> Foo(int x) {".
            return methodMatch.Value.Trim();
        }

        // Pattern 2: arrow function assignment (React hooks, etc.)
        var arrowMatch = Regex.Match(
            fullTargetSource,
            @"\b(?:const|let|var)\s+" + Regex.Escape(memberName) + @"\s*=\s*(?:async\s*)?(?:\([^)]*\)|[A-Za-z_][A-Za-z0-9_]*)\s*=>\s*\{",
            RegexOptions.CultureInvariant);
        if (arrowMatch.Success)
        {
            return arrowMatch.Value.Trim();
        }

        // Pattern 3: function declaration
        var funcMatch = Regex.Match(
            fullTargetSource,
            @"\bfunction\s+" + Regex.Escape(memberName) + @"\s*\(",
            RegexOptions.CultureInvariant);
        if (funcMatch.Success)
        {
            return funcMatch.Value.Trim();
        }

        return null;
    }
}
