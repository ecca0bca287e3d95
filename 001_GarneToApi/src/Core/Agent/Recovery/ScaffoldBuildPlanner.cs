using System.Text.Json;

namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Scaffold "real build verification": turns the run's changed files into the ordered,
/// allow-listed build checks used to prove a scaffold actually compiles ‚Äî not merely was
/// written. Pure planning (no process execution), so the framework ‚Üí command mapping is
/// unit-testable.
///
/// Monorepo aware: for JS workspaces each directory holding a <c>package.json</c> gets its own
/// <c>npm install</c> + <c>npm run build</c>, because the API never installs the web app (and vice
/// versa) ‚Äî without those steps the resulting build can never succeed.
/// </summary>
public static class ScaffoldBuildPlanner
{
    /// <summary>
    /// True when an install failure smells like a stale/partial <i>shared</i> registry-cache entry ‚Äî the
    /// one class of failure a fresh-metadata retry can actually fix. Deliberately conservative: an
    /// <c>ERESOLVE</c> is a genuine peer-dependency conflict that re-fetching metadata cannot resolve, and
    /// any other failure is assumed to be a real project error rather than something to degrade past.
    /// </summary>
    internal static bool LooksLikeStaleCacheResolution(string output)
    {
        // Null, empty or whitespace-only output never counts as a stale cache, so a failure with
        // no output is treated as a real error.
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        // A peer-dependency conflict is a real project/version problem that refreshing metadata cannot
        // fix, so it must never be reclassified as transient. Checked first and tolerant of either the
        // "ERESOLVE unable to resolve dependency tree" or "ERESOLVE could not resolve" wording.
        if (output.Contains("ERESOLVE", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any one of these markers, in any letter case, is enough; the ERESOLVE check above has
        // already won if both appear.
        return output.Contains("ETARGET", StringComparison.OrdinalIgnoreCase)
            // npm reports a missing package version as `E404` on the short line; the expanded
            // `npm error 404` form appears in more verbose log output. Both mean "the registry metadata
            // cannot yield the requested version", which is exactly what a forced refetch addresses.
            || output.Contains("E404", StringComparison.OrdinalIgnoreCase)
            || output.Contains("notarget", StringComparison.OrdinalIgnoreCase)
            || output.Contains("npm error 404", StringComparison.OrdinalIgnoreCase)
            || output.Contains("npm ERR! 404", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the install arguments with registry metadata refreshed, for the single bounded retry that
    /// recovers a run from a stale shared cache. <c>--prefer-online</c> is npm's documented way to force a
    /// revalidation; the remaining allow-listed arguments are untouched.
    /// Returned unchanged when no refresh applies, which the caller treats as "nothing further to try".
    /// </summary>
    internal static string WithFreshRegistryMetadata(string arguments)
    {
        // Only an argument list that already prefers offline is rewritten; anything else comes
        // back as the same string, which tells the caller no retry is left.
        return string.IsNullOrWhiteSpace(arguments) || !arguments.Contains("--prefer-offline", StringComparison.Ordinal)
            ? arguments
            : arguments.Replace("--prefer-offline", "--prefer-online", StringComparison.Ordinal);
    }

    // Bound for a cold `npm install --include=dev`, a floor a cold install of a real scaffold can meet.
    private static readonly TimeSpan NpmInstallBudget = TimeSpan.FromMinutes(10);

    // Bound for a production `npm run build`, which Vite or Next.js routinely needs even for a small app.
    private static readonly TimeSpan ProductionBuildBudget = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Used only for the tsc --noEmit checks; dotnet compile checks carry no explicit timeout.
    /// </summary>
    private static readonly TimeSpan CompileCheckBudget = TimeSpan.FromMinutes(3);

    /// <summary>Plans the build checks for the changed files without a workspace on disk.</summary>
    public static IReadOnlyList<BuildCheck> Plan(IEnumerable<string> changedFiles)
        => Plan(null, changedFiles);

    /// <param name="changedFiles">Run changed files ‚Äî repo-relative, forward slashes.</param>
    /// <summary>Maps a lifecycle stage to its build checks, honoring the stage's completion meaning: Dependencies
    /// runs ONLY the install checks (installing dependencies must not be reported as "the scaffold builds"), Code is
    /// compile-only, Style runs the declared lint lifecycle, and Integration seals the whole bundle minus the
    /// installs already proven by the Dependencies stage.</summary>
    public static IReadOnlyList<BuildCheck> PlanFor(
        ScaffoldVerificationStage stage,
        string? workspaceRoot,
        IEnumerable<string> changedFiles)
    {
        // An unknown stage value plans nothing rather than throwing.
        return stage switch
        {
            ScaffoldVerificationStage.Dependencies => PlanDependencies(workspaceRoot, changedFiles),
            ScaffoldVerificationStage.Code => PlanCompileOnly(workspaceRoot, changedFiles),
            ScaffoldVerificationStage.Style => PlanDeclaredScript(
                workspaceRoot, changedFiles, "lint", "style check"),
            ScaffoldVerificationStage.Integration => PlanIntegration(workspaceRoot, changedFiles),
            _ => Array.Empty<BuildCheck>(),
        };
    }

    /// <summary>The dependency-install closure of a change set: every <c>npm install</c> a
    /// <c>package.json</c> in the set forces, one per directory, in exactly the allow-listed
    /// arguments <see cref="Plan(string?, IEnumerable{string})"/> uses. A change set with no <c>package.json</c>
    /// produces nothing: there is no manifest to install from. The checks carry the same phase stamp as the
    /// install embedded in the full plan.</summary>
    private static IReadOnlyList<BuildCheck> PlanDependencies(
        string? workspaceRoot,
        IEnumerable<string> changedFiles)
    {
        var checks = new List<BuildCheck>();
        var installDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null change set is treated as empty, and repeated manifests in one directory are
        // collapsed by the directory set, compared case-insensitively.
        foreach (var file in (changedFiles ?? Array.Empty<string>())
                     .Where(f => !string.IsNullOrWhiteSpace(f))
                     .Select(Normalize)
                     .Where(f => EqualsName(f, "package.json")))
        {
            var directory = DirOf(file);
            // The first manifest seen for a directory wins; a later path differing only in case
            // adds no second install.
            if (!installDirectories.Add(directory))
            {
                continue;
            }

            // Same observable fact Plan stamps DependenciesAlreadyPresent from, so the two proof paths
            // cannot diverge.
            var hasInstalledModules = !string.IsNullOrWhiteSpace(workspaceRoot)
                && Directory.Exists(Path.Combine(
                    workspaceRoot,
                    directory.Replace('/', Path.DirectorySeparatorChar),
                    "node_modules"));

            checks.Add(new BuildCheck(
                Label: $"npm install ({DisplayDir(directory)})",
                FileName: "npm",
                Arguments: "install --include=dev --prefer-offline --no-audit --no-fund",
                RelativeWorkingDirectory: directory,
                InstallsDependencies: true,
                BlocksDependents: true,
                Component: ScaffoldCheckComponent.Frontend,
                Timeout: NpmInstallBudget,
                DependenciesAlreadyPresent: hasInstalledModules,
                Phase: Agent.Usage.RunPhase.Build,
                DependencyInputs: DependencyReuseInputs(workspaceRoot, directory),
                DependencyDirectories: new[] { "node_modules" }));
        }

        return checks;
    }

    /// <summary>The whole bundle minus the installs already proven by the Dependencies stage ‚Äî Integration seals
    /// the compile checks plus the declared test lifecycle.</summary>
    private static IReadOnlyList<BuildCheck> PlanIntegration(
        string? workspaceRoot,
        IEnumerable<string> changedFiles)
    {
        // Materialized once because the same files feed both Plan and the test-script planning.
        var files = changedFiles.ToArray();
        // Installs are dropped because the Dependencies stage has already run them.
        var checks = Plan(workspaceRoot, files).Where(check => !check.InstallsDependencies).ToList();
        checks.AddRange(PlanDeclaredScript(workspaceRoot, files, "test", "tests"));
        return checks;
    }

    /// <summary>Runs a package manager lifecycle script the model DECLARED in a changed manifest: one
    /// <c>npm run</c> per directory whose changed <c>package.json</c> declares a non-blank script of that
    /// name. Without a workspace on disk nothing can be read, so nothing is planned.</summary>
    private static IReadOnlyList<BuildCheck> PlanDeclaredScript(
        string? workspaceRoot,
        IEnumerable<string> changedFiles,
        string scriptName,
        string label)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return Array.Empty<BuildCheck>();
        }

        var checks = new List<BuildCheck>();
        var scriptDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Unlike the other planners this does not guard against a null change set, so a null here
        // throws.
        foreach (var package in changedFiles
                     .Where(f => !string.IsNullOrWhiteSpace(f))
                     .Select(Normalize)
                     .Where(f => EqualsName(f, "package.json")))
        {
            var directory = DirOf(package);
            // Add runs first, so a directory is claimed even when its script is missing and a
            // later duplicate manifest for it is not read again.
            if (scriptDirectories.Add(directory) && HasNpmScript(workspaceRoot, package, scriptName))
            {
                checks.Add(new BuildCheck(
                    Label: $"{label} ({DisplayDir(directory)})",
                    FileName: "npm",
                    Arguments: $"run {scriptName}",
                    RelativeWorkingDirectory: directory,
                    InstallsDependencies: false,
                    BlocksDependents: false,
                    Component: ScaffoldCheckComponent.Frontend));
            }
        }

        return checks;
    }

    /// <summary>The Compile stage's vocabulary: a dotnet build for the changed solution (or each changed
    /// .csproj), plus a tsc --noEmit for every tsconfig the changed sources actually belong to, where the
    /// TypeScript compiler is installed. Unmapped languages (maven/gradle/go/cargo) plan nothing and never
    /// satisfy this stage vacuously.</summary>
    public static IReadOnlyList<BuildCheck> PlanCompileOnly(string? workspaceRoot, IEnumerable<string> changedFiles)
    {
        // Paths are trimmed, slash-normalized and de-duplicated case-insensitively, so
        // "a\\b.csproj" and "/A/b.csproj" plan one build.
        var files = (changedFiles ?? Array.Empty<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var checks = new List<BuildCheck>();

        // Only the first changed solution is built; when one exists the individual .csproj files
        // are not also built, because the solution build covers the projects it references.
        var sln = files.FirstOrDefault(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase));
        if (sln is not null)
        {
            checks.Add(new BuildCheck("compile check (" + Basename(sln) + ")",
                "dotnet", "build \"" + sln + "\" --nologo", string.Empty,
                false, false, ScaffoldCheckComponent.Backend));
        }
        else
        {
            foreach (var project in files.Where(f => f.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)))
            {
                checks.Add(new BuildCheck("compile check (" + Basename(project) + ")",
                    "dotnet", "build \"" + project + "\" --nologo", string.Empty,
                    false, false, ScaffoldCheckComponent.Backend));
            }
        }

        // The Compile stage runs `tsc --noEmit` at the tsconfig each changed source belongs to; the
        // full `npm run build` stays the Integration stage's job.
        foreach (var tsconfig in files.Where(IsRootTsconfig)
                     .Concat(DiscoverTsconfigs(workspaceRoot, files))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var directory = DirOf(tsconfig);
            // Without a workspace the TypeScript install cannot be seen, so no tsc check is
            // planned; this also keeps Path.Combine from receiving a null root.
            if (workspaceRoot is null)
            {
                continue;
            }

            var cwd = Path.Combine(workspaceRoot, directory.Replace('/', Path.DirectorySeparatorChar));
            // Gated on a locally installed typescript package so npx never falls back to fetching
            // or lacking a compiler, which would fail for reasons unrelated to the source.
            if (Directory.Exists(Path.Combine(cwd, "node_modules", "typescript")))
            {
                checks.Add(new BuildCheck("compile check (" + DisplayDir(directory) + ")",
                    "npx", "tsc --noEmit --pretty false", directory,
                    false, false, ScaffoldCheckComponent.Frontend, CompileCheckBudget));
            }
        }

        // Every compile-only check is marked cacheable, since none of them installs dependencies.
        return checks.Select(check => check with { CacheableBuild = true }).ToArray();
    }

    private static bool IsRootTsconfig(string path)
        => string.Equals(Basename(path), "tsconfig.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>The nearest tsconfig.json above each changed .ts/.tsx source, walking up to the workspace
    /// root ‚Äî presence-gated, so a source without one plans nothing rather than producing a
    /// certain-failure check.</summary>
    private static IEnumerable<string> DiscoverTsconfigs(string? workspaceRoot, IReadOnlyList<string> files)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files.Where(f => f.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
                                              || f.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)))
        {
            string directory = DirOf(file);
            while (true)
            {
                // An empty directory is the workspace root, whose candidate is the bare
                // "tsconfig.json" with no leading slash.
                string candidate = string.IsNullOrEmpty(directory) ? "tsconfig.json" : directory + "/tsconfig.json";
                // A tsconfig already yielded ends the walk for this source, so sibling sources
                // under one project emit it once and skip re-probing every ancestor.
                if (seen.Contains(candidate))
                {
                    break;
                }

                if (File.Exists(Path.Combine(workspaceRoot, candidate.Replace('/', Path.DirectorySeparatorChar))))
                {
                    seen.Add(candidate);
                    yield return candidate;
                    break;
                }

                // Checked after probing so the root's own tsconfig is tried before the walk stops.
                if (string.IsNullOrEmpty(directory))
                {
                    break;
                }

                // DirOf of a top-level folder returns the empty string, so the next pass probes
                // the root and then ends.
                directory = DirOf(directory);
            }
        }
    }

    /// <param name="workspaceRoot">The run workspace on disk, used to locate per-directory
    /// <c>package.json</c> files for the JS path. When null, every changed manifest is planned without
    /// reading it.</param>
    public static IReadOnlyList<BuildCheck> Plan(string? workspaceRoot, IEnumerable<string> changedFiles)
    {
        var files = (changedFiles ?? Array.Empty<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var checks = new List<BuildCheck>();

        var sln = files.FirstOrDefault(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase));
        if (sln is not null)
        {
            checks.Add(new BuildCheck(
                Label: $"dotnet build ({Basename(sln)})",
                FileName: "dotnet",
                Arguments: $"build \"{sln}\" --nologo",
                RelativeWorkingDirectory: string.Empty,
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Backend));
        }
        else
        {
            foreach (var project in files.Where(f => f.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)))
            {
                checks.Add(new BuildCheck(
                    Label: $"dotnet build ({Basename(project)})",
                    FileName: "dotnet",
                    Arguments: $"build \"{project}\" --nologo",
                    RelativeWorkingDirectory: string.Empty,
                    InstallsDependencies: false,
                    BlocksDependents: false,
                    Component: ScaffoldCheckComponent.Backend));
            }
        }

        foreach (var package in files.Where(f => EqualsName(f, "package.json")))
        {
            // With a null workspace this guard is skipped, so every changed manifest gets its
            // install and build pair without being read.
            if (workspaceRoot is not null && !HasNpmBuildScript(workspaceRoot, package))
            {
                // Skipped only when the manifest is read and declares no usable `build` script. A
                // missing, unreadable or malformed manifest still gets the checks: dropping a check the
                // build depends on silently is the worse failure.
                continue;
            }

            var directory = DirOf(package);

            // Whether the workspace already holds installed modules, observed at plan time.
            bool hasInstalledModules = workspaceRoot is not null
                && Directory.Exists(Path.Combine(
                    workspaceRoot,
                    directory.Replace('/', Path.DirectorySeparatorChar),
                    "node_modules"));

            // The install is added before its build for the same directory, and only the install
            // sets BlocksDependents, so a failed install can stop the build that follows it.
            checks.Add(new BuildCheck(
                Label: $"npm install ({DisplayDir(directory)})",
                FileName: "npm",
                // --include=dev is deliberate. A scaffold's build tooling lives in devDependencies, so a
                // plain install can omit it and the build then dies before a single module is processed.
                Arguments: "install --include=dev --prefer-offline --no-audit --no-fund",
                RelativeWorkingDirectory: directory,
                InstallsDependencies: true,
                BlocksDependents: true,
                Component: ScaffoldCheckComponent.Frontend,

                // A cold install of a real scaffold needs its own budget rather than a generic build cap.
                Timeout: NpmInstallBudget,
                DependenciesAlreadyPresent: hasInstalledModules,
                Phase: Agent.Usage.RunPhase.Build,
                DependencyInputs: DependencyReuseInputs(workspaceRoot, directory),
                DependencyDirectories: new[] { "node_modules" }));

            checks.Add(new BuildCheck(
                Label: $"npm run build ({DisplayDir(directory)})",
                FileName: "npm",
                Arguments: "run build",
                RelativeWorkingDirectory: directory,
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Frontend,

                // A production bundle routinely needs longer than a generic build cap.
                Timeout: ProductionBuildBudget,
                Phase: Agent.Usage.RunPhase.Build));
        }

        foreach (var pom in files.Where(f => EqualsName(f, "pom.xml")))
        {
            checks.Add(new BuildCheck(
                Label: $"maven compile ({DisplayDir(DirOf(pom))})",
                FileName: "mvn",
                // `mvn -q -DskipTests compile` is the smallest meaningful proof-of-compile: it pulls
                // dependencies and compiles the main sources without running any tests.
                Arguments: "-q -DskipTests compile",
                RelativeWorkingDirectory: DirOf(pom),
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Backend));
        }

        foreach (var gradle in files.Where(f =>
            EqualsName(f, "build.gradle") || EqualsName(f, "build.gradle.kts")))
        {
            checks.Add(new BuildCheck(
                Label: $"gradle build ({DisplayDir(DirOf(gradle))})",
                FileName: "gradle",
                // `build -x test` produces the compiled classes without running the tests.
                // `--console=plain` keeps the stage error from carrying gradle's ANSI redraw noise.
                Arguments: "build -x test --console=plain",
                RelativeWorkingDirectory: DirOf(gradle),
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Backend));
        }

        foreach (var module in files.Where(f => EqualsName(f, "go.mod")))
        {
            checks.Add(new BuildCheck(
                Label: $"go build ({DisplayDir(DirOf(module))})",
                FileName: "go",
                // `./...` covers every package in the module, proving the whole module compiles,
                // not just the entry point.
                Arguments: "build ./...",
                RelativeWorkingDirectory: DirOf(module),
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Backend));
        }

        foreach (var manifest in files.Where(f => EqualsName(f, "Cargo.toml")))
        {
            checks.Add(new BuildCheck(
                Label: $"cargo build ({DisplayDir(DirOf(manifest))})",
                FileName: "cargo",
                // Debug profile on purpose: it is cheaper than `--release` and still exposes every
                // type error.
                Arguments: "build",
                RelativeWorkingDirectory: DirOf(manifest),
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Backend));
        }

        // Python has no universal build step, but `compileall` is a safe floor that catches syntax
        // errors the model shipped without ever running the code.
        foreach (var project in files.Where(f => EqualsName(f, "pyproject.toml")))
        {
            checks.Add(new BuildCheck(
                Label: $"python compile ({DisplayDir(DirOf(project))})",
                FileName: "python",
                Arguments: "-m compileall -q .",
                RelativeWorkingDirectory: DirOf(project),
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Backend));
        }

        // Only the first compose file found is validated, even when several directories change
        // one.
        var compose = files.FirstOrDefault(f =>
            EqualsName(f, "docker-compose.yml") || EqualsName(f, "docker-compose.yaml")
            || EqualsName(f, "compose.yml") || EqualsName(f, "compose.yaml"));
        if (compose is not null)
        {
            // `docker compose config` only validates the compose file and builds nothing, so the
            // label does not claim a build.
            checks.Add(new BuildCheck(
                Label: $"docker compose config ({Basename(compose)})",
                FileName: "docker",
                Arguments: $"compose -f \"{Basename(compose)}\" config",
                RelativeWorkingDirectory: DirOf(compose),
                InstallsDependencies: false,
                BlocksDependents: false,
                Component: ScaffoldCheckComponent.Project));
        }

        // Every check except a dependency install is a cacheable build.
        return checks.Select(check =>
            check.InstallsDependencies
                ? check
                : check with { CacheableBuild = true }).ToArray();
    }

    /// <summary>The observable inputs a package install may be keyed to ‚Äî or <c>null</c>, meaning "key the
    /// install to the manifest digest alone". Inputs are returned only when the manifest can be read and
    /// declares no lifecycle install script; anything the planner cannot observe truthfully yields
    /// <c>null</c>.</summary>
    private static IReadOnlyList<string>? DependencyReuseInputs(string? root, string directory)
    {
        if (root is null)
        {
            return null;
        }

        try
        {
            // This combines with the forward-slash directory as given, unlike the other probes
            // that swap in the platform separator first.
            var package = Path.Combine(root, directory, "package.json");
            if (File.Exists(package))
            {
                // A lifecycle install script executes arbitrary code that no recorded input covers, so a
                // manifest declaring one (or a scripts block that is not an object) is not keyed to inputs.
                using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(package));
                // A root that is not a JSON object, or a scripts value that is not an object,
                // falls through to null rather than claiming known inputs.
                if (json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && (!json.RootElement.TryGetProperty("scripts", out var scripts)
                        || (scripts.ValueKind == System.Text.Json.JsonValueKind.Object
                            && !Array.Exists(
                                new[] { "preinstall", "install", "postinstall", "prepare", "prepublish", "preprepare", "postprepare" },
                                name => scripts.TryGetProperty(name, out _)))))
                {
                    // The lockfiles and .npmrc are listed as inputs whether or not they exist;
                    // only the manifest's presence was checked.
                    return new[] { "package.json", "package-lock.json", "npm-shrinkwrap.json", ".npmrc" };
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException
            or UnauthorizedAccessException)
        {
            // Cannot establish which observable inputs apply.
            return null;
        }

        // A missing manifest also yields null, keying the install to the manifest digest alone.
        return null;
    }

    /// <summary>
    /// Files that genuinely invalidate a check ‚Äî the basis for "unverified, not failed". A check is only
    /// declared unverified when a changed file COULD affect it: a markdown edit leaves the result unchanged.
    /// </summary>
    internal static bool IsImpactedBy(BuildCheck check, string file)
    {
        // Lower-cased with the working directory below so matching is case-insensitive while the
        // ordinal comparisons stay culture-free; an empty or whitespace-only path impacts nothing.
        var normalized = Normalize(file).ToLowerInvariant();
        if (normalized.Length == 0) return false;
        var dir = Normalize(check.RelativeWorkingDirectory).ToLowerInvariant();

        // A dependency-installing check is invalidated only by a manifest or lockfile change in its own
        // workspace.
        if (check.BlocksDependents)
        {
            var name = Basename(normalized);
            var manifest = name is "package.json" or "package-lock.json" or "yarn.lock" or "pnpm-lock.yaml"
                or "npm-shrinkwrap.json";
            // An empty working directory means a root install, which any manifest or lockfile
            // anywhere invalidates; otherwise only one in that exact directory counts, so a change
            // in "web/sub/package.json" leaves the "web" install verified.
            return manifest && (dir.Length == 0 || DirOf(normalized).Equals(dir, StringComparison.Ordinal));
        }

        // A workspace-scoped check only sees files under its own workspace.
        if (dir.Length > 0)
            return normalized.Equals(dir, StringComparison.Ordinal)
                || normalized.StartsWith(dir + "/", StringComparison.Ordinal);

        // A root-scoped check is impacted by the file kinds its tool consumes.
        bool impacts = check.FileName switch
        {
            "dotnet" => normalized.EndsWith(".cs") || normalized.EndsWith(".csproj")
                || normalized.EndsWith(".sln") || normalized.Contains("appsettings"),
            "docker" => normalized.Contains("docker-compose") || normalized.Contains("compose.y")
                || normalized.EndsWith("dockerfile") || normalized.Contains("/dockerfile")
                || normalized.EndsWith(".conf") || normalized.Contains("nginx")
                || normalized.EndsWith(".env"),
            "npm" or "npx" or "yarn" or "pnpm" => normalized.EndsWith(".ts") || normalized.EndsWith(".tsx")
                || normalized.EndsWith(".js") || normalized.EndsWith(".jsx")
                || normalized.EndsWith(".css") || normalized.EndsWith(".html")
                || normalized.EndsWith(".json") || normalized.EndsWith(".vue")
                || normalized.EndsWith(".svelte"),
            "mvn" or "gradle" => normalized.EndsWith(".java") || normalized.EndsWith(".kt")
                || normalized.EndsWith(".kts") || normalized.EndsWith(".gradle")
                || normalized.EndsWith("pom.xml"),
            "go" => normalized.EndsWith(".go") || normalized.EndsWith("go.mod") || normalized.EndsWith("go.sum"),
            "cargo" => normalized.EndsWith(".rs") || normalized.EndsWith("cargo.toml")
                || normalized.EndsWith("cargo.lock"),
            "python" => normalized.EndsWith(".py") || normalized.EndsWith("pyproject.toml"),
            _ => false,
        };
        return impacts;
    }

    /// <summary>
    /// Whether a workspace's <c>package.json</c> declares a non-blank script of the given name. A missing
    /// or unreadable manifest declares nothing.
    /// </summary>
    private static bool HasNpmScript(string workspaceRoot, string relativePkg, string scriptName)
    {
        try
        {
            var path = Path.GetFullPath(Path.Combine(
                workspaceRoot, relativePkg.Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(path))
            {
                return false;
            }

            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("scripts", out var scripts)
                && scripts.ValueKind == JsonValueKind.Object
                && scripts.TryGetProperty(scriptName, out var value)
                && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString());
        }
        catch
        {
            // A manifest too damaged to read declares nothing ‚Äî the declared script then does NOT run:
            // running over a broken manifest proves nothing.
            return false;
        }
    }

    private static bool HasNpmBuildScript(string workspaceRoot, string relativePkg)
    {
        try
        {
            // Resolved to a full path so a relative workspace root and a repo-relative manifest
            // path combine into one absolute file to probe.
            var path = Path.GetFullPath(Path.Combine(
                workspaceRoot, relativePkg.Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(path))
            {
                // A missing manifest returns true here, the opposite of HasNpmScript: Plan keeps
                // the install and build checks for a manifest it cannot see, while a declared
                // lifecycle script cannot run without being read.
                return true;
            }

            using var json = JsonDocument.Parse(File.ReadAllText(path));
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("scripts", out var scripts)
                || scripts.ValueKind != JsonValueKind.Object
                || !scripts.TryGetProperty("build", out var build))
            {
                // A readable manifest with no scripts object or no "build" entry is the one case
                // that drops the install and build pair for that directory.
                return false;
            }

            // A build entry that is not a string (a number or object) or is blank counts as
            // undeclared, so "build": "" skips the checks just like a missing key.
            return build.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(build.GetString());
        }
        catch
        {
            // An unreadable or malformed manifest keeps the check: a build that exists but whose
            // declaration could not be parsed must not be silently dropped from the proof set.
            return true;
        }
    }

    /// <summary>
    /// Backslashes become forward slashes and leading slashes are removed, so "\\web\\package.json"
    /// becomes "web/package.json".
    /// </summary>
    private static string Normalize(string path) => path.Trim().Replace('\\', '/').TrimStart('/');

    private static bool EqualsName(string path, string name) =>
        string.Equals(Basename(path), name, StringComparison.OrdinalIgnoreCase);

    private static string Basename(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash >= 0 ? path[(slash + 1)..] : path;
    }

    private static string DirOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash >= 0 ? path[..slash] : string.Empty;
    }

    /// <summary>
    /// An empty directory reads as "root" in labels, so a top-level manifest is labelled "npm
    /// install (root)".
    /// </summary>
    private static string DisplayDir(string dir) => string.IsNullOrEmpty(dir) ? "root" : dir;

    /// <summary>
    /// The changed files plus, for each, the nearest build marker (project file or manifest) in the
    /// workspace that compiles it.
    /// </summary>
    public static IReadOnlyList<string> ResolveBuildFileSet(string? workspaceRoot, IEnumerable<string> changedFiles)
    {
        var files = (changedFiles ?? Array.Empty<string>())
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Without a workspace the marker search has nothing to read, so the set is the changed files
        // themselves.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return files;
        }

        var set = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // A file with no recognized extension, or none found before the root, adds nothing;
            // markers are de-duplicated case-insensitively with the changed files.
            var marker = FindNearestMarker(workspaceRoot, file);
            if (marker is not null)
            {
                set.Add(marker);
            }
        }

        return set.ToArray();
    }

    /// <summary>
    /// Walks from an applied file's own directory up to <paramref name="workspaceRoot"/> and returns the
    /// nearest directory holding one of the build files a file of this kind is compiled by. The walk never
    /// leaves the workspace root.
    /// </summary>
    private static string? FindNearestMarker(string workspaceRoot, string relativeFile)
    {
        // Extensions are matched case-insensitively; ".csproj" uses a wildcard because project
        // file names vary, while the others are fixed names.
        var markers = Path.GetExtension(relativeFile).ToLowerInvariant() switch
        {
            ".cs" => new[] { "*.csproj" },
            ".ts" or ".tsx" or ".js" or ".jsx" or ".mjs" or ".cjs" or ".css"
                or ".html" or ".vue" or ".svelte" or ".less" or ".scss" or ".sass" => new[] { "package.json" },
            ".java" or ".kt" or ".kts" => new[] { "pom.xml", "build.gradle", "build.gradle.kts" },
            ".go" => new[] { "go.mod" },
            ".rs" => new[] { "Cargo.toml" },
            ".py" => new[] { "pyproject.toml" },
            _ => Array.Empty<string>(),
        };
        if (markers.Length == 0)
        {
            return null;
        }

        var directory = DirOf(relativeFile);
        while (true)
        {
            string full;
            try
            {
                // A directory part that cannot form a valid path stops the search with no marker
                // rather than throwing.
                full = Path.GetFullPath(Path.Combine(
                    workspaceRoot, directory.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch
            {
                return null;
            }

            var root = Path.GetFullPath(workspaceRoot);
            // Both sides are full paths, and the separator suffix stops a sibling such as "/work2"
            // from passing as inside "/work"; ".." segments are caught here after resolution.
            if (!full.Equals(root, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return null; // climbed out of the workspace root
            }

            if (Directory.Exists(full))
            {
                foreach (var marker in markers)
                {
                    // A leading '*' marks a wildcard pattern; the first matching file is taken,
                    // and the enumeration order decides which one when there are several.
                    if (marker[0] == '*')
                    {
                        string? first = null;
                        try
                        {
                            first = Directory.EnumerateFiles(full, marker).FirstOrDefault();
                        }
                        catch
                        {
                            // An unreadable directory contributes no marker ‚Äî nothing unreadable may
                            // fabricate coverage.
                        }

                        if (first is not null)
                        {
                            // The marker is returned repo-relative with forward slashes, matching
                            // the changed-file form it joins.
                            return CombineRelative(directory, Path.GetFileName(first));
                        }
                    }
                    else if (File.Exists(Path.Combine(full, marker)))
                    {
                        return CombineRelative(directory, marker);
                    }
                }
            }

            // The root has been searched, so the walk ends with no marker.
            if (directory.Length == 0)
            {
                return null; // reached the workspace root without finding a marker
            }

            directory = DirOf(directory);
        }
    }

    private static string CombineRelative(string dir, string name) =>
        dir.Length == 0 ? name : dir + "/" + name;

}
