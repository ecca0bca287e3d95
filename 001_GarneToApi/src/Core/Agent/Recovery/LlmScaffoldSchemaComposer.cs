using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Composes the app's entity schema — every persisted entity and its fields, with a TYPE on each — in ONE
/// focused model call BEFORE any code is written. The per-stage scaffolds otherwise each invent their own shape
/// (a <c>Deal</c> entity class but feature text calling it a <c>deal</c> object; a different PascalCase/table-prefix
/// per doc; a dashboard report reading fields no entity defines). Locking the schema down first — with concrete
/// scalar types as the single source of truth — gives every later per-FILE pass an unambiguous target instead of
/// an improvised one. Falls back cleanly (the caller proceeds with a null schema) when composition isn't possible,
/// never blocking the scaffold.
/// </summary>
public sealed class LlmScaffoldSchemaComposer : IScaffoldSchemaComposer
{
    /// <summary>
    /// The caps bound how large the rendered contract, which goes into every later prompt, can
    /// grow. Items beyond a cap are dropped without any notice.
    /// </summary>
    private const int MaxEntities = 24;
    private const int MaxFieldsPerEntity = 24;

    // The schema is the one model call every later per-file pass is built against. A rich multi-entity app names
    // dozens of typed fields, and a response truncated mid-JSON is unparseable and loses the whole schema, so the
    // output budget leaves generous headroom.
    private const int MaxSchemaTokens = 8000;

    private readonly ILLMProviderFactory _providerFactory;
    private readonly ILogger<LlmScaffoldSchemaComposer> _logger;
    private readonly string _generationModel;

    private const string SystemPrompt =
        "You design the DATA SCHEMA for an application before any code is written: the complete set of persisted " +
        "entities and, for each, its fields with a concrete type. This schema is the SINGLE SOURCE OF TRUTH " +
        "that EVERY generated file will be built from, so it must be complete and self-consistent: include every " +
        "field the app's features need — if there is a sales dashboard with a win rate and pipeline value, the " +
        "deal entity MUST have the fields that support it (e.g. a Won/IsWon boolean and an Amount), and if there is " +
        "login the user entity MUST have an Email and a PasswordHash. When the requested app has password " +
        "login, also return the typed authentication object described below. PasswordHash is storage-only; public " +
        "login/register input is Password, which generated code must hash and verify with the stack's maintained " +
        "password-hashing API. Do NOT list the base fields Id, CreatedAtUtc or UpdatedAtUtc — every entity inherits those. " +
        "Use concrete, stack-neutral types: string, int, decimal, bool, DateTimeOffset, Guid (for a foreign-key id, name it like CustomerId:Guid). " +
        "Return ONLY minified JSON of the form " +
        "{\"entities\":[{\"name\":\"User\",\"fields\":[{\"name\":\"Email\",\"type\":\"string\"},{\"name\":\"PasswordHash\",\"type\":\"string\"}]}],\"authentication\":{\"kind\":\"password-jwt\",\"userEntity\":\"User\",\"loginField\":\"Email\",\"passwordHashField\":\"PasswordHash\"}}. " +
        "Omit authentication only when the app genuinely has no password login. No commentary.";

    public LlmScaffoldSchemaComposer(
        ILLMProviderFactory providerFactory,
        IOptions<ScaffoldModelOptions>? modelOptions = null,
        ILogger<LlmScaffoldSchemaComposer>? logger = null)
    {
        _providerFactory = providerFactory;
        // ONE default, one place: read from configuration or fall back to the shared default, never a copy of
        // the literal (see ScaffoldModelOptions.GenerationModel).
        _generationModel = modelOptions?.Value.GenerationModel ?? new ScaffoldModelOptions().GenerationModel;
        // The logger may be null, so every use below goes through "?.".
        _logger = logger!;
    }

    public async Task<ScaffoldEntitySchema?> ComposeAsync(
        string objective,
        IReadOnlyList<string>? entityHints,
        CancellationToken cancellationToken = default)
    {
        // A blank objective skips the model call completely, and the caller goes on with no
        // schema.
        if (string.IsNullOrWhiteSpace(objective)) return null;
        // Hints only set a minimum of entities the model must include. The model may add more, and
        // nothing checks that the hinted names appear in the result.
        var hint = entityHints is { Count: > 0 }
            ? $"\n\nThe app is expected to include at least these entities (add any others the features need, and all fields): {string.Join(", ", entityHints)}"
            : string.Empty;
        var provider = _providerFactory.Create(false);
        var request = new LlmExecutionRequest
        {
            TaskType = TaskType.Generate,
            PromptType = PromptType.ExecutionPrompt,
            TemplateId = "scaffold.schema.v1",
            Model = _generationModel,
            Profile = LlmExecutionProfile.Structured,
            // The schema is JSON the code parses directly — bind it like every other structured pass instead of
            // leaving the model a free-text answer to mis-format.
            ResponseFormat = LlmResponseFormat.JsonObject,
            ThinkingLevel = ThinkingLevel.Low,
            MaxCompletionTokens = MaxSchemaTokens,
            Messages = new[]
            {
                new PromptMessage { Role = "system", Content = SystemPrompt },
                new PromptMessage
                {
                    Role = "user",
                    Content = $"Request:\n{objective}{hint}\n\nReturn the schema JSON (complete fields for every entity)."
                }
            }
        };
        try
        {
            var response = await provider.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            var schema = Parse(response);
            // A response that parses but has no usable entity gives null, the same as a failure,
            // so callers only need to check for null.
            return schema is { IsEmpty: false } ? schema : null;
        }
        catch (GarneTo.Api.Infrastructure.LLM.Cloud.ManagedCreditsExhaustedException)
        {
            // This rethrow has to come before the general catch, or running out of credit would be
            // logged and quietly turned into a null schema.
            throw; // out of managed credit: never degrade to a null schema and carry on.
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold schema composition failed; proceeding without an entity-schema contract.");
            return null;
        }
    }

