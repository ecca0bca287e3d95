/*
 * Defines the enterprise administration settings, named by the EnterpriseAdmin section constant,
 * and checks them during options validation. EnterpriseAdminOptions groups a team policy, provider
 * security, admin defaults and per-workspace overrides, each with built-in defaults, so a new
 * instance is complete with enterprise mode off. Override entries make every policy member
 * nullable, while EnterpriseEffectivePolicy holds the same groups as non-null values with
 * read-only collections. EnterpriseAdminOptionsValidator gathers every rule failure into one
 * result instead of stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class EnterpriseAdminOptions
{
    public const string SectionName = "EnterpriseAdmin";

    /// <summary>
    /// Off by default; the validator requires a command whitelist and a model list only when this
    /// is true.
    /// </summary>
    public bool Enabled { get; set; } = false;

    public EnterpriseTeamPolicyOptions TeamPolicy { get; set; } = new();

    public EnterpriseProviderSecurityOptions ProviderSecurity { get; set; } = new();

    public EnterpriseAdminDefaultsOptions AdminDefaults { get; set; } = new();

    public EnterpriseWorkspaceOverrideOptions[] WorkspaceOverrides { get; set; } = Array.Empty<EnterpriseWorkspaceOverrideOptions>();
}

public sealed class EnterpriseTeamPolicyOptions
{
    /// <summary>
    /// Both defaults are among the validator's supported scopes; the third supported value, any, is
    /// not granted by default.
    /// </summary>
    public string[] AllowedScopes { get; set; } = new[] { "resolved_scope", "changed_files" };

    public string[] ProtectedPaths { get; set; } = new[]
    {
        ".git/*",
        "**/.git/*",
        ".env",
        "**/.env",
        "**/.env.local",
        "**/.env.*.local",
        "**/*secrets*.json"
    };

    /// <summary>
    /// Must stay non-empty while Enabled is true, or validation fails.
    /// </summary>
    public string[] CommandWhitelist { get; set; } = new[]
    {
        "dotnet",
        "npm",
        "pnpm",
        "yarn",
        "python"
    };

    /// <summary>
    /// The default routing models, deepseek-fast and deepseek-reasoning, both appear in this list.
    /// </summary>
    public string[] AllowedModels { get; set; } = new[]
    {
        "deepseek-fast",
        "deepseek-reasoning",
        "local-default"
    };

    public EnterpriseReviewRequirementOptions Review { get; set; } = new();

    public EnterpriseTelemetryAuditOptions TelemetryAudit { get; set; } = new();

    public EnterpriseModelRoutingPolicyOptions ModelRouting { get; set; } = new();
}

public sealed class EnterpriseReviewRequirementOptions
{
    public bool Enabled { get; set; } = true;

    public bool RequireReviewForPlanning { get; set; } = false;

    public bool RequireReviewForMultiFileExecution { get; set; } = true;

    /// <summary>
    /// Validated to lie between 30 and 900 inclusive; the default of 180 passes.
    /// </summary>
    public int MinDecisionTimeoutSeconds { get; set; } = 180;

    public bool AllowApproveAllInScope { get; set; } = true;

    public bool AllowRegenerateCurrentFileOnly { get; set; } = true;

    public bool AllowRequestNarrowerChange { get; set; } = true;
}

public sealed class EnterpriseTelemetryAuditOptions
{
    public bool TelemetryEnabled { get; set; } = true;

    public bool AuditEnabled { get; set; } = true;

    /// <summary>
    /// Must be at least 100; the default is 400.
    /// </summary>
    public int MaxAuditEntriesPerSession { get; set; } = 400;
}

public sealed class EnterpriseModelRoutingPolicyOptions
{
    public bool Enabled { get; set; } = true;

    public string PlannerModel { get; set; } = "deepseek-fast";

    public string StandardExecutionModel { get; set; } = "deepseek-fast";

    public string HardEditModel { get; set; } = "deepseek-reasoning";

    /// <summary>
    /// Validated to be at least 1.
    /// </summary>
    public int HardEditScopeFileThreshold { get; set; } = 2;

    /// <summary>
    /// Validated to be at least 1000.
    /// </summary>
    public int HardEditContextCharThreshold { get; set; } = 12000;
}

public sealed class EnterpriseProviderSecurityOptions
{
    public bool RequireEnvironmentApiKeys { get; set; } = true;

    public bool AllowApiKeysInConfig { get; set; } = false;

    public string[] AllowedProviders { get; set; } = new[]
    {
        "deepseek",
        "local"
    };
}

public sealed class EnterpriseAdminDefaultsOptions
{
    public bool EnforceDefaultExecutionMode { get; set; } = false;

    public ExecutionPolicyMode DefaultExecutionMode { get; set; } = ExecutionPolicyMode.ReviewedMultiFile;

    public bool AllowPerRequestOverrides { get; set; } = true;

    public bool FailFastOnInvalidConfig { get; set; } = true;
}

public sealed class EnterpriseWorkspaceOverrideOptions
{
    /// <summary>
    /// Empty by default, and the validator rejects blank patterns, so every configured override
    /// must set one.
    /// </summary>
    public string WorkspacePattern { get; set; } = string.Empty;

