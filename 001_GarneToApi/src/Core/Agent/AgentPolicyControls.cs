/*
 * Decides whether an agent may run a command, touch a path or use a model, and masks
 * secret-looking values in text. Each Evaluate method first reads the enterprise effective policy
 * and allows everything when both it and the local options are disabled. Commands and models are
 * checked against the enterprise list when enterprise policy is enabled and that list is
 * non-empty, otherwise against the local list. Path checks combine local restrictions with
 * enterprise protected paths. Decisions are written to the run ledger through
 * RecordPolicyDecision; EvaluateCommand calls EvaluatePath for the working directory, so a blocked
 * directory records both a path denial and a command denial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.RunLedger;

namespace GarneTo.Api.Core.Agent;

public sealed class AgentPolicyControlOptions
{
    public const string SectionName = "AgentPolicyControls";

    public bool Enabled { get; set; } = true;
    public string[] CommandWhitelist { get; set; } = ["dotnet", "npm", "pnpm", "yarn", "python"];
    public string[] PathRestrictions { get; set; } = [".git/*", "**/.git/*", "**/node_modules/*", "**/bin/*", "**/obj/*", ".env", "**/.env", "**/.env.local", "**/.env.*.local", "**/*secrets*.json"];
    public string[] ModelRestrictions { get; set; } = ["deepseek-fast", "deepseek-reasoning", "local-default"];
    /// <summary>
    /// Each rule keeps its first capture group and replaces the second, e.g. "api_key=abc123"
    /// becomes "api_key=[REDACTED]"; case-insensitivity comes from the inline (?i), since Redact
    /// adds no IgnoreCase option.
    /// </summary>
    public string[] RedactionRules { get; set; } =
    [
        @"(?i)(api[_-]?key\s*[:=]\s*)([^\s,;]+)",
        @"(?i)(authorization\s*[:=]\s*bearer\s+)([^\s,;]+)",
        @"(?i)(secret\s*[:=]\s*)([^\s,;]+)",
        @"(?i)(password\s*[:=]\s*)([^\s,;]+)"
    ];
    public int MaxAuditEntriesPerSession { get; set; } = 400;
}

public sealed class AgentPolicyDecision
{
    public bool Allowed { get; init; } = true;
    public string Reason { get; init; } = "Policy checks passed.";
    public string Policy { get; init; } = string.Empty;
}

public sealed class AgentPolicyControlService : IAgentPolicyControlService
{
    private readonly AgentPolicyControlOptions _options;
    private readonly IEnterprisePolicyService _enterprisePolicyService;
    private readonly ILogger<AgentPolicyControlService> _logger;
    private readonly IAgentRunLedger _runLedger;

    /// <summary>
    /// Null enterprise and ledger arguments are replaced with the shared Null instances, so neither
    /// field is ever null.
    /// </summary>
    public AgentPolicyControlService(
        IOptions<AgentPolicyControlOptions> options,
        ILogger<AgentPolicyControlService> logger,
        IEnterprisePolicyService? enterprisePolicyService = null,
        IAgentRunLedger? runLedger = null)
    {
        _options =options.Value;
        _enterprisePolicyService = enterprisePolicyService ?? NullEnterprisePolicyService.Instance;
        _logger = logger;
        _runLedger = runLedger ?? NullAgentRunLedger.Instance;
    }

    public AgentPolicyDecision EvaluateCommand(string command, string arguments, string workingDirectory)
    {
        var enterprisePolicy = _enterprisePolicyService.GetEffectivePolicy();
        // Checks run when either source is enabled; with only enterprise policy on, the local
        // whitelist still applies if the enterprise list is empty.
        if (!_options.Enabled && !enterprisePolicy.Enabled)
        {
            var allowed = Allow();
            RecordPolicyDecision("command", command, allowed, recordAllowed: true);
            return allowed;
        }

        var normalizedCommand = NormalizeToken(command);
        if (string.IsNullOrWhiteSpace(normalizedCommand))
        {
            var deniedMissingCommand = Deny("Command is missing.", "command_whitelist");
            RecordPolicyDecision("command", command, deniedMissingCommand);
            return deniedMissingCommand;
        }

        // The enterprise whitelist replaces the local one rather than merging with it.
        var whitelist = enterprisePolicy.Enabled && enterprisePolicy.CommandWhitelist.Count > 0
            ? enterprisePolicy.CommandWhitelist
            : _options.CommandWhitelist;

        // Plain entries need a whole case-insensitive match, so "/usr/bin/dotnet" is denied
        // against "dotnet", while a wildcard entry such as "python*" admits "python3".
        if (!MatchesAnyPattern(normalizedCommand, whitelist))
        {
            var denied = Deny($"Command '{normalizedCommand}' is not in the configured whitelist.", "command_whitelist");
            RecordPolicyDecision("command", normalizedCommand, denied);
            return denied;
        }

        // An empty working directory skips the path check entirely.
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            var workingDirectoryPolicy = EvaluatePath(workingDirectory);
            if (!workingDirectoryPolicy.Allowed)
            {
                var deniedByPath = Deny(
                    $"Working directory '{NormalizePath(workingDirectory)}' violates path restrictions: {workingDirectoryPolicy.Reason}",
                    "path_restrictions");
                RecordPolicyDecision("command", normalizedCommand, deniedByPath);
                return deniedByPath;
            }
        }

        var allowedDecision = Allow();
        RecordPolicyDecision("command", normalizedCommand, allowedDecision, recordAllowed: true);
        return allowedDecision;
    }

    /// <summary>
    /// Unlike commands and models, only denials are recorded here, and an empty path is allowed.
    /// Local restrictions are applied even when only enterprise policy enables checking.
    /// </summary>
    public AgentPolicyDecision EvaluatePath(string path)
    {
        var enterprisePolicy = _enterprisePolicyService.GetEffectivePolicy();
        if (!_options.Enabled && !enterprisePolicy.Enabled)
        {
            return Allow();
        }

        var normalizedPath = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return Allow();
        }

        // Enterprise protected paths are added on top of the local restrictions, not substituted
        // for them.
        var protectedPaths = enterprisePolicy.Enabled
            ? enterprisePolicy.ProtectedPaths
            : [];

        if (MatchesAnyPattern(normalizedPath, _options.PathRestrictions) ||
            MatchesAnyPattern(normalizedPath, protectedPaths))
        {
            var denied = Deny($"Path '{normalizedPath}' is blocked by policy restrictions.", "path_restrictions");
            RecordPolicyDecision("path", normalizedPath, denied);
            return denied;
        }

        return Allow();
    }

    public AgentPolicyDecision EvaluateModel(string modelId)
    {
        var enterprisePolicy = _enterprisePolicyService.GetEffectivePolicy();
        if (!_options.Enabled && !enterprisePolicy.Enabled)
        {
            var allowed = Allow();
            RecordPolicyDecision("model", modelId, allowed, recordAllowed: true);
            return allowed;
        }

        var normalizedModel = NormalizeToken(modelId);
        if (string.IsNullOrWhiteSpace(normalizedModel))
        {
            var deniedMissingModel = Deny("Model identifier is missing.", "model_restrictions");
            RecordPolicyDecision("model", modelId, deniedMissingModel);
            return deniedMissingModel;
        }

        var allowlist = enterprisePolicy.Enabled && enterprisePolicy.AllowedModels.Count > 0
            ? enterprisePolicy.AllowedModels
            : _options.ModelRestrictions;

        // A configured empty list allows every non-empty model id.
        if (allowlist.Count == 0)
        {
            var allowedWithEmptyAllowlist = Allow();
            RecordPolicyDecision("model", normalizedModel, allowedWithEmptyAllowlist, recordAllowed: true);
            return allowedWithEmptyAllowlist;
        }

        if (!MatchesAnyPattern(normalizedModel, allowlist))
        {
            var denied = Deny($"Model '{normalizedModel}' is not allowed by policy.", "model_restrictions");
            RecordPolicyDecision("model", normalizedModel, denied);
            return denied;
        }

        var allowedDecision = Allow();
        RecordPolicyDecision("model", normalizedModel, allowedDecision, recordAllowed: true);
        return allowedDecision;
    }

    /// <summary>
    /// Whitespace-only input yields an empty string, not the original. Rules run in order, each on
    /// the previous rule's output; a rule that times out after 150 ms or fails is logged and
    /// skipped, and the remaining rules still run.
    /// </summary>
    public string Redact(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        if (_options.RedactionRules.Length == 0)
        {
            return content;
        }

        var result = content;
        foreach (var rule in _options.RedactionRules)
        {
            if (string.IsNullOrWhiteSpace(rule))
            {
                continue;
            }

            try
            {
                // With fewer than two capture groups the whole match is replaced by the marker.
                result = Regex.Replace(
                    result,
                    rule,
                    match => match.Groups.Count >= 3 ? match.Groups[1].Value + "[REDACTED]" : "[REDACTED]",
                    RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(150));
            }
            catch (RegexMatchTimeoutException ex)
            {
                _logger.LogWarning(ex, "Redaction rule timed out. rule={Rule}", rule);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to apply redaction rule. rule={Rule}", rule);
            }
        }

        return result;
    }

    /// <summary>
    /// Allowed decisions are skipped unless recordAllowed is set. Ledger failures are logged at
    /// debug level and swallowed, so the caller still gets its decision.
    /// </summary>
    private void RecordPolicyDecision(
        string policyArea,
        string? target,
        AgentPolicyDecision decision,
        bool recordAllowed = false)
    {
        if (decision.Allowed && !recordAllowed)
        {
            return;
        }

        try
        {
            _runLedger.Append(AgentRunLedgerEntryFactory.FromPolicyDecision(
                policyArea,
                BuildPolicyTarget(target),
                decision.Allowed,
                decision.Reason,
                decision.Policy));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "Failed to record policy decision. area={PolicyArea} allowed={Allowed}",
                policyArea,
                decision.Allowed);
        }
    }

    private static string BuildPolicyTarget(string? target)
    {
        return string.IsNullOrWhiteSpace(target)
            ? string.Empty
            : NormalizeToken(target);
    }

    /// <summary>
    /// Only trims and turns backslashes into forward slashes; case is left alone because matching
    /// ignores case.
    /// </summary>
    private static string NormalizeToken(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().Replace('\\', '/');
    }

    private static string NormalizePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Trim().Replace('\\', '/');
        if (Path.IsPathRooted(normalized))
        {
            try
            {
                normalized = Path.GetFullPath(normalized).Replace('\\', '/');
            }
            catch
            {
                // Keep the original value and continue with normalization.
            }
        }

        return normalized.TrimStart('/');
    }

    /// <summary>
    /// Returns true on the first pattern that matches exactly, as a glob against the whole value,
    /// or as a glob against the value's file name; an empty list or blank patterns never match.
    /// </summary>
    private static bool MatchesAnyPattern(string value, IReadOnlyList<string> patterns)
    {
        if (patterns.Count == 0)
        {
            return false;
        }

        foreach (var pattern in patterns)
        {
            var normalizedPattern = NormalizeToken(pattern);
            if (string.IsNullOrWhiteSpace(normalizedPattern))
            {
                continue;
            }

            if (string.Equals(normalizedPattern, value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalizedPattern.Contains('*', StringComparison.Ordinal) || normalizedPattern.Contains('?', StringComparison.Ordinal))
            {
                var regexPattern = "^" + Regex.Escape(normalizedPattern)
                    .Replace("\\*\\*", ".*", StringComparison.Ordinal)
                    .Replace("\\*", "[^/]*", StringComparison.Ordinal)
                    .Replace("\\?", ".", StringComparison.Ordinal) + "$";
                if (Regex.IsMatch(value, regexPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return true;
                }

                // The file-name retry lets slash-free globs hit nested files: "*.pem" fails on
                // "certs/site.pem" as a whole, since "*" cannot cross "/", but matches "site.pem".
                var fileName = Path.GetFileName(value);
                if (!string.IsNullOrWhiteSpace(fileName) &&
                    Regex.IsMatch(fileName, regexPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each call returns a new instance whose Policy is "none", unlike the empty default of a
    /// directly constructed decision.
    /// </summary>
    private static AgentPolicyDecision Allow()
    {
        return new AgentPolicyDecision
        {
            Allowed = true,
            Reason = "Policy checks passed.",
            Policy = "none"
        };
    }

    private static AgentPolicyDecision Deny(string reason, string policy)
    {
        return new AgentPolicyDecision
        {
            Allowed = false,
            Reason = reason,
            Policy = policy
        };
    }
}
