/*
 * Builds a summary of an indexed repository for investigation, and then answers questions about it
 * by area key. Build runs each static analysis step over the snapshot's file list: top-level
 * directories, languages, entry points and project files come from path matching alone. The
 * architecture areas it derives feed IdentifyHighValueFiles, so they must be computed first.
 * SelectAreasForObjective and GetCandidateFiles read only the stored Areas of a snapshot that
 * Build produced. The class holds no mutable state; its only fields are the static lookup sets.
 */
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.RepositoryAwareness;

public sealed class RepositoryInvestigationSnapshotBuilder : IRepositoryInvestigationSnapshotBuilder
{
    /// <summary>
    /// Matched against the bare file name from Path.GetFileName, ignoring case, so
    /// "src/Api/Program.cs" and "PROGRAM.CS" both count as entry points.
    /// </summary>
    private static readonly HashSet<string> EntryPointFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "program.cs", "startup.cs", "main.go", "index.ts", "index.js", "app.ts", "app.js", "main.ts", "main.js",
    };

    /// <summary>
    /// Holds both extensions and whole file names. DetectProjects tests the file name and then the
    /// extension against it, so ".csproj" matches by extension and "package.json" matches by full
    /// name.
    /// </summary>
    private static readonly HashSet<string> ProjectFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".csproj", ".fsproj", ".vbproj", ".sln", "package.json", "go.mod", "cargo.toml", "pom.xml", "build.gradle",
    };

    /// <summary>
    /// Areas are derived before high-value files because IdentifyHighValueFiles counts how many
    /// areas list each file. GeneratedAtUtc is the current clock time, so two builds of the same
    /// index differ in that field. TotalProjects counts every matched project or solution file, so
    /// one .sln plus two .csproj files gives 3.
    /// </summary>
    public RepositoryInvestigationSnapshot Build(RepositoryIndexSnapshot snapshot)
    {
        var files = snapshot.Files;
        var symbols = snapshot.Symbols;
        var edges = snapshot.Edges;

        var topLevelDirs = ExtractTopLevelDirectories(files);
        var languages = DetectLanguages(files);
        var entryPoints = DetectEntryPoints(files);
        var projects = DetectProjects(files);
        var areas = DeriveArchitectureAreas(files, symbols, edges);
        var highValue = IdentifyHighValueFiles(files, areas);

        return new RepositoryInvestigationSnapshot
        {
            RootPath = snapshot.RootPath,
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            TotalFiles = files.Count,
            TotalProjects = projects.Count,
            Languages = languages,
            TopLevelDirectories = topLevelDirs,
            EntryPoints = entryPoints,
            Areas = areas,
            HighValueFiles = highValue,
            Projects = projects,
        };
    }

    /// <summary>
    /// Ordering by Priority puts startup (1) first and tests (10) last.
    /// </summary>
    public IReadOnlyList<RepositoryArchitectureAreaSummary> SelectAreasForObjective(
        RepositoryInvestigationSnapshot snapshot, string? objective, InvestigationContract contract)
    {
        // With no derived areas, nothing can be selected, whatever the contract requires.
        if (snapshot.Areas.Count == 0)
            return Array.Empty<RepositoryArchitectureAreaSummary>();

        // If the contract specifies required evidence areas, use those
        var requiredAreas = contract.RequiredEvidenceAreas;
        // Required keys filter the areas rather than add to them. If none of the required keys
        // matches a derived area, the result is empty, not the full list.
        if (requiredAreas.Count > 0)
        {
            // Keys are compared ignoring case, so "Authentication" selects the "authentication"
            // area.
            var requiredSet = new HashSet<string>(requiredAreas, StringComparer.OrdinalIgnoreCase);
            return snapshot.Areas
                .Where(a => requiredSet.Contains(a.AreaKey))
                .OrderBy(a => a.Priority)
                .ToArray();
        }

        // Default: return all areas sorted by priority
        return snapshot.Areas.OrderBy(a => a.Priority).ToArray();
    }

    /// <summary>
    /// Looks up one area by key, ignoring case. It returns at most maxCount of its candidate paths,
    /// in the order the index listed the files. An unknown key gives an empty list, and a maxCount
    /// of zero or less also gives an empty list through Take.
    /// </summary>
    public IReadOnlyList<string> GetCandidateFiles(
        RepositoryInvestigationSnapshot snapshot, string areaKey, int maxCount = 8)
    {
        var area = snapshot.Areas.FirstOrDefault(a =>
            string.Equals(a.AreaKey, areaKey, StringComparison.OrdinalIgnoreCase));

        if (area is null)
            return Array.Empty<string>();

        return area.CandidateFiles.Take(maxCount).ToArray();
    }

    // ── Private analysis methods ───────────────────────────────────────

    private static IReadOnlyList<string> ExtractTopLevelDirectories(IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        // A case-insensitive set, so "Src/a.cs" and "src/b.cs" produce a single directory entry.
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // Backslashes are converted first so Windows-style paths split the same way. For
            // example, "src\Core\A.cs" becomes "src/Core/A.cs", the first '/' is at index 3, and
            // the entry is "src".
            var normalized = file.Path.Replace('\\', '/');
            var firstSegment = normalized.IndexOf('/');
            // Index -1 (a file at the root with no separator) and index 0 (a leading '/') both add
            // nothing, so only real leading directory names are kept.
            if (firstSegment > 0)
                dirs.Add(normalized.Substring(0, firstSegment));
        }
        return dirs.OrderBy(d => d).ToArray();
    }

    private static IReadOnlyList<string> DetectLanguages(IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        // Several extensions map to one label, such as ".yaml" and ".yml" to "YAML". The set below
        // collapses these duplicates.
        var extensionMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".cs", "C#" }, { ".ts", "TypeScript" }, { ".tsx", "TypeScript React" },
            { ".js", "JavaScript" }, { ".jsx", "JavaScript React" }, { ".py", "Python" },
            { ".java", "Java" }, { ".go", "Go" }, { ".rs", "Rust" }, { ".rb", "Ruby" },
            { ".php", "PHP" }, { ".cpp", "C++" }, { ".c", "C" }, { ".h", "C/C++ Header" },
            { ".hpp", "C++ Header" }, { ".css", "CSS" }, { ".scss", "SCSS" }, { ".html", "HTML" },
            { ".json", "JSON" }, { ".xml", "XML" }, { ".yaml", "YAML" }, { ".yml", "YAML" },
            { ".md", "Markdown" }, { ".sql", "SQL" }, { ".fs", "F#" }, { ".fsx", "F# Script" },
        };

        var languages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // A file without an extension yields an empty string, which is not in the map, so it
            // is skipped.
            var ext = Path.GetExtension(file.Path);
            if (extensionMap.TryGetValue(ext, out var lang))
                languages.Add(lang);
        }

        // Returns each detected language once, sorted by name. An empty file list gives an empty
        // array.
        return languages.OrderBy(l => l).ToArray();
    }

    private static IReadOnlyList<RepositoryEntryPointSummary> DetectEntryPoints(IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        var entryPoints = new List<RepositoryEntryPointSummary>();
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file.Path);
            if (!EntryPointFileNames.Contains(fileName))
                continue;

            // Lowercasing lets the switch match names that the case-insensitive set accepted in
            // any casing. Program.cs and Startup.cs are tagged "startup", main.* files "console",
            // and index.* and app.* files "web".
            var type = fileName.ToLowerInvariant() switch
            {
                "program.cs" => "startup",
                "startup.cs" => "startup",
                "main.go" => "console",
                "main.ts" => "console",
                "main.js" => "console",
                "index.ts" => "web",
                "index.js" => "web",
                "app.ts" => "web",
                "app.js" => "web",
                _ => "entry",
            };

            entryPoints.Add(new RepositoryEntryPointSummary
            {
                FilePath = file.Path,
                DisplayName = fileName,
                EntryPointType = type,
            });
        }

        return entryPoints;
    }

    private static IReadOnlyList<RepositoryProjectSummary> DetectProjects(IReadOnlyList<RepositoryIndexFileEntry> files)
    {
        var projects = new List<RepositoryProjectSummary>();
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file.Path);
            // The file name is tried first so that whole-name entries match. For example,
            // "web/package.json" matches by name, while "src/Api/Api.csproj" has the name
            // "Api.csproj", which is not in the set, and matches by its ".csproj" extension.
            if (!ProjectFileExtensions.Contains(fileName) && !ProjectFileExtensions.Contains(Path.GetExtension(file.Path)))
                continue;

            // ProjectName drops only the last extension, so "Api.csproj" gives "Api" and
            // "package.json" gives "package". No frameworks are read from the file.
            projects.Add(new RepositoryProjectSummary
            {
                ProjectPath = file.Path,
                ProjectName = Path.GetFileNameWithoutExtension(file.Path),
                TargetFrameworks = Array.Empty<string>(),
            });
        }

        return projects;
    }

    private static IReadOnlyList<RepositoryArchitectureAreaSummary> DeriveArchitectureAreas(
        IReadOnlyList<RepositoryIndexFileEntry> files,
        IReadOnlyList<RepositoryGraphSymbolEntry> symbols,
        IReadOnlyList<RepositoryGraphEdgeEntry> edges)
    {
        // Each area is detected by case-insensitive substring tests on the whole path, and one
        // area also tests imports. A file can therefore fall into several areas:
        // "src/Auth/AuthService.cs" matches both authentication ("Auth") and service_domain
        // ("Service"). An area is added only when at least one file matches, so repositories can
        // yield anywhere from zero to seven areas.
        var areas = new List<RepositoryArchitectureAreaSummary>();
        var allFiles = files.ToArray();

        // 1. Startup & Middleware
        var startupFiles = allFiles.Where(f =>
            f.Path.EndsWith("Program.cs", StringComparison.OrdinalIgnoreCase) ||
            f.Path.EndsWith("Startup.cs", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("/middleware/", StringComparison.OrdinalIgnoreCase)).ToArray();
        // HasEntryPoint is true only when a Program.cs is among the matches. Startup.cs or
        // middleware files alone leave it false.
        if (startupFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "startup",
                DisplayName = "Startup & Middleware",
                Priority = 1,
                CandidateFiles = startupFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "Service registration", "Middleware pipeline", "Host configuration" },
                CoverageSignals = new[] { "WebApplication", "IHostBuilder", "Startup", "Middleware" },
                HasEntryPoint = startupFiles.Any(f => f.Path.EndsWith("Program.cs", StringComparison.OrdinalIgnoreCase)),
                Reason = "Detected entry point or middleware files"
            });
        }

        // 2. Configuration
        var configFiles = allFiles.Where(f =>
            f.Path.Contains("Config", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Settings", StringComparison.OrdinalIgnoreCase) ||
            f.Path.EndsWith("appsettings.json", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (configFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "configuration",
                DisplayName = "Configuration",
                Priority = 2,
                CandidateFiles = configFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "Configuration binding", "Options pattern", "Environment settings" },
                CoverageSignals = new[] { "IConfiguration", "IOptions", "ConfigurationBuilder", "appsettings" },
                HasEntryPoint = false,
                Reason = "Detected configuration or settings files"
            });
        }

        // 3. Authentication & Authorization
        var authFiles = allFiles.Where(f =>
            f.Path.Contains("Auth", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Identity", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Jwt", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Login", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("SignIn", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Permission", StringComparison.OrdinalIgnoreCase) ||
            f.Imports.Any(i => i.Contains("Identity", StringComparison.OrdinalIgnoreCase) ||
                              i.Contains("Authentication", StringComparison.OrdinalIgnoreCase) ||
                              i.Contains("JwtBearer", StringComparison.OrdinalIgnoreCase) ||
                              i.Contains("Authorization", StringComparison.OrdinalIgnoreCase))).ToArray();
        if (authFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "authentication",
                DisplayName = "Authentication & Authorization",
                Priority = 3,
                CandidateFiles = authFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "JWT validation", "Identity configuration", "Authorization policies", "Login/logout flow" },
                CoverageSignals = new[] { "JwtBearer", "AddAuthentication", "AddAuthorization", "Identity", "UserManager", "SignInManager" },
                HasEntryPoint = false,
                Reason = "Detected authentication, identity, or authorization files"
            });
        }

        // 4. Controllers / API
        var apiFiles = allFiles.Where(f =>
            f.Path.Contains("Controller", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("/api/", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Endpoint", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Route", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (apiFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "controller_api",
                DisplayName = "Controllers & API",
                Priority = 4,
                CandidateFiles = apiFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "API endpoints", "Route definitions", "Request/response models", "Validation" },
                CoverageSignals = new[] { "Controller", "ApiController", "Route", "HttpGet", "HttpPost", "IActionResult" },
                HasEntryPoint = false,
                Reason = "Detected controller, API, or endpoint files"
            });
        }

        // 5. Services / Domain Logic
        var serviceFiles = allFiles.Where(f =>
            f.Path.Contains("Service", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Domain", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("/Core/", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Business", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Logic", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (serviceFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "service_domain",
                DisplayName = "Services & Domain Logic",
                Priority = 5,
                CandidateFiles = serviceFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "Business logic", "Domain models", "Service interfaces", "Dependency injection" },
                CoverageSignals = new[] { "Service", "Domain", "IService", "Repository pattern", "Factory" },
                HasEntryPoint = false,
                Reason = "Detected service, domain, or business logic files"
            });
        }

        // 6. Persistence / Infrastructure
        var persistenceFiles = allFiles.Where(f =>
            f.Path.Contains("Repository", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Infrastructure", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("/Data/", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Database", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("DbContext", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Entity", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Migration", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Persistence", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("EfCore", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Dapper", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("NoSql", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("MongoDb", StringComparison.OrdinalIgnoreCase) ||
            f.Path.Contains("Sql", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (persistenceFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "infrastructure",
                DisplayName = "Persistence & Infrastructure",
                Priority = 6,
                CandidateFiles = persistenceFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "Database context", "Repository implementations", "Entity configurations", "Migrations" },
                CoverageSignals = new[] { "DbContext", "Repository", "Entity", "Migration", "ConnectionString", "DbSet" },
                HasEntryPoint = false,
                Reason = "Detected persistence, infrastructure, or data access files"
            });
        }

        // 7. Tests
        var testFiles = allFiles.Where(f =>
            f.Path.Contains("Test", StringComparison.OrdinalIgnoreCase) &&
            !f.Path.Contains("Controller", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (testFiles.Length > 0)
        {
            areas.Add(new RepositoryArchitectureAreaSummary
            {
                AreaKey = "tests",
                DisplayName = "Tests",
                Priority = 10,
                CandidateFiles = testFiles.Select(f => f.Path).ToArray(),
                EvidenceHints = new[] { "Test cases", "Test fixtures", "Assertions", "Mock setup" },
                CoverageSignals = new[] { "Test", "Fact", "Theory", "Should", "Assert", "Mock" },
                HasEntryPoint = false,
                Reason = "Detected test files"
            });
        }

        // Areas were appended in ascending priority already. The sort keeps callers correct if a
        // new area is inserted out of order.
        return areas.OrderBy(a => a.Priority).ToArray();
    }

    private static IReadOnlyList<string> IdentifyHighValueFiles(
        IReadOnlyList<RepositoryIndexFileEntry> files,
        IReadOnlyList<RepositoryArchitectureAreaSummary> areas)
    {
        // Build a frequency map of candidate files across all areas
        var frequency = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var area in areas)
        {
            foreach (var file in area.CandidateFiles)
            {
                // TryGetValue leaves count at 0 for a path seen for the first time, so the first
                // sighting stores 1.
                frequency.TryGetValue(file, out var count);
                frequency[file] = count + 1;
            }
        }

        // High-value = files appearing in 2+ areas
        var highValue = frequency
            .Where(kvp => kvp.Value > 1)
            .Select(kvp => kvp.Key)
            .ToList();

        // Also add any file with many symbols or imports
        var topSymbolFiles = files
            .Where(f => f.Symbols.Count >= 5 || f.Imports.Count >= 10)
            .Select(f => f.Path)
            .Where(p => !highValue.Contains(p, StringComparer.OrdinalIgnoreCase))
            .Take(10);

        highValue.AddRange(topSymbolFiles);

        // Distinct ignores case, so the same path in different casing appears once, with its first
        // occurrence kept.
        return highValue.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