    /// <summary>
    /// An override can set any subset of these nullable policy members.
    /// </summary>
    public string[]? AllowedScopes { get; set; }

    public string[]? ProtectedPaths { get; set; }

    public string[]? CommandWhitelist { get; set; }

    public string[]? AllowedModels { get; set; }

    public EnterpriseReviewRequirementOptions? Review { get; set; }

    public EnterpriseTelemetryAuditOptions? TelemetryAudit { get; set; }

    public EnterpriseModelRoutingPolicyOptions? ModelRouting { get; set; }

    public EnterpriseProviderSecurityOptions? ProviderSecurity { get; set; }

    public EnterpriseAdminDefaultsOptions? AdminDefaults { get; set; }
}

/// <summary>
/// Non-nullable counterpart of the team policy; AllowedScopes defaults to an empty case-insensitive
/// set.
/// </summary>
public sealed class EnterpriseEffectivePolicy
{
    public bool Enabled { get; init; }

    public IReadOnlySet<string> AllowedScopes { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> ProtectedPaths { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CommandWhitelist { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> AllowedModels { get; init; } = Array.Empty<string>();

    public EnterpriseReviewRequirementOptions Review { get; init; } = new();

    public EnterpriseTelemetryAuditOptions TelemetryAudit { get; init; } = new();

    public EnterpriseModelRoutingPolicyOptions ModelRouting { get; init; } = new();

    public EnterpriseProviderSecurityOptions ProviderSecurity { get; init; } = new();

    public EnterpriseAdminDefaultsOptions AdminDefaults { get; init; } = new();
}

public sealed class EnterpriseAdminOptionsValidator : IValidateOptions<EnterpriseAdminOptions>
{
    /// <summary>
    /// Entries are trimmed and then matched case-insensitively, so " Changed_Files " is accepted.
    /// </summary>
    private static readonly HashSet<string> SupportedScopes = new(StringComparer.OrdinalIgnoreCase)
    {
        "resolved_scope",
        "changed_files",
        "any"
    };

    public ValidateOptionsResult Validate(string name, EnterpriseAdminOptions options)
    {
        var failures = new List<string>();
        // A null options object ends validation with a single failure.
        if (options is null)
        {
            failures.Add("EnterpriseAdmin options are missing.");
            return ValidateOptionsResult.Fail(failures);
        }

        // A missing TeamPolicy is checked as if it held the defaults, which pass every team rule.
        var policy = options.TeamPolicy ?? new EnterpriseTeamPolicyOptions();
        // Blank entries are ignored rather than rejected, and the failure message does not name
        // the offending values.
        var unsupportedScopes = policy.AllowedScopes
            .Where(scope => !string.IsNullOrWhiteSpace(scope))
            .Select(scope => scope.Trim())
            .Where(scope => !SupportedScopes.Contains(scope))
            .ToArray();
        if (unsupportedScopes.Length > 0)
        {
            failures.Add($"EnterpriseAdmin.TeamPolicy.AllowedScopes contains unsupported scope values.");
        }

        // Empty command and model lists are accepted while enterprise mode is off.
        if (policy.CommandWhitelist.Length == 0 && options.Enabled)
        {
            failures.Add("EnterpriseAdmin.TeamPolicy.CommandWhitelist must contain at least one command when enterprise mode is enabled.");
        }

        if (policy.AllowedModels.Length == 0 && options.Enabled)
        {
            failures.Add("EnterpriseAdmin.TeamPolicy.AllowedModels must contain at least one model when enterprise mode is enabled.");
        }

        if (policy.Review.MinDecisionTimeoutSeconds is < 30 or > 900)
        {
            failures.Add("EnterpriseAdmin.TeamPolicy.Review.MinDecisionTimeoutSeconds must be between 30 and 900.");
        }

        if (policy.TelemetryAudit.MaxAuditEntriesPerSession < 100)
        {
            failures.Add("EnterpriseAdmin.TeamPolicy.TelemetryAudit.MaxAuditEntriesPerSession must be at least 100.");
        }

        if (policy.ModelRouting.HardEditScopeFileThreshold < 1)
        {
            failures.Add("EnterpriseAdmin.TeamPolicy.ModelRouting.HardEditScopeFileThreshold must be at least 1.");
        }

        if (policy.ModelRouting.HardEditContextCharThreshold < 1000)
        {
            failures.Add("EnterpriseAdmin.TeamPolicy.ModelRouting.HardEditContextCharThreshold must be at least 1000.");
        }

        // The provider list is required even when enterprise mode is off.
        if (options.ProviderSecurity.AllowedProviders.Length == 0)
        {
            failures.Add("EnterpriseAdmin.ProviderSecurity.AllowedProviders must contain at least one provider.");
        }

        // Only the pattern of each override is checked here; its other members are not validated.
        foreach (var workspaceOverride in options.WorkspaceOverrides)
        {
            if (string.IsNullOrWhiteSpace(workspaceOverride.WorkspacePattern))
            {
                failures.Add("EnterpriseAdmin.WorkspaceOverrides contains an entry with an empty WorkspacePattern.");
            }
        }

        // Every failure gathered above is reported together.
        return failures.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(failures);
    }
}
