using Microsoft.Extensions.Logging;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// The runner's path rules and small report texts: which half of the app a file belongs to, how
/// created files are read back, and the sentences the run reports with.
/// </summary>
public sealed partial class IncrementalScaffoldRunner
{
    // Android packaging: syncing the Capacitor project is quick; the first APK build downloads
    // Gradle and can take many minutes.
    private static readonly TimeSpan AndroidSyncTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AndroidApkTimeout = TimeSpan.FromMinutes(20);

    /// <summary>The files the capacitor-android module ships; a stage may not rewrite them.</summary>
    private static readonly string[] ShippedAndroidFiles =
    [
        "capacitor.config.json",
        "capacitor.config.ts",
        "scripts/capacitor-android.mjs",
    ];

    /// <summary>Folders a workspace scan never walks into: installed packages, build output, tool state.</summary>
    private static readonly string[] DependencyScanExcludedDirs =
        ["node_modules", ".git", "dist", "build", "out", "bin", "obj", ".next", ".garneto", ".misato", "coverage", "android"];

    // A top-level folder that holds the API. Deeper down, "api" is usually the front end's own
    // client layer (src/api/), so only the first segment counts.
    private static readonly string[] BackendFolders = ["backend", "server", "api"];

    private static readonly string[] BackendExtensions = [".cs", ".csproj", ".sln", ".slnx", ".go", ".py", ".java"];

    private static readonly string[] BackendFileNames =
        ["go.mod", "go.sum", "requirements.txt", "pyproject.toml", "pom.xml", "global.json", "server.js", "server.ts", "server.mjs"];

    private static readonly string[] FrontendEntryNames =
        ["index.html", "main.jsx", "main.tsx", "main.js", "main.ts", "index.jsx", "index.tsx"];

    internal static string NormalizePath(string path)
    {
        var value = (path ?? string.Empty).Replace('\\', '/').Trim();
        while (value.StartsWith("./", StringComparison.Ordinal))
        {
            value = value[2..];
        }

        return value.TrimStart('/');
    }

