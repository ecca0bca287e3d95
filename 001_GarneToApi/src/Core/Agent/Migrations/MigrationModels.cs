namespace GarneTo.Api.Core.Agent.Migrations;

/// <summary>The migration tool a workspace uses, as detected from its files.</summary>
public enum MigrationTool
{
    /// <summary>
    /// Default value; the planner returns no command for it.
    /// </summary>
    Unknown,      // no migration tooling detected
    EfCore,       // .NET — dotnet ef
    Prisma,       // Node — prisma migrate
    TypeOrm,      // Node — typeorm migration
    Sequelize,    // Node — sequelize-cli
    Knex,         // Node — knex
    Alembic,      // Python — alembic
    Django,       // Python — manage.py
    Rails,        // Ruby — rails
    Laravel,      // PHP — artisan
    Flyway,       // Java — flyway
    Liquibase,    // Java — liquibase
}

/// <summary>A planned migration command.</summary>
public sealed record MigrationCommand(string FileName, string Arguments, string Display, bool Mutating);

/// <summary>The kind of database-migration operation a prompt asks for.</summary>
public enum MigrationOperationKind
{
    /// <summary>
    /// Needs a name for every tool in CreateNeedsName.
    /// </summary>
    Create,    // make a new migration
    Apply,     // migrate/update the database
    Rollback,  // roll back the last migration
    /// <summary>
    /// The only kind planned as non-mutating.
    /// </summary>
    Status,    // show the migration state (read-only)
}
