/*
 * Turns the failure text of an agent run into a typed AgentFailureDetails. Classify collects
 * reason strings in a fixed order: the explicit error, the execution parse error, the execution
 * failure message, then the non-blank validation issues. A declared type is tried first, and if
 * one resolves it wins outright. Otherwise every reason is checked against the phrase rule table,
 * and the lowest priority number found in any reason is used. When nothing matches, the result is
 * Unknown. Recoverable is false only for types in the non-recoverable set.
 */
using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

public sealed class AgentFailureClassifier : IAgentFailureClassifier
{
    /// <summary>
    /// The value after this marker runs up to the next ':', ';' or '|'. For example,
    /// "failureType=StaleFileHash: hash moved" yields "StaleFileHash".
    /// </summary>
    private const string TypedFailureMarker = "failureType=";

    /// <summary>
    /// Build marks only these types as not recoverable. Every other type, Unknown included, comes
    /// out recoverable.
    /// </summary>
    private static readonly HashSet<AgentFailureType> NonRecoverableFailures =
    [
        AgentFailureType.PolicyDenied,
        AgentFailureType.FullRewriteRequiresExplicitApproval,
        AgentFailureType.SecretDetected
    ];

    /// <summary>
    /// These are short names accepted for declared failure types. They are looked up
    /// case-insensitively before enum parsing, so "testsfailed" resolves to TestFailed.
    /// </summary>
    private static readonly Dictionary<string, AgentFailureType> FailureTypeAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["InvalidJson"] = AgentFailureType.LlmInvalidJson,
            ["EmptyResponse"] = AgentFailureType.LlmEmptyResponse,
            ["CompletionTokenStarvation"] = AgentFailureType.LlmOutputTruncated,
            ["TestsFailed"] = AgentFailureType.TestFailed,
            ["StructuralValidationFailed"] = AgentFailureType.PatchValidationFailed,
        };

    /// <summary>
    /// Matches a compiler diagnostic code such as "CS0103" as a whole word. Only the BuildFailed
    /// rule uses it, so a reason that carries a code but no "build failed" text still classifies as
    /// a build failure.
    /// </summary>
    private static readonly Regex CompilerDiagnosticPattern = new(
            @"\bcs\d{4}\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A lower Priority beats a higher one. Phrases match case-insensitively and only as whole
    /// phrases. For example, "policy denied after timeout" hits PolicyDenied (10) and ToolTimeout
    /// (90), and PolicyDenied wins. Each priority here is distinct, so the array order does not
    /// change results.
    /// </summary>
    private static readonly FailureRule[] Rules =
    [
        new FailureRule(
            AgentFailureType.PolicyDenied,
            10,
            ["policy blocked", "policy denied", "blocked by policy", "denied by policy"]),
        new FailureRule(
            AgentFailureType.ChangePlanRequiresClarification,
            30,
            [
                "changeplanrequiresclarification",
                "requires new parameters, dependency wiring",
                "confirm whether to broaden scope"
            ]),
        new FailureRule(
            AgentFailureType.ScopeViolation,
            40,
            [
                "different file than the current execution scope",
                "multiple file changes",
                "outside the approved file scope",
                "scope violation",
                "scopeviolation"
            ]),
        new FailureRule(
            AgentFailureType.FullRewriteRequiresExplicitApproval,
            50,
            ["fullrewriterequiresexplicitapproval", "full rewrite requires explicit approval"]),
        new FailureRule(
            AgentFailureType.NoOpPatch,
            60,
            ["produced no file changes", "no changes were required inside the provided boundary"]),
        new FailureRule(
            AgentFailureType.PatchAnchorNotFound,
            61,
            [
                "could not be anchored exactly",
                "could not be matched within the provided boundary",
                "does not match original content"
            ]),
        new FailureRule(
            AgentFailureType.AmbiguousPatchAnchor,
            62,
            ["ambiguouspatchanchor", "ambiguous patch anchor", "multiple close candidates"]),
        new FailureRule(
            AgentFailureType.ContextMismatch,
            63,
            ["search content was not found in current file", "search block was not found in the current file", "context mismatch"]),
        new FailureRule(
            AgentFailureType.StaleFileHash,
            64,
            ["stalefilehash", "stale file hash", "file hash changed"]),
        new FailureRule(
            AgentFailureType.LowConfidenceFuzzyMatch,
            65,
            ["lowconfidencefuzzymatch", "low confidence fuzzy match"]),
        new FailureRule(
            AgentFailureType.PatchCoverageFailed,
            66,
            ["patchcoveragefailed", "patch coverage failed"]),
        new FailureRule(
            AgentFailureType.PartialPatchPreview,
            67,
            ["partialpatchpreview", "partial patch preview"]),
        new FailureRule(
            AgentFailureType.InventedSymbolViolation,
            68,
            [
                "inventedsymbolviolation",
                "forbidden invented symbol",
                "symbols that do not exist in the current file context"
            ]),
        new FailureRule(
            AgentFailureType.LlmReasoningOnlyResponse,
            70,
            ["llmreasoningonlyresponse", "reasoning but no final patch json"]),
        new FailureRule(
            AgentFailureType.LlmOutputTruncated,
            71,
            ["llmoutputtruncated", "truncated before final patch json", "output truncated"]),
        new FailureRule(
            AgentFailureType.LlmInvalidJson,
            72,
            [
                "llminvalidjson",
                "invalid json",
                "could not be parsed",
                "expected structured json",
                "is not valid json",
                "malformed json"
            ]),
        new FailureRule(
            AgentFailureType.BuildFailed,
            80,
            ["build failed", "compilation failed"],
            TaskType.Validate,
            CompilerDiagnosticPattern),
        new FailureRule(
            AgentFailureType.TestFailed,
            81,
            ["test failed", "tests failed", "assertion failed", "assert.", "xunit", "nunit"],
            TaskType.Validate),
        new FailureRule(
            AgentFailureType.ToolTimeout,
            90,
            ["timeout", "timed out"]),
    ];

    /// <summary>
    /// Null execution or validation is tolerated and simply contributes no reasons. The explicit
    /// error is added first, so a failureType marker inside it wins over markers in later messages.
    /// </summary>
    public AgentFailureDetails Classify(
        TaskType taskType,
        ExecutionEnvelope execution,
        ValidationReport validation,
        string? explicitError = null)
    {
        var reasons = new List<string>();
        if (!string.IsNullOrWhiteSpace(explicitError))
        {
            reasons.Add(explicitError);
        }

        if (!string.IsNullOrWhiteSpace(execution?.ParseError))
        {
            reasons.Add(execution.ParseError);
        }

        if (!string.IsNullOrWhiteSpace(execution?.FailureMessage))
        {
            reasons.Add(execution.FailureMessage);
        }

        if (validation?.Issues is { Count: > 0 })
        {
            reasons.AddRange(validation.Issues.Where(issue => !string.IsNullOrWhiteSpace(issue)));
        }

        // The full joined text is kept as Reason even when the type comes from a single message or
        // from a declared value.
        var reason = string.Join(" | ", reasons);
        // A declared type skips the phrase rules entirely, even if the text would match a
        // higher-priority rule.
        if (TryResolveDeclaredFailureType(execution, validation, reasons, out var typedFailureType))
        {
            return Build(typedFailureType, reason);
        }

        FailureRule? bestRule = null;
        // Each reason is matched on its own, so a phrase cannot match across the boundary between
        // two joined messages.
        foreach (var datum in reasons)
        {
            var candidate = FindBestRule(datum, taskType);
            if (candidate is null)
            {
                continue;
            }

            // The comparison is strict, so on equal priority the rule found in the earlier reason
            // is kept.
            if (bestRule is null || candidate.Priority < bestRule.Priority)
            {
                bestRule = candidate;
            }
        }

        // "Unknown failure." is used only when there is no reason text at all. Text that matched
        // no rule is still returned as the reason.
        return bestRule is null
            ? Build(AgentFailureType.Unknown, string.IsNullOrWhiteSpace(reason) ? "Unknown failure." : reason)
            : Build(bestRule.FailureType, reason);
    }

    private static AgentFailureDetails Build(AgentFailureType failureType, string reason)
    {
        return new AgentFailureDetails
        {
            FailureType = failureType,
            Reason = reason,
            Recoverable = !NonRecoverableFailures.Contains(failureType)
        };
    }

    /// <summary>
    /// Rules restricted to another task type are skipped, so BuildFailed and TestFailed apply only
    /// to Validate. A rule that cannot beat the current match is skipped before its phrases are
    /// scanned. On a tie, the earlier rule in the array stays.
    /// </summary>
    private static FailureRule? FindBestRule(string reason, TaskType taskType)
    {
        FailureRule? match = null;
        foreach (var rule in Rules)
        {
            if (rule.OnlyForTaskType is { } requiredTask && requiredTask != taskType)
            {
                continue;
            }
            if (match is not null && rule.Priority >= match.Priority)
            {
                continue;
            }
            if (rule.Matches(reason))
            {
                match = rule;
            }
        }
        return match;
    }

    private static bool TryResolveDeclaredFailureType(
        ExecutionEnvelope execution,
        ValidationReport validation,
        List<string> reasons,
        out AgentFailureType failureType)
    {
        // The string form on the execution is checked first and takes precedence over the
        // validation report's typed value.
        if (TryParseFailureType(execution?.FailureType, out failureType))
        {
            return true;
        }

        // Unknown on the validation report counts as not declared.
        if (validation?.FailureType is { } validationFailureType &&
            validationFailureType != AgentFailureType.Unknown)
        {
            failureType = validationFailureType;
            return true;
        }

        // The first reason whose marker parses wins. A marker whose value is neither an alias nor
        // a named enum member is ignored, and the search moves on.
        foreach (var candidate in reasons)
        {
            if (TryParseFailureType(ExtractMarkedFailureType(candidate), out failureType))
            {
                return true;
            }
        }

        failureType = AgentFailureType.Unknown;
        return false;
    }

    /// <summary>
    /// The candidate is trimmed, then aliases are tried before enum names.
    /// </summary>
    private static bool TryParseFailureType(string? candidate, out AgentFailureType failureType)
    {
        failureType = AgentFailureType.Unknown;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        var normalized = candidate.Trim();
        if (FailureTypeAliases.TryGetValue(normalized, out var alias))
        {
            failureType = alias;
            return true;
        }

        // The leading-letter check stops Enum.TryParse from accepting numeric strings such as "5"
        // or "-1" as raw enum values. Parsing to Unknown is also rejected, so it never counts as a
        // declared type.
        if (!char.IsLetter(normalized[0]) ||
            !Enum.TryParse(normalized, ignoreCase: true, out AgentFailureType parsed) ||
            parsed == AgentFailureType.Unknown)
        {
            return false;
        }

        failureType = parsed;
        return true;
    }

    /// <summary>
    /// Only the first occurrence of the marker is examined. A null result means there is no marker,
    /// or the value is empty after trimming.
    /// </summary>
    private static string? ExtractMarkedFailureType(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        var markerIndex = message.IndexOf(TypedFailureMarker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return null;
        }

        var valueStart = markerIndex + TypedFailureMarker.Length;
        // With no terminator, the value runs to the end of the message. For example, "x
        // failureType= ScopeViolation " gives "ScopeViolation".
        var valueEnd = message.IndexOfAny([':', ';', '|'], valueStart);
        var value = valueEnd >= 0
            ? message[valueStart..valueEnd].Trim()
            : message[valueStart..].Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Pairs a failure type with its priority, its match phrases, an optional task-type restriction
    /// and an optional regex.
    /// </summary>
    private sealed record FailureRule(
        AgentFailureType FailureType,
        int Priority,
        string[] Phrases,
        TaskType? OnlyForTaskType = null,
        Regex? Pattern = null)
    {
        /// <summary>
        /// Either a phrase hit or a regex hit is enough. Phrases are tried first, and the regex is
        /// only a fallback.
        /// </summary>
        public bool Matches(string reason)
        {
            foreach (var phrase in Phrases)
            {
                if (ContainsPhrase(reason, phrase))
                {
                    return true;
                }
            }

            return Pattern is not null && Pattern.IsMatch(reason);
        }

        /// <summary>
        /// Whole-phrase match rather than a bare substring, so a phrase does not match
        /// inside a longer word.
        /// </summary>
        private static bool ContainsPhrase(string text, string phrase)
        {
            // Every occurrence is tried, with each search restarting one character after the last
            // hit. This way a hit embedded in a longer word does not hide a later standalone one.
            // A boundary is checked only where the phrase's own edge character is a letter or
            // digit. So "timeout" fails inside "timeouts", but "assert." ends in '.', and it still
            // matches "Assert.Equal".
            for (var index = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
                 index >= 0;
                 index = text.IndexOf(phrase, index + 1, StringComparison.OrdinalIgnoreCase))
            {
                var boundedStart = index == 0
                    || !char.IsLetterOrDigit(text[index - 1])
                    || !char.IsLetterOrDigit(phrase[0]);
                var endIndex = index + phrase.Length;
                var boundedEnd = endIndex == text.Length
                    || !char.IsLetterOrDigit(text[endIndex])
                    || !char.IsLetterOrDigit(phrase[^1]);

                if (boundedStart && boundedEnd)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/// <summary>
/// The classification result. FailureType defaults to Unknown and Reason to empty. Build always
/// sets Recoverable explicitly rather than relying on its false default.
/// </summary>
public sealed class AgentFailureDetails
{
    public AgentFailureType FailureType { get; init; } = AgentFailureType.Unknown;

    public string Reason { get; init; } = string.Empty;

    public bool Recoverable { get; init; }
}
