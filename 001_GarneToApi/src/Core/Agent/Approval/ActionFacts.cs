using Microsoft.Data.Sqlite;
using Npgsql;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Path = System.IO.Path;

namespace GarneTo.Api.Core.Agent.Approval;

/// <summary>
/// Builds the pure, serializable facts about a proposed action from a tool call a model
/// wants to make. The approval decision is made from these facts alone, so the user sees
/// exactly what the decision was made on.
/// </summary>
public static class ActionFacts
{
    private static readonly string[] PathArgumentNames =
        ["path", "directory", "targetPath", "savePath", "file"];

    /// <summary>
    /// Derives the facts for one tool call: which safety categories it carries, their
    /// scope, whether the affected target is sensitive, and the overall risk.
    /// </summary>
    public static ActionRequest From(
        string actionId,
        string taskId,
        string? conversationId,
        AgentToolDeclaration declaration,
        JsonElement arguments,
        string? workspaceRoot,
        string? rationale)
    {
        // Path arguments are read in PathArgumentNames order; every present one is checked for
        // scope below, and any path outside the workspace sets the scope.
        var pathTargets = ReadStringArguments(arguments, PathArgumentNames);
        var sensitive = pathTargets.Any(IsSensitivePath);

        // The model labels a shell command safe or not in the command's arguments. When absent a
        // command is held for the user, so this is null rather than false for every other tool.
        bool? modelDeclaredSafe =
            declaration.Categories.Contains(ActionCategory.RunCommand)
                ? ReadBoolean(arguments, "requires_approval") == false
                : null;

        DataLocation? dataLocation = declaration.Tool.Equals(
            "query_data",
            StringComparison.OrdinalIgnoreCase)
            ? ResolveDataLocation(workspaceRoot)
            : null;
        var parts = declaration.Categories.Select(category => new ActionPart(
            category,
            pathTargets.Select(path => (string?)path).DefaultIfEmpty()
                .Select(path => ScopeOf(category, declaration, path, workspaceRoot, dataLocation))
                .FirstOrDefault(scope => scope != ActionScope.Workspace, ActionScope.Workspace)))
            .ToArray();

        var targets = BuildTargets(declaration, arguments, pathTargets, dataLocation);
        var risk = RiskOf(parts, sensitive, declaration.Irreversible, modelDeclaredSafe);

        return new ActionRequest
        {
            ActionId = actionId,
            TaskId = taskId,
            ConversationId = conversationId,
            Tool = declaration.Tool,
            Parts = parts,
            Targets = targets,
            Sensitive = sensitive,
            ModelDeclaredSafe = modelDeclaredSafe,
            Irreversible = declaration.Irreversible,
            Risk = risk,
            Rationale = rationale,
            Preview = BuildPreview(declaration, arguments)
        };
    }

    /// <summary>
    /// Identifies paths the approval layer treats as secrets or secret stores. A write to
    /// such a path is always high risk.
    /// </summary>
    public static bool IsSensitivePath(string path)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\\secrets\\a.txt" and
        // "/secrets/a.txt" both split to ["secrets", "a.txt"].
        var normalized = path.Replace('\\', '/').TrimStart('/');
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A path of only slashes splits to nothing; the normalized empty string then stands as the
        // single segment so segments[^1] exists.
        if (segments.Length == 0)
        {
            segments = [normalized];
        }

        var fileName = segments[^1].ToLowerInvariant();
        // File-name checks use the lowercased name with ordinal comparison, so ".ENV.local" and
        // "MySecrets.json" both match.
        var sensitiveFileName =
            fileName.StartsWith(".env", StringComparison.Ordinal) ||
            fileName.StartsWith(".secret", StringComparison.Ordinal) ||
            fileName.Contains("appsettings", StringComparison.Ordinal) ||
            fileName.Contains("secrets", StringComparison.Ordinal) ||
            fileName.Contains("credentials", StringComparison.Ordinal) ||
            fileName.Contains("connectionstring", StringComparison.Ordinal) ||
            fileName.EndsWith(".key", StringComparison.Ordinal) ||
            fileName.EndsWith(".pem", StringComparison.Ordinal) ||
            fileName.EndsWith(".pfx", StringComparison.Ordinal) ||
            fileName.EndsWith(".cert", StringComparison.Ordinal) ||
            fileName.EndsWith(".keystore", StringComparison.Ordinal) ||
            fileName is "web.config" or "app.config";
        if (sensitiveFileName)
        {
            return true;
        }