    private ScaffoldEntitySchema? Parse(LlmProviderResponse response)
    {
        try
        {
            // A structured payload is preferred when the provider gives one. Otherwise the raw
            // text is parsed, and invalid JSON throws into the catch below.
            var root = response.Payload.ValueKind == JsonValueKind.Object
                ? response.Payload
                : ParseText(response.TextContent);
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("entities", out var entitiesEl)
                || entitiesEl.ValueKind != JsonValueKind.Array)
                return null;
            var entities = new List<ScaffoldEntity>();
            foreach (var entityEl in entitiesEl.EnumerateArray())
            {
                // Malformed entities and fields are skipped one at a time, so one bad item does
                // not discard the rest of the schema.
                if (entityEl.ValueKind != JsonValueKind.Object) continue;
                var name = GetString(entityEl, "name");
                // The name check happens before trimming, and the stored name is trimmed at line
                // 275. Because of that, auth matching compares trimmed names.
                if (string.IsNullOrWhiteSpace(name) || !entityEl.TryGetProperty("fields", out var fieldsEl)
                    || fieldsEl.ValueKind != JsonValueKind.Array)
                    continue;
                var fields = new List<ScaffoldEntityField>();
                foreach (var fieldEl in fieldsEl.EnumerateArray())
                {
                    if (fieldEl.ValueKind != JsonValueKind.Object) continue;
                    var fieldName = GetString(fieldEl, "name");
                    var fieldType = GetString(fieldEl, "type");
                    if (string.IsNullOrWhiteSpace(fieldName) || string.IsNullOrWhiteSpace(fieldType)) continue;
                    // The base fields are inherited — silently drop any the model listed anyway rather than
                    // generating a duplicate `Id`/`CreatedAtUtc` declaration that wouldn't compile.
                    if (fieldName is "Id" or "CreatedAtUtc" or "UpdatedAtUtc") continue;
                    fields.Add(new ScaffoldEntityField(fieldName.Trim(), fieldType.Trim()));
                    if (fields.Count >= MaxFieldsPerEntity) break;
                }
                // An entity whose fields were all dropped is left out, which keeps every rendered
                // line non-empty.
                if (fields.Count > 0)
                    entities.Add(new ScaffoldEntity(name.Trim(), fields));
                if (entities.Count >= MaxEntities) break;
            }
            // Authentication is checked against the filtered entity list, so it is rejected if its
            // user entity or fields were dropped by the caps or filters.
            return new ScaffoldEntitySchema(entities, ParseAuthentication(root, entities));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold schema response could not be parsed.");
            return null;
        }
    }

    private static JsonElement ParseText(string? text)
    {
        // Blank text gives a default element (Undefined), which the object check in Parse rejects
        // without throwing.
        if (string.IsNullOrWhiteSpace(text)) return default;
        using var doc = JsonDocument.Parse(text);
        // Clone is needed because the JsonDocument is disposed when this method returns, and an
        // element tied to it would become unusable.
        return doc.RootElement.Clone();
    }

    private static string? GetString(JsonElement element, string name)
        => element.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>
    /// Accepts only the one authentication contract the service can implement and verify. Any malformed object
    /// simply leaves authentication absent rather than guessing a schema.
    /// </summary>
    private static ScaffoldAuthenticationContract? ParseAuthentication(JsonElement root, IReadOnlyList<ScaffoldEntity> entities)
    {
        if (!root.TryGetProperty("authentication", out var auth) || auth.ValueKind != JsonValueKind.Object
            || !string.Equals(GetString(auth, "kind"), "password-jwt", StringComparison.Ordinal)) return null;
        var userEntity = GetString(auth, "userEntity")?.Trim();
        var loginField = GetString(auth, "loginField")?.Trim();
        var passwordHashField = GetString(auth, "passwordHashField")?.Trim();
        if (string.IsNullOrWhiteSpace(userEntity) || string.IsNullOrWhiteSpace(loginField) ||
            string.IsNullOrWhiteSpace(passwordHashField)) return null;
        var entity = entities.FirstOrDefault(candidate => candidate.Name.Equals(userEntity, StringComparison.Ordinal));
        // The login and hash fields must exist on the named entity with exact casing, or the
        // contract would point generated code at fields nothing declares.
        if (entity is null || !entity.Fields.Any(field => field.Name.Equals(loginField, StringComparison.Ordinal)) ||
            !entity.Fields.Any(field => field.Name.Equals(passwordHashField, StringComparison.Ordinal))) return null;
        // The demo credentials are fixed here rather than taken from the model, so the rendered
        // contract always carries these same values.
        return new ScaffoldAuthenticationContract(userEntity, loginField, passwordHashField, "demo@app.example", "Demo@12345");
    }
}

/// <summary>
/// Thrown when the model service fails on a specific scaffold stage — a timeout, a rate limit, an HTTP error —
/// carrying the name of the stage that failed.
/// </summary>
public sealed class ScaffoldStageProviderException : InvalidOperationException
{
    public ScaffoldStageProviderException(string stageName, Exception innerException)
        : base($"The model service failed while generating scaffold stage '{stageName}'.", innerException)
    {
    }
}
