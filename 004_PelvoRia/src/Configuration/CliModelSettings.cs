/*
 * Builds new copies of worker model settings from command-line input using record `with`
 * expressions, leaving the settings passed in unchanged. ApplyRunOverrides layers per-run options
 * on top of the given settings: a default model, comma-separated role=model and role=effort lists,
 * and a switch that empties the enabled rule lists. Set changes a single field named by a dotted
 * path. Both check role names with EnsureRole and edit a case-insensitive copy of the role
 * dictionary. JsonText renders the result as indented JSON using the web defaults.
 */
using System.Text.Json;
using GarneTo.Contracts.Worker;

namespace PelvoRia.Configuration;

public static class CliModelSettings
{
    public static WorkerModelSettings ApplyRunOverrides(WorkerModelSettings settings, string? model, string? roleModel, string? reasoning, bool noRules)
    {
        if (!string.IsNullOrWhiteSpace(model))
        {
            // A value of "fast/mini" sets the connection to "fast" and the model to "mini". A
            // value without a slash keeps the current default connection.
            var (connection, modelId) = ConnectionModel(model, settings.Default?.ConnectionId);
            settings = settings with { Default = (settings.Default ?? new()) with { ConnectionId = connection, ModelId = modelId } };
        }
        // Copying the dictionary makes role keys match regardless of case and leaves the caller's
        // dictionary unmodified.
        var roles = new Dictionary<string, WorkerRoleModel>(settings.Roles ?? new Dictionary<string, WorkerRoleModel>(), StringComparer.OrdinalIgnoreCase);
        foreach (var assignment in Assignments(roleModel))
        {
            EnsureRole(assignment.Key);
            // The fallback connection is read after the --model override above, so a role model
            // given without a slash picks up the newly set default connection.
            var (connection, modelId) = ConnectionModel(assignment.Value, settings.Default?.ConnectionId);
            roles[assignment.Key] = (roles.GetValueOrDefault(assignment.Key) ?? new()) with { ConnectionId = connection, ModelId = modelId };
        }
        foreach (var assignment in Assignments(reasoning))
        {
            EnsureRole(assignment.Key);
            // The effort is lowercased here, so "High" is accepted as "high".
            var effort = assignment.Value.ToLowerInvariant();
            if (effort is not ("none" or "low" or "medium" or "high")) throw new ArgumentException("--reasoning effort must be none, low, medium, or high.");
            roles[assignment.Key] = (roles.GetValueOrDefault(assignment.Key) ?? new()) with { ReasoningEffort = effort };
        }
        // Only a role-model list turns UseRoleModels on. Reasoning-only assignments fill Roles but
        // leave the flag as it was.
        if (roles.Count > 0) settings = settings with { Roles = roles, UseRoleModels = settings.UseRoleModels || !string.IsNullOrWhiteSpace(roleModel) };
        if (noRules)
        {
            var instructions = settings.Instructions ?? new();
            // Only the two rule lists are emptied; the other instruction fields are kept.
            settings = settings with { Instructions = instructions with { EnabledRulePaths = [], EnabledExternalRuleFiles = [] } };
        }
        return settings;
    }

    public static WorkerModelSettings Set(WorkerModelSettings settings, string path, string value)
    {
        var normalized = path.Trim();
        // bool.Parse accepts only "true" or "false", ignoring case, and throws FormatException on
        // any other value.
        if (normalized.Equals("useRoleModels", StringComparison.OrdinalIgnoreCase)) return settings with { UseRoleModels = bool.Parse(value) };
        if (normalized.Equals("default.connectionId", StringComparison.OrdinalIgnoreCase)) return settings with { Default = (settings.Default ?? new()) with { ConnectionId = NullIfEmpty(value) } };
        if (normalized.Equals("default.modelId", StringComparison.OrdinalIgnoreCase)) return settings with { Default = (settings.Default ?? new()) with { ModelId = NullIfEmpty(value) } };
        if (normalized.Equals("instructions.global", StringComparison.OrdinalIgnoreCase)) return settings with { Instructions = (settings.Instructions ?? new()) with { Global = NullIfEmpty(value) } };
        if (normalized.Equals("instructions.responseLanguage", StringComparison.OrdinalIgnoreCase)) return settings with { Instructions = (settings.Instructions ?? new()) with { ResponseLanguage = NullIfEmpty(value) } };
        // Any path other than the fixed keys above must have the form roles.<role>.<field>. For
        // example, roles.<role>.temperature with the value "0.2" is parsed with the invariant
        // culture, so the decimal point is always a dot. A blank value clears the field to null.
        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 3 && parts[0].Equals("roles", StringComparison.OrdinalIgnoreCase))
        {
            EnsureRole(parts[1]);
            var roles = new Dictionary<string, WorkerRoleModel>(settings.Roles ?? new Dictionary<string, WorkerRoleModel>(), StringComparer.OrdinalIgnoreCase);
            var role = roles.GetValueOrDefault(parts[1]) ?? new();
            role = parts[2].ToLowerInvariant() switch
            {
                "connectionid" => role with { ConnectionId = NullIfEmpty(value) },
                "modelid" => role with { ModelId = NullIfEmpty(value) },
                "reasoningeffort" => role with { ReasoningEffort = NullIfEmpty(value) },
                "maxoutputtokens" => role with { MaxOutputTokens = string.IsNullOrWhiteSpace(value) ? null : int.Parse(value) },
                "temperature" => role with { Temperature = string.IsNullOrWhiteSpace(value) ? null : double.Parse(value, System.Globalization.CultureInfo.InvariantCulture) },
                "roleinstructions" => role with { RoleInstructions = NullIfEmpty(value) },
                _ => throw new ArgumentException("Unsupported settings path: " + path)
            };
            // If the role already exists under different casing, the dictionary keeps the existing
            // key and replaces only its value.
            roles[parts[1]] = role;
            return settings with { Roles = roles };
        }
        throw new ArgumentException("Unsupported settings path: " + path);
    }

    public static string JsonText(WorkerModelSettings settings) => JsonSerializer.Serialize(settings, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });

    private static IEnumerable<KeyValuePair<string, string>> Assignments(string? value)
    {
        // A null or blank option yields no assignments.
        if (string.IsNullOrWhiteSpace(value)) yield break;
        foreach (var item in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var separator = item.IndexOf('=');
            // Items with no "=", nothing before it, or nothing after it are rejected, such as "=x"
            // or "role=". Role names are lowercased before they are returned.
            if (separator <= 0 || separator == item.Length - 1) throw new ArgumentException("Expected role=value, received '" + item + "'.");
            yield return new(item[..separator].Trim().ToLowerInvariant(), item[(separator + 1)..].Trim());
        }
    }

    private static (string? Connection, string Model) ConnectionModel(string value, string? fallbackConnection)
    {
        var slash = value.IndexOf('/');
        // The connection is split off only when text appears on both sides of the first slash.
        // "a/b/c" gives connection "a" and model "b/c", while "/m" is kept whole as the model name
        // with the fallback connection.
        return slash > 0 && slash < value.Length - 1 ? (value[..slash].Trim(), value[(slash + 1)..].Trim()) : (fallbackConnection, value.Trim());
    }

    private static void EnsureRole(string role) { if (!WorkerModelRoles.All.Contains(role)) throw new ArgumentException("Unknown model role '" + role + "'."); }
    /// <summary>
    /// Blank input becomes null, so setting an empty value clears the field.
    /// </summary>
    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
