/*
 * Maps a detected package manager to the full text of a GitHub Actions workflow and wraps it in a
 * CiPipeline along with the fixed workflow path and a description. Generate picks a builder for
 * each ecosystem through a switch. Each builder hands its own setup, install, build and test steps
 * to Header. As a result, every workflow shares one trigger (pushes to main or master, plus pull
 * requests), one ubuntu-latest job and a checkout step. A manager with no switch arm produces
 * null.
 */
using GarneTo.Api.Core.Agent.Dependencies;

namespace GarneTo.Api.Core.Agent.CiCd;

/// <summary>
/// Path is where the YAML belongs, Yaml is the complete file text and Description is a
/// human-readable label.
/// </summary>
public sealed record CiPipeline(string Path, string Yaml, string Description);

// Generates the .github/workflows/ci.yml GitHub Actions pipeline for a detected package manager.
public static class CiPipelineGenerator
{
    /// <summary>
    /// Every returned CiPipeline carries this same path, so pipelines for different managers all
    /// target one file.
    /// </summary>
    public const string WorkflowPath = ".github/workflows/ci.yml";

    // Null for an unrecognized project type.
    public static CiPipeline? Generate(PackageManager manager)
    {
        // npm, yarn and pnpm share Node with different commands. Python serves pip and Poetry, and
        // Java serves Maven and Gradle. The default arm catches Unknown and any other value, so
        // the yaml is null.
        string? yaml = manager switch
        {
            PackageManager.Npm => Node("npm", "npm ci", "npm run build --if-present", "npm test"),
            PackageManager.Yarn => Node("yarn", "yarn install --frozen-lockfile", "yarn build || true", "yarn test"),
            PackageManager.Pnpm => Node("pnpm", "pnpm install --frozen-lockfile", "pnpm build || true", "pnpm test"),
            PackageManager.Dotnet => Dotnet(),
            PackageManager.Pip => Python("pip install -r requirements.txt", "pytest"),
            PackageManager.Poetry => Python("pip install poetry && poetry install", "poetry run pytest"),
            PackageManager.Go => Go(),
            PackageManager.Cargo => Cargo(),
            PackageManager.Maven => Java("mvn -B --no-transfer-progress verify"),
            PackageManager.Gradle => Java("./gradlew build --no-daemon"),
            PackageManager.Composer => Php(),
            PackageManager.Bundler => Ruby(),
            _ => null,
        };

        // The description interpolates the enum name; for example, PackageManager.Go gives "GitHub
        // Actions CI for a Go project (…)".
        return yaml is null ? null : new CiPipeline(WorkflowPath, yaml, $"GitHub Actions CI for a {manager} project (checkout → setup → install → build → test).");
    }

    /// <summary>
    /// YAML is indentation-sensitive, so extraSteps must be step lines indented six spaces, each
    /// ending in a newline, to continue the steps list.
    /// </summary>
    private static string Header(string extraSteps) =>
        "name: CI\n\non:\n  push:\n    branches: [ main, master ]\n  pull_request:\n\njobs:\n  build:\n    runs-on: ubuntu-latest\n    steps:\n      - uses: actions/checkout@v4\n" + extraSteps;

    private static string Node(string pm, string install, string build, string test) =>
        Header(
            "      - uses: actions/setup-node@v4\n" +
            "        with:\n" +
            "          node-version: '20'\n" +
            $"      - run: {install}\n" +
            $"      - run: {build}\n" +
            $"      - run: {test}\n");

    /// <summary>
    /// Order matters here: build uses --no-restore and test uses --no-build, so each depends on the
    /// step before it. Test also needs the same Release configuration as the build.
    /// </summary>
    private static string Dotnet() =>
        Header(
            "      - uses: actions/setup-dotnet@v4\n" +
            "        with:\n" +
            "          dotnet-version: '9.0.x'\n" +
            "      - run: dotnet restore\n" +
            "      - run: dotnet build --no-restore --configuration Release\n" +
            "      - run: dotnet test --no-build --configuration Release --verbosity normal\n");

    private static string Python(string install, string test) =>
        Header(
            "      - uses: actions/setup-python@v5\n" +
            "        with:\n" +
            "          python-version: '3.12'\n" +
            $"      - run: {install}\n" +
            $"      - run: {test}\n");

    private static string Go() =>
        Header(
            "      - uses: actions/setup-go@v5\n" +
            "        with:\n" +
            "          go-version: 'stable'\n" +
            "      - run: go build ./...\n" +
            "      - run: go test ./...\n");

    /// <summary>
    /// No toolchain setup action is added; only build and test steps follow checkout.
    /// </summary>
    private static string Cargo() =>
        Header(
            "      - run: cargo build --verbose\n" +
            "      - run: cargo test --verbose\n");

    /// <summary>
    /// A single command covers both build and tests, because Maven's verify phase and Gradle's
    /// build task both run the test phase.
    /// </summary>
    private static string Java(string command) =>
        Header(
            "      - uses: actions/setup-java@v4\n" +
            "        with:\n" +
            "          distribution: 'temurin'\n" +
            "          java-version: '21'\n" +
            $"      - run: {command}\n");

    /// <summary>
    /// composer test runs the "test" script defined in the project's composer.json.
    /// </summary>
    private static string Php() =>
        Header(
            "      - uses: shivammathur/setup-php@v2\n" +
            "        with:\n" +
            "          php-version: '8.3'\n" +
            "      - run: composer install --no-interaction --prefer-dist\n" +
            "      - run: composer test\n");

    /// <summary>
    /// bundler-cache: true makes setup-ruby install and cache the gems, so no separate install step
    /// is needed. bundle exec rake then runs the default Rake task.
    /// </summary>
    private static string Ruby() =>
        Header(
            "      - uses: ruby/setup-ruby@v1\n" +
            "        with:\n" +
            "          ruby-version: '3.3'\n" +
            "          bundler-cache: true\n" +
            "      - run: bundle exec rake\n");
}
