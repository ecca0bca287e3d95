using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Stops a generated multi-project build from leaving one project pointed at a PostgreSQL database whose password was
/// never supplied.
///
/// The generated code calls UseNpgsql with a connection string whose password is a placeholder. This guard rewrites
/// that call so the provider is chosen from configuration, adds a Database section to the settings files with SQLite
/// as the default, and adds the EF Core SQLite package next to the Npgsql one. SQLite reads from a file, so it needs
/// no server, no credential and no setup.
///
/// THE PLACEHOLDER IS DELIBERATELY FATAL
/// The Postgres branch reads the connection string from configuration and throws at start-up when it still contains
/// <see cref="PasswordPlaceholder"/>. Silently falling back to SQLite would let the app look healthy while writing
/// nowhere near the database the developer asked for. Crash rather than guess, and say exactly what to change.
/// </summary>
public static class ScaffoldDatabaseProviderGuard
{
    /// <summary>The value written in place of a password in generated connection strings.</summary>
    public const string PasswordPlaceholder = "<YOUR-POSTGRES-PASSWORD>";

    private const string ProviderKey = "Database:Provider";

    /// <summary>
    /// Returns the edits that make the set runnable with no secrets configured, keyed by relative path. Empty when
    /// the set does not use Npgsql at all (nothing to do), has already been switched (idempotent), or yields fewer
    /// than two edits.
    /// </summary>
    public static IReadOnlyList<ScaffoldFileEdit> EnsureRunnableWithoutCredentials(
        IReadOnlyList<ScaffoldFileSnapshot> files)
    {
        if (files is null || files.Count == 0)
        {
            // Null and empty input both end here, before any file content is read.
            return Array.Empty<ScaffoldFileEdit>();
        }

        // The file that calls UseNpgsql, wherever the design put the DbContext.
        var postgres = files.FirstOrDefault(file => UsesNpgsql(file.Content));
        if (postgres is null)
        {
            // No Npgsql anywhere: database-free design, or already on SQLite. Nothing for this guard to do.
            return Array.Empty<ScaffoldFileEdit>();
        }

        // Idempotent: if anything in the set already has a provider switch, a repair pass already happened and a
        // second one must not stack a second helper or a second section.
        if (files.Any(file => (file.Content ?? string.Empty).Contains(ProviderKey, StringComparison.Ordinal)))
        {
            // An existing Database:Provider anywhere is taken as proof of an earlier pass, even
            // when it sits in a file this guard never edits.
            return Array.Empty<ScaffoldFileEdit>();
        }

        // Edits accumulate in order: the code file first, then settings files, then project files.
        var edits = new List<ScaffoldFileEdit>();

        var switched = SwitchProviderOnConfiguration(postgres.Content);
        // A null result means no call matched the pattern, so the code file is left alone while
        // settings and projects may still be edited.
        if (switched is not null)
        {
            edits.Add(new ScaffoldFileEdit(postgres.RelativePath, switched));
        }

        // The Database section is what the provider switch reads, and where someone who does want Postgres finds
        // the switch.
        foreach (var settings in files.Where(file => IsAppSettings(file.RelativePath)))
        {
            // Every settings file gets the same database name, taken from the first file that
            // names one.
            var updated = AddDatabaseSection(settings.Content ?? string.Empty, DatabaseNameFrom(files));
            if (updated is not null)
            {
                edits.Add(new ScaffoldFileEdit(settings.RelativePath, updated));
            }
        }

        // EF Core's SQLite provider ships as its own package, so each project that references Npgsql gets it too.
        foreach (var project in files.Where(file => file.RelativePath.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)))
        {
            var updated = AddSqlitePackage(project.Content ?? string.Empty);
            if (updated is not null)
            {
                edits.Add(new ScaffoldFileEdit(project.RelativePath, updated));
            }
        }

