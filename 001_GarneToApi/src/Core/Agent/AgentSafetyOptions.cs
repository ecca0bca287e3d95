/*
 * Holds the settings read from the "AgentSafety" section: switches for enabling checks and
 * blocking high-risk work, numeric caps on files changed, lines changed per file and per run, and
 * repair passes, plus pattern lists that sort files into protected, secret, config, lock and
 * generated groups.
 */
namespace GarneTo.Api.Core.Agent;

public sealed class AgentSafetyOptions
{
    public const string SectionName = "AgentSafety";

    public bool Enabled { get; set; } = true;
    public bool BlockHighRiskByDefault { get; set; } = true;

    public int MaxFilesChangedPerRun { get; set; } = 8;
    public int MaxFilesChangedPerRunForRefactor { get; set; } = 40;
    public int MaxLinesChangedPerFile { get; set; } = 300;
    public int MaxTotalLinesChanged { get; set; } = 1000;
    public int MaxRepairPasses { get; set; } = 2;

    /// <summary>
    /// Empty by default, so no individual file is protected unless configured.
    /// </summary>
    public string[] ProtectedFiles { get; set; } = [];
    public string[] ProtectedFolders { get; set; } = [".git", ".garneto", "node_modules", "bin", "obj"];
    public string[] SecretFilePatterns { get; set; } = [".env", ".env.*", "*.pem", "*.pfx", "*.key", "*secrets*.json", "id_rsa*"];
    public string[] ConfigFilePatterns { get; set; } = ["appsettings*.json", "*.config", "*.yaml", "*.yml", "*.toml", "*.ini"];
    public string[] LockFilePatterns { get; set; } = ["package-lock.json", "yarn.lock", "pnpm-lock.yaml", "poetry.lock", "Pipfile.lock", "Cargo.lock", "*.lock"];
    public string[] GeneratedFilePatterns { get; set; } = ["*.g.cs", "*.generated.cs", "*.designer.cs", "*.min.js", "*/obj/*", "*/bin/*", "*/dist/*", "*/build/*", "*/out/*"];
}