        // A directory named secrets, credentials, keys or certificates anywhere in the path makes
        // every file under it sensitive, including the last segment itself.
        return segments.Any(segment =>
            segment.Equals("secrets", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("credentials", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("keys", StringComparison.OrdinalIgnoreCase) ||
            segment.Equals("certificates", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Risk grows with irreversibility, sensitivity, access beyond the workspace, and
    /// command execution the model did not declare safe. Low is bounded workspace work;
    /// Medium is the default ask; High can only ever be approved once.
    /// </summary>
    public static ActionRisk RiskOf(
        IReadOnlyList<ActionPart> parts,
        bool sensitive,
        bool irreversible,
        bool? modelDeclaredSafe)
    {
        var touchesOutsideWorkspace = parts.Any(part =>
            part.Category == ActionCategory.WriteFile
            && part.Scope == ActionScope.OutsideWorkspace);

        // A sensitive path raises to High only when the action writes; a sensitive read stays
        // Medium.
        if (irreversible || touchesOutsideWorkspace
            || (sensitive && parts.Any(part => part.Category == ActionCategory.WriteFile)))
        {
            return ActionRisk.High;
        }

        // A command part is Medium unless the model explicitly declared it safe; null counts as
        // not safe.
        var nonWorkspaceCommandRisk = parts.Any(part =>
            part.Category is ActionCategory.RunCommand
            && modelDeclaredSafe != true);
        var nonWorkspaceOrSensitive = sensitive
            || parts.Any(part => part.Scope is ActionScope.OutsideWorkspace or ActionScope.External)
            || nonWorkspaceCommandRisk;

        return nonWorkspaceOrSensitive ? ActionRisk.Medium : ActionRisk.Low;
    }

    private static ActionScope ScopeOf(
        ActionCategory category,
        AgentToolDeclaration declaration,
        string? path,
        string? workspaceRoot,
        DataLocation? dataLocation)
    {
        var tool = declaration.Tool;
        // These categories never reach a path check: their scope is External whatever the
        // arguments say.
        if (category is ActionCategory.Network or ActionCategory.Mcp
            or ActionCategory.Deploy or ActionCategory.Other)
        {
            return ActionScope.External;
        }

        // Checked before the Git and command rules, so any category on query_data takes its scope
        // from the database location.
        if (tool.Equals("query_data", StringComparison.OrdinalIgnoreCase))
        {
            // The query goes to wherever this project's database is configured to point: a
            // loopback host is the user's own workspace database, any other host is External.
            return dataLocation?.Scope ?? ActionScope.External;
        }

        if (category == ActionCategory.Git)
        {
            // git_push is the one Git operation that leaves this machine.
            return tool.Equals("git_push", StringComparison.OrdinalIgnoreCase)
                ? ActionScope.External
                : ActionScope.Workspace;
        }

        if (category == ActionCategory.RunCommand)
        {
            return ActionScope.Workspace;
        }

        // A workspace-bounded tool is known to act inside the validated workspace even
        // when the model omits an optional finer path: the preview path is Workspace,
        // not an assumed outside location.
        if (declaration.WorkspaceBounded && string.IsNullOrWhiteSpace(path))
        {
            return ActionScope.Workspace;
        }

        return ResolvePathScope(workspaceRoot, path);
    }

    /// <summary>
    /// Resolves a path to Workspace when it is at or below the workspace root, or
    /// OutsideWorkspace otherwise (including a missing workspace or relative escape).
    /// Absolute paths keep their drive; relative paths join the workspace root.
    /// </summary>
    private static ActionScope ResolvePathScope(string? workspaceRoot, string? path)
    {
        // No path or no workspace root cannot be proven inside, so it resolves to
        // OutsideWorkspace.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return ActionScope.OutsideWorkspace;
        }

        try
        {
            var workspace = Path.GetFullPath(workspaceRoot);
            var normalized = path.Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
            // A relative path is joined to the workspace before normalizing, so "../x" resolves
            // above the root and is OutsideWorkspace.
            var absolute = Path.IsPathRooted(normalized)
                ? Path.GetFullPath(normalized)
                : Path.GetFullPath(Path.Combine(workspace, normalized));
            return IsUnderRoot(workspace, absolute) ? ActionScope.Workspace : ActionScope.OutsideWorkspace;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return ActionScope.OutsideWorkspace;
        }
    }

    private static bool IsUnderRoot(string root, string path)
    {
        // The trailing separator keeps "/work" from matching "/work2"; the equality branch lets
        // the root itself count as inside. Comparison ignores case on every platform.
        var separator = EnsureTrailingSeparator(Path.GetFullPath(root));
        var fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(separator, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(
                   fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                   separator.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                   StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureTrailingSeparator(string path) =>
        path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;

    private static IReadOnlyList<string> BuildTargets(
        AgentToolDeclaration declaration,
        JsonElement arguments,
        IReadOnlyList<string> paths,
        DataLocation? dataLocation)
    {
        if (declaration.Tool.Equals("query_data", StringComparison.OrdinalIgnoreCase))
        {
            // A query's target is only its database location; path and command arguments are not
            // listed.
            return dataLocation is null ? [] : [dataLocation.DisplayTarget];
        }

        var targets = new List<string>(paths);
        AddIfPresent(arguments, "command", targets);
        AddIfPresent(arguments, "url", targets);
        AddIfPresent(arguments, "server", targets);
        AddIfPresent(arguments, "tool", targets);
        // Duplicates are dropped ignoring case, so a path repeated under two argument names
        // appears once.
        return targets.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static ActionPreview? BuildPreview(AgentToolDeclaration declaration, JsonElement arguments)
    {
        var command = ReadString(arguments, "command");
        var url = ReadString(arguments, "url");
        // A diff argument takes precedence over a patch argument.
        var diff = ReadString(arguments, "diff") ?? ReadString(arguments, "patch");
        if (command is null && url is null && diff is null)
        {
            return null;
        }

        return new ActionPreview(diff, command, url);
    }

    /// <summary>
    /// A query_data read's target is where the workspace's configured database
    /// actually is — loopback (local) or remote — derived from the same connection
    /// string the runner will use, so what is prompted for is what runs.
    /// Unresolvable settings yield no location, which the scope treats as External.
    /// </summary>
    private static DataLocation? ResolveDataLocation(string? workspaceRoot)
    {
        var (kind, connectionString) =
            GarneTo.Api.Core.Agent.Tools.Data.WorkspaceDataSource.Discover(workspaceRoot);
        // No discovered connection string yields no location, which ScopeOf treats as External.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            return kind switch
            {
                GarneTo.Api.Core.Agent.Tools.Data.DataProvider.Sqlite => ResolveSqlite(connectionString),
                GarneTo.Api.Core.Agent.Tools.Data.DataProvider.Postgres => ResolvePostgres(connectionString),
                GarneTo.Api.Core.Agent.Tools.Data.DataProvider.SqlServer => ResolveSqlServer(connectionString),
                _ => null
            };
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            // A malformed connection string in the project's own settings — the read will
            // fail the same way at execution.
            return null;
        }
    }

    private static DataLocation ResolveSqlite(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString);
        var source = builder.DataSource;
        // A SQLite database is a local file, so it is always Workspace scope; the target
        // only has to be legible.
        var target = string.IsNullOrWhiteSpace(source)
            ? "SQLite database"
            : "SQLite:" + Path.GetFileName(source);
        return new DataLocation(ActionScope.Workspace, target);
    }

    private static DataLocation ResolvePostgres(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var host = builder.Host;
        return new DataLocation(
            IsLoopback(host) ? ActionScope.Workspace : ActionScope.External,
            "Postgres:" + host);
    }

    private static DataLocation ResolveSqlServer(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // Data Source is preferred over Server when both keys are present; neither gives an empty
        // host, which is not loopback.
        var host = ReadConnectionValue(builder, "Data Source")
            ?? ReadConnectionValue(builder, "Server")
            ?? string.Empty;
        return new DataLocation(
            IsLoopback(host) ? ActionScope.Workspace : ActionScope.External,
            "SqlServer:" + host);
    }

    private static string? ReadConnectionValue(DbConnectionStringBuilder builder, string name) =>
        builder.TryGetValue(name, out var value) ? Convert.ToString(value) : null;

    /// <summary>
    /// The spellings that mean this machine, for a database server.
    /// </summary>
    private static bool IsLoopback(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Brackets are removed so an IPv6 host such as "[::1]" matches; other loopback addresses
        // are not listed and count as remote.
        var value = host.Trim().Trim('[', ']');
        return value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || value.Equals("127.0.0.1", StringComparison.Ordinal)
            || value.Equals("::1", StringComparison.Ordinal)
            || value.Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || value.Equals(".", StringComparison.Ordinal);
    }

    private static IReadOnlyList<string> ReadStringArguments(JsonElement arguments, IEnumerable<string> names) =>
        names.Select(name => ReadString(arguments, name)).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).ToArray();

    private static string? ReadString(JsonElement arguments, string name)
    {
        if (arguments.ValueKind != JsonValueKind.Object ||
            !arguments.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static bool? ReadBoolean(JsonElement arguments, string name) =>
        arguments.ValueKind == JsonValueKind.Object &&
        arguments.TryGetProperty(name, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    private static void AddIfPresent(
        JsonElement arguments, string name, ICollection<string> targets)
    {
        var value = ReadString(arguments, name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            targets.Add(value);
        }
    }

    private sealed record DataLocation(ActionScope Scope, string DisplayTarget);
}
