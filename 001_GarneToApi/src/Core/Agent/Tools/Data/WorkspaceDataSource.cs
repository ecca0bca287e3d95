using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Tools.Data;

/// <summary>
/// Works out WHICH ADO.NET provider a target uses and WHAT CONNECTION STRING it would use,
/// by reading the target's own configuration files.
/// </summary>
public static class WorkspaceDataSource
{
    /// <summary>
    /// Maps a `UseNpgsql` / `UseSqlite` / `UseSqlServer` call to its provider, or
    /// <see cref="DataProvider.Unknown"/> if none of those appears. Matching ignores case.
    /// </summary>
    public static DataProvider ProviderFrom(string line)
    {
        var text = line ?? string.Empty;

        if (text.Contains("UseNpgsql", StringComparison.OrdinalIgnoreCase))
        {
            return DataProvider.Postgres;
        }

        if (text.Contains("UseSqlite", StringComparison.OrdinalIgnoreCase))
        {
            return DataProvider.Sqlite;
        }

        if (text.Contains("UseSqlServer", StringComparison.OrdinalIgnoreCase))
        {
            return DataProvider.SqlServer;
        }

        return DataProvider.Unknown;
    }

    /// <summary>
    /// Reads <c>ConnectionStrings:DefaultConnection</c> out of an appsettings document, falling back
    /// to the first connection string that is there when <c>DefaultConnection</c> isn't.
    /// Returns null when there is none or the document cannot be parsed.
    /// </summary>
    public static string? ConnectionStringFrom(string appsettingsJson)
    {
        if (string.IsNullOrWhiteSpace(appsettingsJson))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(
                appsettingsJson.TrimStart('\uFEFF'),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

            if (!json.RootElement.TryGetProperty("ConnectionStrings", out var connections) ||
                connections.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A DefaultConnection that is present but not a string falls through to the first
            // string entry.
            if (connections.TryGetProperty("DefaultConnection", out var named) && named.ValueKind == JsonValueKind.String)
            {
                return named.GetString();
            }

            //  No DefaultConnection. Take the first string that IS there.
            foreach (var entry in connections.EnumerateObject())
            {
                if (entry.Value.ValueKind == JsonValueKind.String)
                {
                    return entry.Value.GetString();
                }
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds the target's database provider and connection string by reading the repo.
    /// </summary>
    /// <remarks>
    /// Looks only at <c>Program.cs</c>, <c>Startup.cs</c>, <c>appsettings.json</c> and
    /// <c>appsettings.Development.json</c>, and skips build output.
    /// </remarks>
    public static (DataProvider Provider, string? ConnectionString) Discover(string workspaceRoot)
    {
        var provider = DataProvider.Unknown;
        string? connectionString = null;

        foreach (var file in EnumerateConfigurationFiles(workspaceRoot))
        {
            var name = Path.GetFileName(file);

            try
            {
                if (name.Equals("Program.cs", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Startup.cs", StringComparison.OrdinalIgnoreCase))
                {
                    // The first Program.cs or Startup.cs naming a known provider wins; later files
                    // are read only while the provider is still Unknown.
                    if (provider == DataProvider.Unknown)
                    {
                        provider = ProviderFrom(File.ReadAllText(file));
                    }
                }
                else if (connectionString is null)
                {
                    connectionString = ConnectionStringFrom(File.ReadAllText(file));
                }
            }
            catch (IOException)
            {
            }
        }

        return (provider, connectionString);
    }

    private static IEnumerable<string> EnumerateConfigurationFiles(string workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            yield break;
        }

        //  Program.cs BEFORE appsettings* : the builder call is the source of truth for the PROVIDER.
        var patterns = new[] { "Program.cs", "Startup.cs", "appsettings.json", "appsettings.Development.json" };

        foreach (var pattern in patterns)
        {
            string[] files;
            try
            {
                // Searches the whole tree, so a nested project's file can be picked up before the
                // one the target actually runs.
                files = Directory.GetFiles(workspaceRoot, pattern, SearchOption.AllDirectories);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // At most eight files per pattern, counted after build output is excluded.
            foreach (var file in files.Where(path => !IsBuildOutput(path)).Take(8))
            {
                yield return file;
            }
        }
    }

    /// <summary>
    /// Matches bin, obj or node_modules as a whole path segment with either separator.
    /// </summary>
    private static bool IsBuildOutput(string path)
        => Regex.IsMatch(path, @"[\\/](bin|obj|node_modules)[\\/]", RegexOptions.IgnoreCase);
}