        // Fewer than two edits means the set could not be switched coherently, for example
        // settings changed with no provider switch, so nothing is returned rather than a partial
        // repair.
        return edits.Count >= 2 ? edits : Array.Empty<ScaffoldFileEdit>();
    }

    /// <summary>Plain-language note saying what the app did not get and how to ask for it.</summary>
    public static string DescribeSwitch(string settingsPath)
    {
        return "The app runs on SQLite with seeded data, so it works right now with no database " +
               "setup. To use PostgreSQL instead: open '" + settingsPath + "', put your password in " +
               "the Database:ConnectionStrings:Postgres line (it currently reads " + PasswordPlaceholder +
               "), and set Database:Provider to \"Postgres\". The app refuses to start on a placeholder " +
               "password rather than quietly falling back, so you always know which database you are on.";
    }

    private static bool UsesNpgsql(string content)
    {
        return !string.IsNullOrWhiteSpace(content) &&
               content.Contains("UseNpgsql", StringComparison.Ordinal);
    }

    private static bool IsAppSettings(string path)
    {
        // Backslashes are turned into forward slashes first, so Windows-style relative paths still
        // yield a bare file name.
        var name = Path.GetFileName(path.Replace('\\', '/'));
        return name.Equals("appsettings.json", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("appsettings.Development.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the UseNpgsql call with one that chooses the provider from configuration, and appends the helper
    /// that implements it.
    /// </summary>
    private static string? SwitchProviderOnConfiguration(string content)
    {
        // The pattern allows one level of nested parentheses inside the call's arguments.
        var match = Regex.Match(
            content,
            @"\.UseNpgsql\((?:[^()]|\([^()]*\))*\)",
            RegexOptions.None,
            TimeSpan.FromSeconds(2));
        if (!match.Success)
        {
            return null;
        }

        // The whole method call, from the leading dot, is replaced.
        var updated = content.Remove(match.Index, match.Length).Insert(match.Index, ".UseDatabaseFromConfiguration(builder.Configuration)".Trim());

        // Without the call the helper would be appended for nothing.
        if (!updated.Contains("UseDatabaseFromConfiguration", StringComparison.Ordinal))
        {
            // Only reachable if the insertion failed, since the replacement text always contains
            // the name.
            return null;
        }

        return AppendHelper(updated);
    }

    private static string AppendHelper(string content)
    {
        // Guards against appending a second copy of the helper class when the file already carries
        // one.
        if (content.Contains("static class ScaffoldDatabaseConfiguration", StringComparison.Ordinal))
        {
            return content;
        }

        const string helper = @"

/// <summary>
/// Chooses the database from configuration. SQLite is the default so the app runs with no setup; set
/// Database:Provider to ""Postgres"" once a password is in Database:ConnectionStrings:Postgres.
/// </summary>
public static class ScaffoldDatabaseConfiguration
{
    public static Microsoft.EntityFrameworkCore.DbContextOptionsBuilder UseDatabaseFromConfiguration(
        this Microsoft.EntityFrameworkCore.DbContextOptionsBuilder options,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var provider = configuration[""Database:Provider""] ?? ""Sqlite"";
        if (string.Equals(provider, ""Postgres"", System.StringComparison.OrdinalIgnoreCase))
        {
            var postgres = configuration[""Database:ConnectionStrings:Postgres""] ?? string.Empty;
            if (postgres.Contains(""<YOUR-POSTGRES-PASSWORD>"", System.StringComparison.Ordinal))
            {
                // Deliberately fatal. Falling back to SQLite here would let the app look healthy while
                // writing nowhere near the database the developer asked for.
                throw new System.InvalidOperationException(
                    ""Database:Provider is \""Postgres\"" but the password is still the placeholder ""
                    + ""<YOUR-POSTGRES-PASSWORD> in appsettings.json. Put your password there, or set ""
                    + ""Database:Provider back to \""Sqlite\"" to run on the bundled database."");
            }

            return Microsoft.EntityFrameworkCore.NpgsqlDbContextOptionsBuilderExtensions.UseNpgsql(options, postgres);
        }

        var sqlite = configuration[""Database:ConnectionStrings:Sqlite""] ?? ""Data Source=app.db"";
        return Microsoft.EntityFrameworkCore.SqliteDbContextOptionsBuilderExtensions.UseSqlite(options, sqlite);
    }
}";

        // Trailing whitespace is removed first so the helper always follows exactly one blank
        // line.
        return content.TrimEnd() + helper;
    }

    /// <summary>
    /// Adds the Database section the provider switch reads, inserted before the last closing brace of the settings
    /// object.
    /// </summary>
    private static string? AddDatabaseSection(string content, string databaseName)
    {
        // Any password already written into the settings is replaced by the placeholder.
        content = Regex.Replace(
            content,
            @"Password=(?<value>[^"";]*)",
            "Password=" + PasswordPlaceholder,
            RegexOptions.None,
            TimeSpan.FromSeconds(2));

        var trimmed = content.TrimEnd();
        if (!trimmed.EndsWith('}'))
        {
            // A settings file that does not end in a closing brace is not an object this method
            // can extend, so it is left untouched.
            return null;
        }

        var section = "  \"Database\": {\r\n" +
                      "    \"//\": \"SQLite runs with no server and no password, so the app works as " +
                      "generated. Switch to PostgreSQL by setting Provider to \\\"Postgres\\\" AFTER " +
                      "putting your password in the Postgres line below.\",\r\n" +
                      "    \"Provider\": \"Sqlite\",\r\n" +
                      "    \"ConnectionStrings\": {\r\n" +
                      "      \"Sqlite\": \"Data Source=" + databaseName + ".db\",\r\n" +
                      "      \"Postgres\": \"Host=localhost;Port=5432;Database=" + databaseName +
                      ";Username=postgres;Password=" + PasswordPlaceholder + "\"\r\n" +
                      "    }\r\n" +
                      "  }";

        // Everything before the final brace; the section is spliced in there and the brace
        // re-added. For "{ \"A\": 1 }" the head is "{ \"A\": 1".
        var head = trimmed[..trimmed.LastIndexOf('}')].TrimEnd();

        // A comma only when the object already has members — appending one after a bare `{` would invalidate the
        // file.
        var separator = head.TrimEnd().EndsWith('{') ? Environment.NewLine : "," + Environment.NewLine;
        // The section lines use CRLF while the joins use Environment.NewLine, so line endings can
        // be mixed within the file.
        return head + separator + section + Environment.NewLine + "}" + Environment.NewLine;
    }

    private static string? AddSqlitePackage(string content)
    {
        if (content.Contains("Microsoft.EntityFrameworkCore.Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            // A project that already references the SQLite provider, in any casing, needs no
            // second reference.
            return null;
        }

        var match = Regex.Match(
            content,
            @"<PackageReference\s+Include=""Npgsql\.EntityFrameworkCore\.PostgreSQL""\s+Version=""(?<version>[^""]+)""\s*/>",
            RegexOptions.None,
            TimeSpan.FromSeconds(2));
        if (!match.Success)
        {
            // Only the self-closing form with Include before Version is recognised; other layouts
            // get no SQLite reference.
            return null;
        }

        // Same major as Npgsql.EntityFrameworkCore.PostgreSQL, which tracks the EF Core major it depends on.
        var version = match.Groups["version"].Value;
        // For "8.0.4" the major is "8", giving SQLite version "8.0.0"; a leading non-numeric part
        // is copied as it stands.
        var major = version.Split('.')[0];
        var insert = match.Value + "\r\n    <PackageReference Include=\"Microsoft.EntityFrameworkCore.Sqlite\" Version=\"" + major + ".0.0\" />";
        // The Npgsql reference is kept and the SQLite one is inserted right after it on its own
        // line.
        return content.Remove(match.Index, match.Length).Insert(match.Index, insert.Trim());
    }

    private static string DatabaseNameFrom(IReadOnlyList<ScaffoldFileSnapshot> files)
    {
        foreach (var file in files)
        {
            var match = Regex.Match(
                file.Content ?? string.Empty,
                @"Database=(?<name>[A-Za-z0-9_-]+)",
                RegexOptions.None,
                TimeSpan.FromSeconds(2));
            if (match.Success)
            {
                return match.Groups["name"].Value;
            }
        }

        // Used when no file carries a Database= name, giving app.db and a Postgres database named
        // app.
        return "app";
    }
}
