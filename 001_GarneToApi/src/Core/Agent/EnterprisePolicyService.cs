/*
 * Works out the enterprise policy for one workspace on every call, reading CurrentValue so changed
 * options take effect on the next call. It starts from the team policy, or from a default
 * EnterpriseTeamPolicyOptions when none is configured. Each matching override then replaces fields
 * in array order, so the last matching override that sets a field wins. Finally the allowed scopes
 * are cleaned up.
 */
using System.IO.Enumeration;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// The team policy from EnterpriseAdmin, with every workspace override whose WorkspacePattern
/// (wildcards * and ?, case ignored) matches the workspace path laid over it in order; a null
/// override value keeps the value beneath it.
/// </summary>
public sealed class EnterprisePolicyService(IOptionsMonitor<EnterpriseAdminOptions> options) : IEnterprisePolicyService
{
    public EnterpriseEffectivePolicy GetEffectivePolicy(string? workspacePath = null)
    {
        var admin = options.CurrentValue;
        var team = admin.TeamPolicy ?? new EnterpriseTeamPolicyOptions();
        // These locals begin as the team values and are swapped out field by field by the
        // overrides below.
        string[] scopes = team.AllowedScopes, protectedPaths = team.ProtectedPaths, commands = team.CommandWhitelist, models = team.AllowedModels;
        var review = team.Review;
        var telemetry = team.TelemetryAudit;
        var routing = team.ModelRouting;
        var security = admin.ProviderSecurity;
        var defaults = admin.AdminDefaults;
        if (!string.IsNullOrWhiteSpace(workspacePath))
        {
            var path = Path.GetFullPath(workspacePath).Replace('\\', '/').TrimEnd('/');
            foreach (var workspace in admin.WorkspaceOverrides.Where(o => FileSystemName.MatchesSimpleExpression(o.WorkspacePattern.Replace('\\', '/').TrimEnd('/'), path)))
            {
                scopes = workspace.AllowedScopes ?? scopes;
                protectedPaths = workspace.ProtectedPaths ?? protectedPaths;
                commands = workspace.CommandWhitelist ?? commands;
                models = workspace.AllowedModels ?? models;
                review = workspace.Review ?? review;
                telemetry = workspace.TelemetryAudit ?? telemetry;
                routing = workspace.ModelRouting ?? routing;
                security = workspace.ProviderSecurity ?? security;
                defaults = workspace.AdminDefaults ?? defaults;
            }
        }

        return new EnterpriseEffectivePolicy
        {
            Enabled = admin.Enabled,
            AllowedScopes = scopes.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase),
            ProtectedPaths = protectedPaths,
            CommandWhitelist = commands,
            AllowedModels = models,
            Review = review,
            TelemetryAudit = telemetry,
            ModelRouting = routing,
            ProviderSecurity = security,
            AdminDefaults = defaults
        };
    }
}