    private static string FileNameOf(string path)
    {
        var normalized = NormalizePath(path);
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    private static bool IsDockerfile(string path)
    {
        var name = FileNameOf(path);
        return name.Equals("Dockerfile", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Dockerfile.", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".dockerfile", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsComposeFile(string path)
    {
        var name = FileNameOf(path).ToLowerInvariant();
        return name is "docker-compose.yml" or "docker-compose.yaml" or "compose.yml" or "compose.yaml";
    }

    /// <summary>
    /// A file that runs or configures the API rather than the browser app: .NET, Go, Python or
    /// Java sources and projects, their settings, a Node server entry, or anything under a
    /// top-level backend/server/api folder.
    /// </summary>
    internal static bool IsBackendServerFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = NormalizePath(path);
        var name = FileNameOf(normalized);
        var folders = normalized.Split('/')[..^1];
        return BackendExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            || BackendFileNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || name.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)
            || (folders.Length > 0 && BackendFolders.Contains(folders[0], StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The created files one half of the app owns. A join spans both halves, and a general or
    /// shared stage covers the whole tree, so those get everything.
    /// </summary>
    internal static List<string> ScopeToHalf(
        IReadOnlyCollection<string> created,
        ScaffoldStageComponent component,
        ScaffoldStageKind kind)
    {
        if (kind == ScaffoldStageKind.Join || component is ScaffoldStageComponent.General or ScaffoldStageComponent.Shared)
        {
            return created.ToList();
        }

        var backend = component == ScaffoldStageComponent.Backend;
        return created.Where(path => IsBackendServerFile(path) == backend).ToList();
    }

    /// <summary>A frontend-only app, or a frontend stage, has no use for server files.</summary>
    internal static bool BuildsFrontendOnly(bool frontendOnly, ScaffoldStageComponent component, ScaffoldStageKind kind)
        => frontendOnly || (component == ScaffoldStageComponent.Frontend && kind != ScaffoldStageKind.Join);

    /// <summary>
    /// The backend is only checked once its last stage has written: until then every build of it
    /// would fail on parts not yet generated. A stage before that point verifies the frontend.
    /// </summary>
    internal static bool BackendCheckpointDeferred(IReadOnlyList<ScaffoldStage> stages, int index)
        => stages.Skip(index + 1).Any(stage => stage.Component == ScaffoldStageComponent.Backend);

    /// <summary>Whether the created files hold a page the live preview can open.</summary>
    internal static bool HasFrontendEntry(IReadOnlyCollection<string> created, string workspaceRoot)
        => created.Any(path => !IsBackendServerFile(path)
            && FrontendEntryNames.Contains(FileNameOf(path), StringComparer.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(workspaceRoot, NormalizePath(path).Replace('/', Path.DirectorySeparatorChar))));

    internal static string BuildFeatureAnnouncement(ScaffoldStage stage)
        => string.IsNullOrWhiteSpace(stage.Intent)
            ? stage.Name + " is in and building."
            : stage.Name + " is in and building — " + stage.Intent.Trim().TrimEnd('.') + ".";

    internal static int CountLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
        {
            return 0;
        }

        var lines = content.Count(character => character == '\n');
        return content.EndsWith('\n') ? lines : lines + 1;
    }

    /// <summary>The files that start the app or configure how it starts.</summary>
    private static bool IsRuntimeEntryFile((string Path, string? Content) file)
    {
        var name = FileNameOf(file.Path).ToLowerInvariant();
        return name is "program.cs" or "startup.cs" or "main.go" or "main.py" or "app.py"
                or "server.js" or "server.ts" or "server.mjs" or "index.js" or "package.json" or "vite.config.js" or "vite.config.ts"
            || name.StartsWith("appsettings", StringComparison.Ordinal)
            || name.StartsWith("launchsettings", StringComparison.Ordinal)
            || IsDockerfile(file.Path)
            || IsComposeFile(file.Path);
    }

    private IReadOnlyList<ScaffoldFileSnapshot> ReadCreatedFiles(
        string workspaceRoot,
        IReadOnlyCollection<string> created,
        string? extensionFilter = null)
    {
        var snapshots = new List<ScaffoldFileSnapshot>();
        foreach (var path in created.Select(NormalizePath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (extensionFilter is not null && !path.EndsWith(extensionFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = _files.Read(workspaceRoot, path);
            if (content is not null)
            {
                snapshots.Add(new ScaffoldFileSnapshot(path, content));
            }
        }

        return snapshots;
    }

    private static string ProviderReason(ScaffoldStageProviderException failure)
    {
        var cause = failure.InnerException?.Message;
        return string.IsNullOrWhiteSpace(cause) ? failure.Message : cause.Trim();
    }

    private static string BuildRunFailureCause(ScaffoldRunReport runReport)
    {
        var first = runReport.Failures.FirstOrDefault();
        if (first is null)
        {
            return "The app did not run as expected.";
        }

        var evidence = first.Diagnostics.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim();
        return evidence is null ? first.What : first.What + " — " + (evidence.Length > 240 ? evidence[..240] + "…" : evidence);
    }

    private static string BuildRunRepairRationale(ScaffoldRunReport runReport, IReadOnlyList<ScaffoldChangedFile> changes)
    {
        var failures = runReport.Failures.Count;
        var files = string.Join(", ", changes.Take(4).Select(change => change.Path));
        return $"The running app showed {failures} problem{(failures == 1 ? string.Empty : "s")}; changing {files} to address "
            + (failures == 1 ? "it" : "them") + ".";
    }

    private static string BuildCompletenessNote(DotNetCompletenessReport gaps)
    {
        var parts = new List<string>();
        if (gaps.UnimplementedInterfaces.Count > 0)
        {
            parts.Add($"{gaps.UnimplementedInterfaces.Count} interface(s) have no implementation ({string.Join(", ", gaps.UnimplementedInterfaces.Take(5))})");
        }

        if (gaps.UnregisteredImplementations.Count > 0)
        {
            parts.Add($"{gaps.UnregisteredImplementations.Count} are not registered for dependency injection ({string.Join(", ", gaps.UnregisteredImplementations.Take(5))})");
        }

        if (gaps.DuplicateTypeNames.Count > 0)
        {
            parts.Add($"{gaps.DuplicateTypeNames.Count} type name(s) are declared twice ({string.Join(", ", gaps.DuplicateTypeNames.Take(5))})");
        }

        return "The backend is not complete yet: " + string.Join(" and ", parts)
            + ". An app with these gaps fails when it starts, so I'm filling them in before the build.";
    }

    private static string BuildCompletionInstruction(DotNetCompletenessReport gaps)
    {
        var lines = new List<string>
        {
            "The backend compiles only in part: some of its pieces are declared but missing. Add ONLY what is listed below; do not rewrite other files.",
        };
        foreach (var contract in gaps.UnimplementedInterfaces)
        {
            lines.Add($"- Interface {contract} has no implementation: write a complete concrete class for it (real logic, no NotImplementedException).");
        }

        foreach (var contract in gaps.UnregisteredImplementations)
        {
            lines.Add($"- {contract} is implemented but not registered: register it in the application's entry point (e.g. builder.Services.AddScoped<{contract}, Implementation>()).");
        }

        foreach (var name in gaps.DuplicateTypeNames)
        {
            lines.Add($"- The type {name} is declared more than once: keep one declaration and point every use at it.");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// A quick check of what one stage wrote, before its checkpoint: a compile-level pass over
    /// the half the stage verifies, with a small repair budget. A stage with no half to verify
    /// (its backend check is deferred) passes unchecked.
    /// </summary>
    private async Task<ScaffoldRepairReport> VerifyStageOutputAsync(
        string workspaceRoot,
        List<string> created,
        IReadOnlyList<string> written,
        ScaffoldStage stage,
        ScaffoldStageComponent? verifiedHalf,
        Func<ScaffoldProgress, Task> report,
        CancellationToken cancellationToken)
    {
        var scope = verifiedHalf is null ? new List<string>() : ScopeToHalf(created, verifiedHalf.Value, stage.Kind);
        // A join and a refinement get their own full compile in the stage loop, and a stage that
        // wrote nothing in scope has nothing to check here.
        if (scope.Count == 0 || written.Count == 0 || stage.Kind is ScaffoldStageKind.Join or ScaffoldStageKind.Refinement
            || ScaffoldBuildPlanner.PlanFor(ScaffoldVerificationStage.Code, workspaceRoot, scope).Count == 0)
        {
            return new ScaffoldRepairReport(new ScaffoldVerificationReport(Array.Empty<ScaffoldCheckResult>()), 0, Array.Empty<string>());
        }

        var result = await _repair.VerifyAndRepairAsync(
            workspaceRoot,
            scope,
            StageVerificationAttempts,
            cancellationToken,
            report,
            null,
            written,
            null,
            ScaffoldVerificationStage.Code).ConfigureAwait(false);
        foreach (var repaired in result.RepairedFiles.Select(NormalizePath))
        {
            if (!created.Contains(repaired, StringComparer.OrdinalIgnoreCase))
            {
                created.Add(repaired);
            }
        }

        return result;
    }

    /// <summary>
    /// Once the project files hold a browser page whose entry script does not exist yet, writes
    /// the branded bootstrap entry and App so "npm run dev" shows a screen from the first refresh.
    /// Returns true when the placeholder was written.
    /// </summary>
    private async Task<bool> TryWriteBootstrapPlaceholderAsync(
        string workspaceRoot,
        List<string> created,
        Func<ScaffoldProgress, Task> report)
    {
        try
        {
            var html = created.FirstOrDefault(path => FileNameOf(path).Equals("index.html", StringComparison.OrdinalIgnoreCase)
                && !IsBackendServerFile(path));
            if (html is null)
            {
                return false;
            }

            var root = NormalizePath(html)[..Math.Max(0, NormalizePath(html).LastIndexOf('/'))];
            var manifest = _files.Read(workspaceRoot, string.IsNullOrEmpty(root) ? "package.json" : root + "/package.json");
            var page = _files.Read(workspaceRoot, html);
            if (manifest is null || page is null || !manifest.Contains("\"react\"", StringComparison.Ordinal))
            {
                return false;
            }

            var match = System.Text.RegularExpressions.Regex.Match(page, @"<script[^>]*\bsrc\s*=\s*['""]/?([^'""]+\.(?:jsx|tsx))['""]");
            if (!match.Success)
            {
                return false;
            }

            var entry = string.IsNullOrEmpty(root) ? match.Groups[1].Value : root + "/" + match.Groups[1].Value;
            if (_files.Read(workspaceRoot, entry) is not null)
            {
                return false;
            }

            var app = entry[..(entry.LastIndexOf('/') + 1)] + "App" + Path.GetExtension(entry);
            var edits = new List<ScaffoldFileEdit> { new(entry, BootstrapEntrySource) };
            if (_files.Read(workspaceRoot, app) is null)
            {
                edits.Add(new ScaffoldFileEdit(app, BootstrapAppSource));
            }

            foreach (var path in _files.Apply(workspaceRoot, edits))
            {
                var normalized = NormalizePath(path);
                if (!created.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    created.Add(normalized);
                }

                var content = edits.First(edit => NormalizePath(edit.TargetPath) == normalized).NewContent;
                await report(ScaffoldProgress.File("Creating " + normalized, normalized, CountLines(content), content)).ConfigureAwait(false);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Scaffold bootstrap placeholder could not be written; continuing.");
            return false;
        }
    }
}
