/*
 * Database migration tools that can be recognised; Unknown is the zero default.
 */
namespace GarneTo.Api.Core.Agent.Migrations;

public enum MigrationTool
{
    Unknown,
    EfCore,
    Prisma,
    TypeOrm,
    Sequelize,
    Knex,
    Alembic,
    Django,
    Rails,
    Laravel,
    Flyway,
    Liquibase,
}
