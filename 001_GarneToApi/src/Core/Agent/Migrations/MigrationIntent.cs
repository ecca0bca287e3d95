using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Migrations;

/// <summary>Decides whether a prompt asks for a database-migration operation, and what kind. Pure.</summary>
public static class MigrationIntent
{
    // "migration"/"migrations" as a whole word is distinctive; so is direction to manage the database
    // schema or the tooling itself. Only discriminating tool names are included (knex/sequelize are
    // too broad to stand alone).
    private static readonly Regex MigrationSignal = new(
        @"\bmigrations?\b|\bmigrate\b[^.\n]{0,20}\b(database|db|schema)\b|\b(database|db|schema)\b[^.\n]{0,20}\bmigrate\b|\b(ef\s+migrations?|dotnet\s+ef|prisma\s+migrate|alembic|knex\s+migrate|typeorm\s+migration|sequelize\s+db:migrate|artisan\s+migrate|rails\s+db:migrate|flyway|liquibase)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A framework / language migration ("Migrate ASP.NET app to .NET 10", "migrating from React to
    // Angular") is NOT a database migration — it matches "migrate" + schema/db?, so it must be
    // excluded. A genuine DB migrate has no framework-style target after "to".
    private static readonly Regex FrameworkMigration = new(
        @"\bmigrate\b[^.\n]{0,25}\bto\b[^.\n]{0,25}\b(\.?net|dotnet|react|angular|vue|node|python\s*\d|java\s*\d|spring|framework|typescript|v?\d+(\.\d+)?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Parse checks this before ApplyVerb, so "add and apply a migration" reads as Create.
    /// </summary>
    private static readonly Regex CreateVerb = new(
        @"\b(create|add|generate|make|new(?!\s+migrations\b)|scaffold)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "migrate down" is listed here so it wins over the bare "migrate" in ApplyVerb, since
    /// rollback is tested first.
    /// </summary>
    private static readonly Regex RollbackVerb = new(
        @"\b(roll\s*back|rollback|revert|undo|downgrade|migrate\s+down|un-?apply)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Parse only reaches this after the other three verbs fail, and falls back to Status anyway.
    /// </summary>
    private static readonly Regex StatusVerb = new(
        @"\b(status|show|list|pending|history|state|which\s+migrations)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// "bring ... up to date" spans any text on the line, including across sentences, since ".*" is
    /// unbounded.
    /// </summary>
    private static readonly Regex ApplyVerb = new(
        @"\b(apply|run|execute|migrate|upgrade|update\s+the\s+(database|db|schema)|bring\s+.*up\s*to\s*date|deploy\s+migrations?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A created-migration name: keyed off "called"/"named", else the subject of "migration for/to X",
    // else a single word directly before "migration" (e.g. "add a UserName migration"). A "called"
    // name must end the prompt or be followed by a sentence-joining word, so a name like
    // "called add-user-name and then" doesn't over-capture.
    private static readonly Regex CreateName = new(
        @"\b(?:called|named)\s+(?<name>[A-Za-z0-9_][\w -]{1,60}?)(?=\s*$|\s+(?:and|then|so|to\b))|\bmigration\s+(?:for|to)\s+(?<name2>[A-Za-z0-9_][\w -]{1,60})|\b(?:add|create|generate|make|new)\s+(?:a\s+)?(?:migration\s+)?(?<name3>[A-Za-z0-9_][\w-]{1,60})\s+migration\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The framework exclusion is skipped whenever the prompt also says "migration(s)", so "add a
    /// migration to .NET 10 project" still counts.
    /// </summary>
    public static bool IsMigrationRequest(string? prompt)
    {
        // Null, empty or whitespace prompts are never migration requests.
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        var text = prompt.Trim();
        // A framework/language migration is not a DB migration, even though it contains "migrate".
        if (FrameworkMigration.IsMatch(text) && !Regex.IsMatch(text, @"\bmigrations?\b", RegexOptions.IgnoreCase)) return false;
        return MigrationSignal.IsMatch(text);
    }

    /// <summary>
    /// Null is treated as an empty prompt, which matches no verb and so yields Status.
    /// </summary>
    public static MigrationOperation Parse(string? prompt)
    {
        var text = (prompt ?? string.Empty).Trim();
        // The most specific verb wins: rolling back, then creating, then applying; anything else
        // reads as Status.
        if (RollbackVerb.IsMatch(text)) return new(MigrationOperationKind.Rollback);
        if (CreateVerb.IsMatch(text)) return new(MigrationOperationKind.Create, ParseName(text));
        if (ApplyVerb.IsMatch(text)) return new(MigrationOperationKind.Apply);
        if (StatusVerb.IsMatch(text)) return new(MigrationOperationKind.Status);
        return new(MigrationOperationKind.Status);
    }

    /// <summary>A migration name to create — "called X", else a word before "migration". Rejects bare
    /// stop words.</summary>
    private static string? ParseName(string text)
    {
        // Only the first match counts, and "called"/"named" is the first alternative in the
        // pattern, so it is tried before the other forms.
        var m = CreateName.Match(text);
        if (!m.Success) return null;
        // name2 captures greedily up to 61 characters, so trailing words after the subject are
        // kept, e.g. "migration for users table" gives "users table".
        var name = (m.Groups["name"].Success ? m.Groups["name"].Value
            : m.Groups["name2"].Success ? m.Groups["name2"].Value
            : m.Groups["name3"].Value).Trim();
        // Catches captures that are only a filler word, e.g. "create a new migration" would
        // otherwise yield "new".
        if (string.IsNullOrWhiteSpace(name) || Regex.IsMatch(name, @"^(a|an|the|new|migration|migrations|database|db|schema)$", RegexOptions.IgnoreCase))
            return null;
        // .NET EF wants PascalCase ("AddUserName"); a free-text "Add User Name" or "add-user-name"
        // would otherwise be passed through verbatim. Normalise to a single PascalCase identifier.
        var words = name.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        // One word is returned unchanged; otherwise each piece's first letter is upper-cased and
        // the rest kept, e.g. "add user-name" becomes "AddUserName".
        return words.Length == 1 ? words[0] : string.Concat(words.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }
}

/// <summary>A migration operation: an action on the schema, optionally naming a new migration.</summary>
public sealed record MigrationOperation(MigrationOperationKind Kind, string? Name = null);
