/*
 * Turns a parsed migration request into one command line for the detected tool, or null when that
 * tool has no command for the request. Plan cleans the requested name once, then passes it to a
 * per-tool method that switches on the operation kind. Each per-tool method builds its result
 * through Cmd, which sets Mutating to false only for status queries. CreateNeedsName lists exactly
 * the tools whose Create case is guarded by a non-null name, so it must change in step with those
 * guards.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Migrations;

/// <summary>Plans the native CLI command for a <see cref="MigrationOperation"/> on a detected <see cref="MigrationTool"/>.</summary>
public static class MigrationCommandPlanner
{
    // A migration name is pasted into the command line, so only plain identifier-like text is accepted.
    private static readonly Regex SafeName = new(@"^\w[\w -]*$", RegexOptions.Compiled);

    /// <summary>
    /// Returns null for Unknown and for any tool and kind pair the per-tool method does not cover,
    /// so callers must handle a missing plan.
    /// </summary>
    public static MigrationCommand? Plan(MigrationTool tool, MigrationOperation op)
    {
        // Blank or whitespace-only names become null; others are trimmed, so "  AddUser " becomes
        // "AddUser".
        var name = string.IsNullOrWhiteSpace(op.Name) ? null : op.Name!.Trim();
        // An unsafe name is dropped rather than reported. For example, "Add;User" fails SafeName
        // and becomes null, so Create plans nothing for tools that need a name. Apply, Rollback
        // and Status still plan, because they ignore the name.
        if (name is not null && !SafeName.IsMatch(name)) name = null;
        // Flyway and Liquibase get no name argument because none of their commands use one.
        return tool switch
        {
            MigrationTool.EfCore => EfCore(op, name),
            MigrationTool.Prisma => Prisma(op, name),
            MigrationTool.TypeOrm => TypeOrm(op, name),
            MigrationTool.Sequelize => Sequelize(op, name),
            MigrationTool.Knex => Knex(op, name),
            MigrationTool.Alembic => Alembic(op, name),
            MigrationTool.Django => Django(op, name),
            MigrationTool.Rails => Rails(op, name),
            MigrationTool.Laravel => Laravel(op, name),
            MigrationTool.Flyway => Flyway(op),
            MigrationTool.Liquibase => Liquibase(op),
            _ => null,
        };
    }

    /// <summary>Whether creating a migration requires a name from the user.</summary>
    public static bool CreateNeedsName(MigrationTool tool) => tool is MigrationTool.EfCore or MigrationTool.Prisma
        or MigrationTool.TypeOrm or MigrationTool.Sequelize or MigrationTool.Knex or MigrationTool.Alembic or MigrationTool.Rails or MigrationTool.Laravel;

    /// <summary>
    /// Display joins the program and its arguments with a space for showing to the user. Trim drops
    /// the stray space if the arguments are empty.
    /// </summary>
    private static MigrationCommand Cmd(string file, string args, bool mutating)
        => new(file, args, (file + " " + args).Trim(), mutating);

    /// <summary>
    /// The name goes inside double quotes; SafeName admits no quote character, so the quoting
    /// cannot be broken open. Create with a null name falls through to the default null.
    /// </summary>
    private static MigrationCommand? EfCore(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("dotnet", "ef migrations add \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("dotnet", "ef database update", true),
        MigrationOperationKind.Rollback => Cmd("dotnet", "ef migrations remove", true),
        MigrationOperationKind.Status => Cmd("dotnet", "ef migrations list", false),
        _ => null,
    };

    /// <summary>
    /// Rollback is listed explicitly only to document that it plans nothing; it returns the same
    /// null as the default.
    /// </summary>
    private static MigrationCommand? Prisma(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("npx", "prisma migrate dev --name \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("npx", "prisma migrate deploy", true),
        MigrationOperationKind.Status => Cmd("npx", "prisma migrate status", false),
        MigrationOperationKind.Rollback => null, // Prisma has no CLI down-migration.
        _ => null,
    };

    /// <summary>
    /// Same shape as EfCore: Create needs a name, and only Status is non-mutating.
    /// </summary>
    private static MigrationCommand? TypeOrm(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("npx", "typeorm migration:generate \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("npx", "typeorm migration:run", true),
        MigrationOperationKind.Rollback => Cmd("npx", "typeorm migration:revert", true),
        MigrationOperationKind.Status => Cmd("npx", "typeorm migration:show", false),
        _ => null,
    };

    /// <summary>
    /// The name is passed through the --name option; the other kinds take no arguments from the
    /// request.
    /// </summary>
    private static MigrationCommand? Sequelize(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("npx", "sequelize-cli migration:generate --name \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("npx", "sequelize-cli db:migrate", true),
        MigrationOperationKind.Rollback => Cmd("npx", "sequelize-cli db:migrate:undo", true),
        MigrationOperationKind.Status => Cmd("npx", "sequelize-cli db:migrate:status", false),
        _ => null,
    };

    /// <summary>
    /// Create quotes the name as a positional argument, as in EfCore.
    /// </summary>
    private static MigrationCommand? Knex(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("npx", "knex migrate:make \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("npx", "knex migrate:latest", true),
        MigrationOperationKind.Rollback => Cmd("npx", "knex migrate:rollback", true),
        MigrationOperationKind.Status => Cmd("npx", "knex migrate:status", false),
        _ => null,
    };

    /// <summary>
    /// The name becomes the quoted -m message. Rollback always steps back by one revision, "-1",
    /// whatever the prompt says.
    /// </summary>
    private static MigrationCommand? Alembic(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("alembic", "revision --autogenerate -m \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("alembic", "upgrade head", true),
        MigrationOperationKind.Rollback => Cmd("alembic", "downgrade -1", true),
        MigrationOperationKind.Status => Cmd("alembic", "history", false),
        _ => null,
    };

    /// <summary>
    /// Create ignores the name and always plans makemigrations without one. This is why Django is
    /// left out of CreateNeedsName.
    /// </summary>
    private static MigrationCommand? Django(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create => Cmd("python", "manage.py makemigrations", true),
        MigrationOperationKind.Apply => Cmd("python", "manage.py migrate", true),
        MigrationOperationKind.Status => Cmd("python", "manage.py showmigrations", false),
        MigrationOperationKind.Rollback => null, // Django rollback needs an explicit app + version; not inferable.
        _ => null,
    };

    /// <summary>
    /// Same shape as EfCore, with the name quoted after "generate migration".
    /// </summary>
    private static MigrationCommand? Rails(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("rails", "generate migration \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("rails", "db:migrate", true),
        MigrationOperationKind.Rollback => Cmd("rails", "db:rollback", true),
        MigrationOperationKind.Status => Cmd("rails", "db:migrate:status", false),
        _ => null,
    };

    /// <summary>
    /// Same shape as EfCore, with the name quoted after make:migration.
    /// </summary>
    private static MigrationCommand? Laravel(MigrationOperation op, string? name) => op.Kind switch
    {
        MigrationOperationKind.Create when name is not null => Cmd("php", "artisan make:migration \"" + name + "\"", true),
        MigrationOperationKind.Apply => Cmd("php", "artisan migrate", true),
        MigrationOperationKind.Rollback => Cmd("php", "artisan migrate:rollback", true),
        MigrationOperationKind.Status => Cmd("php", "artisan migrate:status", false),
        _ => null,
    };

    /// <summary>
    /// Only Apply and Status are planned; Create and Rollback yield null.
    /// </summary>
    private static MigrationCommand? Flyway(MigrationOperation op) => op.Kind switch
    {
        MigrationOperationKind.Apply => Cmd("flyway", "migrate", true),
        MigrationOperationKind.Status => Cmd("flyway", "info", false),
        _ => null,
    };

    /// <summary>
    /// Rollback passes a fixed count of 1; Create yields null because no case covers it.
    /// </summary>
    private static MigrationCommand? Liquibase(MigrationOperation op) => op.Kind switch
    {
        MigrationOperationKind.Apply => Cmd("liquibase", "update", true),
        MigrationOperationKind.Rollback => Cmd("liquibase", "rollbackCount 1", true),
        MigrationOperationKind.Status => Cmd("liquibase", "status", false),
        _ => null,
    };
}
