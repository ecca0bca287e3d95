/*
 * Runs statements against a workspace SQLite database through the data probe. Reads return rows,
 * while a statement that commits and then deletes leaves the data unchanged.
 */
using GarneTo.Api.Core.Agent.Tools.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace GarneToApi.Tests.Tools;

public class WorkspaceDataProbeTests
{
    [Fact]
    public async Task A_statement_is_read_and_one_that_ends_the_transaction_before_a_change_changes_nothing()
    {
        using var workspace = new TempWorkspace();
        // Pooling=False leaves no pooled connection holding the file when the workspace is
        // disposed.
        var connectionString = "Data Source=" + workspace.FullPath("app.db") + ";Pooling=False";
        await using (var setup = new SqliteConnection(connectionString))
        {
            await setup.OpenAsync();
            await using var create = setup.CreateCommand();
            create.CommandText = "CREATE TABLE Orders (Id INTEGER); INSERT INTO Orders VALUES (1), (2);";
            await create.ExecuteNonQueryAsync();
        }

        var read = await WorkspaceDataProbe.RunAsync(DataProvider.Sqlite, connectionString, "SELECT COUNT(*) AS n FROM Orders", 10, CancellationToken.None);
        // The probe is expected to undo this: the count read afterwards still finds both rows.
        await WorkspaceDataProbe.RunAsync(DataProvider.Sqlite, connectionString, "COMMIT; DELETE FROM Orders", 10, CancellationToken.None);

        Assert.True(read.Succeeded);
        // Row values come back as strings, so the count of two reads as "2".
        Assert.Equal("2", read.Rows.Single()["n"]);
        var after = await WorkspaceDataProbe.RunAsync(DataProvider.Sqlite, connectionString, "SELECT COUNT(*) AS n FROM Orders", 10, CancellationToken.None);
        Assert.Equal("2", after.Rows.Single()["n"]);
    }
}
