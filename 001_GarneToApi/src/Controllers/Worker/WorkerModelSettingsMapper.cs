/*
 * Copies the worker client's model settings into AgentModelSettings, swapping every null
 * collection copied here for an empty one, then fills in secrets. Connections, their custom
 * headers, the default role, named roles and instructions are copied first; afterwards each
 * connection's API key and each header's value are looked up in the credential store by connection
 * Id and by ValueSecretRef. MapRole turns both the default role and every named role into an
 * AgentRoleModel. Roles are rebuilt with case-insensitive keys, so two source keys differing only
 * in case, such as "Coder" and "coder", make ToDictionary throw.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Infrastructure.LLM;

namespace GarneTo.Api.Controllers.Worker;

/// <summary>
/// Converts the settings DTO used by the worker client into the
/// agent model settings, resolving secrets from the credential store.
/// </summary>
public static class WorkerModelSettingsMapper
{
    /// <summary>Map a worker-shaped settings DTO to an AgentModelSettings.</summary>
    public static AgentModelSettings Map(
        GarneTo.Contracts.Worker.WorkerModelSettings settings,
        IWorkerByokCredentialStore credentials)
    {
        // A null DTO gives back null even though the return type is non-nullable, so callers have
        // to check for it themselves.
        if (settings is null) return null!;
        var mapped = new AgentModelSettings
        {
            Version = settings.Version,
            UseRoleModels = settings.UseRoleModels,
            Connections = (settings.Connections ?? Array.Empty<GarneTo.Contracts.Worker.WorkerProviderConnection>()).Select(connection => new AgentProviderConnection
            {
                Id = connection.Id,
                Kind = connection.Kind,
                DisplayName = connection.DisplayName,
                BaseUrl = connection.BaseUrl,
                CustomHeaders = (connection.CustomHeaders ?? Array.Empty<GarneTo.Contracts.Worker.WorkerCustomHeader>()).Select(header => new AgentCustomHeader
                {
                    Name = header.Name,
                    ValueSecretRef = header.ValueSecretRef
                }).ToList()
            }).ToList(),
            Default = MapRole(settings.Default),
            Roles = (settings.Roles ?? new Dictionary<string, GarneTo.Contracts.Worker.WorkerRoleModel>()).ToDictionary(
                pair => pair.Key,
                pair => MapRole(pair.Value),
                StringComparer.OrdinalIgnoreCase),
            Instructions = new AgentInstructions
            {
                Global = settings.Instructions?.Global,
                ResponseLanguage = settings.Instructions?.ResponseLanguage,
                EnabledRulePaths = settings.Instructions?.EnabledRulePaths?.ToList() ?? new List<string>(),
                EnabledExternalRuleFiles = settings.Instructions?.EnabledExternalRuleFiles?.ToList() ?? new List<string>(),
                GlobalRules = (settings.Instructions?.GlobalRules ?? Array.Empty<GarneTo.Contracts.Worker.WorkerGlobalRule>()).Select(rule => new AgentGlobalRule
                {
                    Name = rule.Name,
                    Content = rule.Content
                }).ToList()
            }
        };
        // Resolve connection API keys and custom header values from the
        // credential store.
        foreach (var connection in mapped.Connections)
        {
            // With no credential store both lookups yield null, so no key or header value is
            // added.
            var apiKey = credentials?.Get(connection.Id);
            if (!string.IsNullOrWhiteSpace(apiKey))
            {
                // Blank or missing keys are skipped, so a connection without a stored key gets no
                // entry at all rather than an empty string; a repeated connection Id overwrites
                // the earlier key.
                mapped.ConnectionApiKeys[connection.Id] = apiKey;
            }
            foreach (var header in connection.CustomHeaders)
            {
                var headerValue = credentials?.Get(header.ValueSecretRef);
                if (!string.IsNullOrWhiteSpace(headerValue))
                {
                    // Values are keyed by the secret reference rather than by the header name, so
                    // headers that share a reference share one value.
                    mapped.ConnectionHeaderValues[header.ValueSecretRef] = headerValue;
                }
            }
        }
        return mapped;
    }

    private static AgentRoleModel MapRole(GarneTo.Contracts.Worker.WorkerRoleModel role)
    {
        // A missing role becomes an empty model instead of null, so Default and every Roles value
        // can be read without a null check.
        if (role is null) return new AgentRoleModel();
        // CustomModel stays null unless the source role carries one.
        return new AgentRoleModel
        {
            ConnectionId = role.ConnectionId,
            ModelId = role.ModelId,
            ReasoningEffort = role.ReasoningEffort,
            MaxOutputTokens = role.MaxOutputTokens,
            Temperature = role.Temperature,
            RoleInstructions = role.RoleInstructions,
            CustomModel = role.CustomModel is null ? null : new AgentCustomModelInfo
            {
                ContextWindow = role.CustomModel.ContextWindow,
                MaxOutputTokens = role.CustomModel.MaxOutputTokens,
                SupportsImages = role.CustomModel.SupportsImages,
                SupportsReasoning = role.CustomModel.SupportsReasoning,
                InputPricePerMillion = role.CustomModel.InputPricePerMillion,
                OutputPricePerMillion = role.CustomModel.OutputPricePerMillion
            }
        };
    }
}
