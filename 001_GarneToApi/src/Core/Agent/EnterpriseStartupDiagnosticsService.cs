/*
 * Runs every registered EnterpriseAdminOptions validator once when the host starts and gathers all
 * their failure messages before deciding whether to throw or warn. An exception from StartAsync
 * stops host start-up. The logged policy is taken with no workspace path, so workspace overrides
 * are not applied and only their count is shown. StopAsync has nothing to undo.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Checks the EnterpriseAdmin settings once at start-up. Invalid settings stop the worker when
/// AdminDefaults.FailFastOnInvalidConfig is set and are logged otherwise; the policy in effect is
/// logged when enterprise mode is on.
/// </summary>
public sealed class EnterpriseStartupDiagnosticsService(
    IOptionsMonitor<EnterpriseAdminOptions> options,
    IEnumerable<IValidateOptions<EnterpriseAdminOptions>> validators,
    IEnterprisePolicyService policies,
    ILogger<EnterpriseStartupDiagnosticsService> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var admin = options.CurrentValue;
        // A failed result with no Failures list adds no messages, so on its own it neither throws
        // nor warns.
        var failures = validators.Select(v => v.Validate(Options.DefaultName, admin)).Where(r => r.Failed).SelectMany(r => r.Failures ?? []).ToArray();
        if (failures.Length > 0)
        {
            if (admin.AdminDefaults.FailFastOnInvalidConfig)
            {
                throw new OptionsValidationException(EnterpriseAdminOptions.SectionName, typeof(EnterpriseAdminOptions), failures);
            }

            logger.LogWarning("EnterpriseAdmin settings are invalid: {Failures}", string.Join(" ", failures));
        }

        if (admin.Enabled)
        {
            // No workspace path is given, so this is the team policy alone.
            var policy = policies.GetEffectivePolicy();
            logger.LogInformation(
                "Enterprise policy in force. Scopes={Scopes} Providers={Providers} Models={Models} Commands={Commands} WorkspaceOverrides={Overrides}",
                string.Join(",", policy.AllowedScopes), string.Join(",", policy.ProviderSecurity.AllowedProviders),
                string.Join(",", policy.AllowedModels), string.Join(",", policy.CommandWhitelist), admin.WorkspaceOverrides.Length);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
