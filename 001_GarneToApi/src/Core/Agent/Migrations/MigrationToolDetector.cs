namespace GarneTo.Api.Core.Agent.Migrations;

/// <summary>Detects which database migration tool a workspace uses.</summary>
public static class MigrationToolDetector
{
    /// <summary>Detects the migration tool a workspace uses from well-known markers: a project
    /// file, a distinctive config, or a dependency in <c>package.json</c>. Keyed off whole file names,
    /// never a regex over paths. Returns Unknown when nothing matches.</summary>
    public static MigrationTool Detect(string? workspaceRoot)
    {
        // Missing or blank roots give Unknown without touching the disk.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot)) return MigrationTool.Unknown;
        // Case-insensitive, so "RAKEFILE" and "rakefile" both count as "Rakefile".
        var presentFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var marker in EnumerateMarkers(workspaceRoot)) presentFiles.Add(marker);
        string? packageJson = null;
        var pkg = Path.Combine(workspaceRoot, "package.json");
        // An unreadable package.json is treated as absent, not as an error.
        if (File.Exists(pkg)) { try { packageJson = File.ReadAllText(pkg); } catch { } }
        return Detect(presentFiles, packageJson);
    }

    /// <summary>Pure detection given the set of files present and optional package.json content.</summary>
    public static MigrationTool Detect(ISet<string> presentFiles, string? packageJsonContent)
    {
        // Distinctive, definitive markers.
        if (presentFiles.Contains("schema.prisma")) return MigrationTool.Prisma;
        // Order is priority: file markers beat package.json, and EF Core comes last, so a mixed
        // repo with a schema.prisma and a .csproj reports Prisma.
        if (presentFiles.Contains("alembic.ini")) return MigrationTool.Alembic;
        if (presentFiles.Contains("knexfile.js") || presentFiles.Contains("knexfile.ts") || presentFiles.Contains("knexfile.cjs")) return MigrationTool.Knex;
        if (presentFiles.Contains("liquibase.properties")) return MigrationTool.Liquibase;
        if (presentFiles.Contains("flyway.conf") || presentFiles.Contains("flyway.toml")) return MigrationTool.Flyway;
        // Only the file name is checked, so any root or first-level-folder file named "artisan"
        // selects Laravel.
        if (presentFiles.Contains("artisan")) return MigrationTool.Laravel;
        if (presentFiles.Contains("manage.py")) return MigrationTool.Django;
        // "bin/rails" and "config/database.yml" match only because EnumerateMarkers prefixes files
        // from those folders.
        if (presentFiles.Contains("Rakefile") || presentFiles.Contains("bin/rails") || presentFiles.Contains("config/database.yml")) return MigrationTool.Rails;

        // Dependencies in package.json.
        if (!string.IsNullOrWhiteSpace(packageJsonContent))
        {
            // Any quoted key followed by a colon matches, not just dependency keys, so a script
            // named "knex" also counts.
            if (HasDependency(packageJsonContent!, "prisma") || HasDependency(packageJsonContent!, "@prisma/client")) return MigrationTool.Prisma;
            if (HasDependency(packageJsonContent!, "typeorm")) return MigrationTool.TypeOrm;
            if (HasDependency(packageJsonContent!, "sequelize")) return MigrationTool.Sequelize;
            if (HasDependency(packageJsonContent!, "knex")) return MigrationTool.Knex;
        }

        // A .NET project or solution file implies EF Core.
        if (presentFiles.Any(f => f.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)))
            return MigrationTool.EfCore;

        // Also reached with no files and no package.json.
        return MigrationTool.Unknown;
    }

    /// <summary>True when <paramref name="packageJson"/> declares a key named <paramref name="name"/>.
    /// A targeted string match on the quoted key.</summary>
    private static bool HasDependency(string packageJson, string name)
        => System.Text.RegularExpressions.Regex.IsMatch(packageJson, "\"" + System.Text.RegularExpressions.Regex.Escape(name) + "\"\\s*:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Gathers file names that act as migration markers, scanning the root, the first level of
    /// a few well-known config folders, and project files one level down (never the whole tree — that
    /// would pull node_modules). Files in the config and bin folders are prefixed with their folder.</summary>
    private static IEnumerable<string> EnumerateMarkers(string workspaceRoot)
    {
        // Only root-level files in this loop; prisma and db files are added unprefixed, so
        // "prisma/schema.prisma" shows up as "schema.prisma".
        foreach (var file in SafeFiles(workspaceRoot)) yield return Path.GetFileName(file);
        foreach (var (dir, prefixed) in new[] { ("prisma", false), ("config", true), ("bin", true), ("db", false) })
        {
            var sub = Path.Combine(workspaceRoot, dir);
            if (!Directory.Exists(sub)) continue;
            foreach (var file in SafeFiles(sub)) { var name = Path.GetFileName(file); yield return prefixed ? dir + "/" + name : name; }
        }
        // One level down, only project and solution files are taken, from folders that are not
        // hidden, node_modules, bin or obj.
        foreach (var dir in SafeDirs(workspaceRoot))
            foreach (var file in SafeFiles(dir))
            {
                var n = Path.GetFileName(file);
                if (n.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)) yield return n;
            }
    }
    /// <summary>
    /// Enumeration is lazy, so errors raised while iterating rather than at the call are not caught
    /// here.
    /// </summary>
    private static IEnumerable<string> SafeFiles(string dir) { try { return Directory.EnumerateFiles(dir); } catch { return Array.Empty<string>(); } }
    private static IEnumerable<string> SafeDirs(string dir) { try { return Directory.EnumerateDirectories(dir).Where(d => { var n = Path.GetFileName(d); return !n.StartsWith('.') && n is not ("node_modules" or "bin" or "obj"); }); } catch { return Array.Empty<string>(); } }
}
