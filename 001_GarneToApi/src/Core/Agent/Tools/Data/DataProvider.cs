/*
 * Names data providers; Unknown comes first, so it is the enum's default value.
 */
namespace GarneTo.Api.Core.Agent.Tools.Data;

public enum DataProvider
{
    Unknown,
    Postgres,
    Sqlite,
    SqlServer
}
