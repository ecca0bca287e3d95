using System.Linq;
using System.Text;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The app's data model composed UP-FRONT — before any code is written — and rendered into every stage's
/// context as the single source of truth. The per-stage scaffolds otherwise each invent their own shape
/// (a <c>Deal</c> <i>entity</i> with entity fields, but a feature doc calling it a <c>deal</c> <i>object</i>;
/// a different prefix/PascalCase per doc; a dashboard reading fields nothing defines), which is what made the
/// app not work together. Locking the fields down first — with a TYPE on each — gives the model one coherent
/// target to build every file against.
/// </summary>
public sealed record ScaffoldEntitySchema(
    IReadOnlyList<ScaffoldEntity> Entities,
    ScaffoldAuthenticationContract? Authentication = null)
{
    /// <summary>
    /// An empty schema is what ComposeAsync turns into a null result, so an entity list with no
    /// usable entity is never handed to later passes.
    /// </summary>
    public bool IsEmpty => Entities.Count == 0;

    /// <summary>The deterministic endpoint contract implied by the persisted entities and optional auth contract.</summary>
    public IReadOnlyList<ScaffoldApiEndpoint> Endpoints => BuildEndpoints();

    /// <summary>
    /// Mechanical plural used for every entity's collection route, so the route the backend serves and the URL
    /// the UI fetches land on the SAME collection. Covers the ordinary "…s"/"…x"/"…ch"/"…sh"/"…y" cases; an
    /// irregular is the model's call.
    /// </summary>
    internal static string Pluralise(string name)
    {
        // Null, empty or whitespace-only names come back unchanged, so a blank name yields the
        // route "/api/" rather than a "s" route.
        if (string.IsNullOrWhiteSpace(name)) return name;
        // A consonant before the final y takes "ies" ("Category" gives "Categories"), while a
        // vowel keeps plain "s" ("Day" gives "Days"). The length check keeps name[^2] in range for
        // a one-letter "y".
        if (name.EndsWith("y", StringComparison.OrdinalIgnoreCase) && name.Length > 1
            && !"aeiou".Contains(char.ToLowerInvariant(name[^2])))
            return name[..^1] + "ies";
        // The y rule has to run first, because this branch would otherwise never see "y" names.
        // Here "Address" gives "Addresses", "Box" gives "Boxes" and "Match" gives "Matches".
        if (name.EndsWith("s", StringComparison.OrdinalIgnoreCase) || name.EndsWith("x", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("ch", StringComparison.OrdinalIgnoreCase) || name.EndsWith("sh", StringComparison.OrdinalIgnoreCase))
            return name + "es";
        return name + "s";
    }

    /// <summary>
    /// The markdown block injected as the app's data contract: <c>Entity: Field:Type, Field:Type</c>, one line per
    /// entity, followed by the Read/Create/Update shapes and service operations per entity, the authentication
    /// contract when there is one, and the API routes.
    /// </summary>
    public string Render()
    {
        var builder = new StringBuilder();
        // The base fields are named in the text but never appear in the entity list, because the
        // parser drops them. That is why the contract has to state them outright.
        builder.Append("ENTITY SCHEMA CONTRACT — the SINGLE SOURCE OF TRUTH for this app's data. Every file you write (model/entity, controller, service, repository, seed, DTO, mapping, dashboard aggregation, and auth) MUST use these entities with EXACTLY these fields, plus the inherited base fields Id (a Guid), CreatedAtUtc and UpdatedAtUtc from the DomainEntity base (do NOT redeclare those). Never invent, rename, re-type, or omit a field; if a feature needs data, it is already listed here — use it. Entities:\n");
        foreach (var entity in Entities)
        {
            builder.Append("- ").Append(entity.Name).Append(": ");
            builder.Append(string.Join(", ", entity.Fields.Select(field => $"{field.Name}:{field.Type}")));
            builder.Append('\n');
        }
        builder.Append("\nAPPLICATION CONTRACT — use one concrete representation of these logical shapes throughout DTOs, validators, mappings, services and controllers. Do not create parallel Request/Dto/Model shapes with different members. Read means Id + every NON-SECRET listed entity field + CreatedAtUtc + UpdatedAtUtc; Create and Update mean exactly every listed entity field for INTERNAL persistence/service operations. A stored secret/hash field keeps its exact declared name internally and MUST NOT appear in a Read DTO or API response. Shapes and operations:\n");
        foreach (var entity in Entities)
        {
            var create = string.Join(", ", entity.Fields.Select(field => $"{field.Name}:{field.Type}"));
            // The hash field is hidden only on the entity whose name matches UserEntity exactly,
            // by ordinal comparison. Every other entity keeps all of its fields in Read.
            var secretField = Authentication is not null
                && entity.Name.Equals(Authentication.UserEntity, StringComparison.Ordinal)
                ? Authentication.PasswordHashField
                : null;
            // Read leaves out the secret field, but Create and Update below still list it, because
            // they describe internal persistence and not the public request.
            var read = string.Join(", ", entity.Fields
                .Where(field => secretField is null || !field.Name.Equals(secretField, StringComparison.Ordinal))
                .Select(field => $"{field.Name}:{field.Type}"));
            // UpdatedAtUtc is written as nullable and CreatedAtUtc is not, so a generated Read DTO
            // has to match that difference.
            builder.Append("- ").Append(entity.Name).Append(".Read: Id:Guid, ").Append(read)
                .Append(", CreatedAtUtc:DateTimeOffset, UpdatedAtUtc:DateTimeOffset?\n");
            builder.Append("- ").Append(entity.Name).Append(".Create: ").Append(create).Append('\n');
            builder.Append("- ").Append(entity.Name).Append(".Update: ").Append(create).Append('\n');
            builder.Append("- ").Append(entity.Name).Append(" service operations: List; Get(Id:Guid); Create(")
                .Append(entity.Name).Append(".Create); Update(Id:Guid, ").Append(entity.Name)
                .Append(".Update); Delete(Id:Guid). Controllers MUST call the exact concrete service signatures already written; validators MUST validate the same Create/Update shapes.\n");
        }
        // Without an authentication contract, no auth section and no auth routes are emitted.
        // BuildEndpoints checks the same condition, so the two always agree.
        if (Authentication is not null)
        {
            builder.Append("\nAUTHENTICATION CONTRACT — password/JWT authentication is part of this app. This is a security boundary, not another CRUD shape. Login and registration accept a friendly plain-text field named ")
                .Append("Password over HTTPS; plain text exists only for that request. The persisted entity field is ")
                .Append(Authentication.UserEntity).Append('.').Append(Authentication.PasswordHashField)
                .Append(". Registration and seed code MUST hash Password with the stack/framework's maintained salted password-hashing API before assigning ")
                .Append(Authentication.PasswordHashField)
                .Append(". Login MUST verify Password against that stored hash using the matching verification API. NEVER compare Password to PasswordHash, NEVER store the friendly password, and NEVER return PasswordHash in a DTO, response, token, log or UI. Controllers must transform the public auth request into the internal persistence contract after hashing; do not rename the stored field to make the request DTO fit. Seed exactly this local demo account, and make the login screen or its supporting text identify it as demo access:\n")
                .Append("- Login field: ").Append(Authentication.UserEntity).Append('.').Append(Authentication.LoginField).Append('\n')
                .Append("- Demo username: ").Append(Authentication.DemoUsername).Append('\n')
                .Append("- Demo friendly password: ").Append(Authentication.DemoPassword).Append('\n')
                .Append("- Stored value: a newly generated salted hash of that friendly password (never the friendly password and never a copied/example hash)\n")
                .Append("- JWT is issued only after the matching password-verification API succeeds\n");
        }
        builder.Append("\nAPI SURFACE CONTRACT — the SINGLE SOURCE OF TRUTH for how the halves talk. The backend MUST serve exactly these routes, spelled exactly this way. The frontend MUST call exactly these routes and no others. Do not pluralise differently, do not nest them under a different prefix, and do not invent an endpoint that is not listed — if a screen needs data, it is here. Routes:\n");
        foreach (var endpoint in Endpoints)
        {
            builder.Append("- ").Append(endpoint.Method).Append(' ').Append(endpoint.Path)
                .Append(" — ").Append(endpoint.Description).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Endpoints is a computed property, so each read builds a new list. Render reads it once.
    /// </summary>
    private List<ScaffoldApiEndpoint> BuildEndpoints()
    {
        var endpoints = Entities.SelectMany(entity =>
        {
            // The route is the plural lowercased, so "OrderItem" gives "/api/orderitems". Two
            // entity names that lowercase to the same plural would produce the same routes twice.
            var route = "/api/" + Pluralise(entity.Name).ToLowerInvariant();
            return new[]
            {
                new ScaffoldApiEndpoint("GET", route, $"list every {entity.Name}", null),
                new ScaffoldApiEndpoint("GET", $"{route}/{{id}}", $"one {entity.Name} by id", null),
                new ScaffoldApiEndpoint("POST", route, $"create a {entity.Name}", null),
                new ScaffoldApiEndpoint("PUT", $"{route}/{{id}}", $"update a {entity.Name}", null),
                new ScaffoldApiEndpoint("DELETE", $"{route}/{{id}}", $"delete a {entity.Name}", null)
            };
        }).ToList();
        if (Authentication is not null)
        {
            endpoints.Add(new ScaffoldApiEndpoint(
                "POST", "/api/auth/register",
                $"register with {Authentication.LoginField} and a friendly Password; hash before persistence",
                null));
            // Only login carries an example body built from the demo credentials, keyed by the
            // login field name. Register gets null.
            endpoints.Add(new ScaffoldApiEndpoint(
                "POST", "/api/auth/login",
                $"authenticate with {Authentication.LoginField} and a friendly Password; issue JWT after hash verification",
                System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    [Authentication.LoginField] = Authentication.DemoUsername,
                    ["Password"] = Authentication.DemoPassword
                })));
        }
        return endpoints;
    }
}
