/*
 * Decides whether an agent run may write to a set of files, first from its plan or intent and then
 * from what it has changed. It puts paths into a single slash form, checks counts against
 * configured caps and sorts each path into low, medium or high risk. Each public check returns an
 * allow result at once when the options are disabled. EvaluatePlan, EvaluateIntent,
 * EvaluateTargetPath and EvaluateRunProgress gather and normalize their paths, then pass them to
 * EvaluatePathSet, which classifies each one through ClassifyPath and the folder and pattern
 * helpers. The only state is the options object taken in the constructor, and Allow and Deny build
 * the results.
 */
using GarneTo.Api.Contracts.Models;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using GarneTo.Api.Core.Agent.Documents;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Safety;

namespace GarneTo.Api.Core.Agent;

public sealed class AgentSafetyPolicyEngine : IAgentSafetyPolicyEngine
{
    /// <summary>
    /// Holds the object taken from IOptions.Value at construction; each check reads its switches,
    /// caps and path patterns from here.
    /// </summary>
    private readonly AgentSafetyOptions _options;

    public AgentSafetyPolicyEngine(IOptions<AgentSafetyOptions> options)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Plan targets are normalized and deduplicated case-insensitively, so steps on 'src\A.cs' and
    /// '/src/a.cs' count as one file toward the cap. The file cap is checked before any path is
    /// classified, so a plan over the cap is denied even when every path is low risk.
    /// </summary>
    public AgentSafetyResult EvaluatePlan(
        IReadOnlyList<PlanStep> steps,
        AgentIntent intent,
        bool isRefactorRun = false)
    {
        if (!_options.Enabled)
        {
            return Allow();
        }

        var paths = steps
            .Select(step => NormalizePath(step.TargetPath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var capResult = EvaluateFileCap(
            paths.Length,
            paths,
            isRefactorRun,
            intent.HighRiskApprovalGranted,
            "Planned changes");
        if (capResult is not null)
        {
            return capResult;
        }

        // Plan steps are real write targets, so a protected, lock or generated path denies the
        // whole plan rather than just raising its risk.
        return EvaluatePathSet(paths, intent.HighRiskApprovalGranted, pathsAreDeclaredWriteTargets: true);
    }

    /// <summary>
    /// Only Modify, Generate and Fix tasks are checked. Paths come from the first source that
    /// yields any: the canonical envelope's output target and writable files, then OutputPath or
    /// else TargetPath, then discovered files and relevant sections.
    /// </summary>
    public AgentSafetyResult EvaluateIntent(AgentIntent intent, TaskType taskType)
    {
        if (!_options.Enabled)
        {
            return Allow();
        }

        if (taskType is not (TaskType.Modify or TaskType.Generate or TaskType.Fix))
        {
            return Allow();
        }

        // Under the RunWritePolicy a changeless run writes nothing, so it can neither
        // exceed the file cap nor touch a protected or high-risk path.
        if (RunWritePolicy.ChangesForbidden)
        {
            return Allow();
        }

        // Case-insensitive set, so the same file named with different casing is classified and
        // reported once.
        var impactedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var writesBounded = true;
        var envelope = intent.CanonicalEnvelope;
        if (envelope is not null)
        {
            if (!string.IsNullOrWhiteSpace(envelope.Output.TargetPath))
            {
                impactedPaths.Add(NormalizePath(envelope.Output.TargetPath));
            }

            foreach (var writablePath in envelope.Scope.WritableFiles)
            {
                // Paths under the .garneto folder are left out of the writable scope so that files
                // in that folder never take part in the intent check.
                if (!string.IsNullOrWhiteSpace(writablePath) && !IsAgentState(NormalizePath(writablePath)))
                {
                    impactedPaths.Add(NormalizePath(writablePath));
                }
            }
        }

        if (impactedPaths.Count == 0)
        {
            var outputPath = intent.OutputPath ?? intent.TargetPath;
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                impactedPaths.Add(NormalizePath(outputPath));
            }
        }

        // Discovered files and relevant sections are context rather than declared writes, so
        // writesBounded turns false; a blocked path among them then raises the reported risk but
        // does not deny by itself.
        if (impactedPaths.Count == 0)
        {
            writesBounded = false;
            foreach (var discovered in intent.DiscoveredFiles)
            {
                if (!string.IsNullOrWhiteSpace(discovered))
                {
                    impactedPaths.Add(NormalizePath(discovered));
                }
            }

            foreach (var section in intent.RelevantSections)
            {
                if (!string.IsNullOrWhiteSpace(section.Path))
                {
                    impactedPaths.Add(NormalizePath(section.Path));
                }
            }
        }

        return EvaluatePathSet(impactedPaths.ToArray(), intent.HighRiskApprovalGranted, writesBounded);
    }

    /// <summary>
    /// A blank target has nothing to classify and is allowed; otherwise the single path is treated
    /// as a declared write target, so a blocked path denies.
    /// </summary>
    public AgentSafetyResult EvaluateTargetPath(string? targetPath, bool highRiskApprovalGranted)
    {
        if (!_options.Enabled)
        {
            return Allow();
        }

        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return Allow();
        }

        return EvaluatePathSet([NormalizePath(targetPath)], highRiskApprovalGranted, pathsAreDeclaredWriteTargets: true);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides: file cap, total line budget,
    /// per-file line cap, repair pass limit, then path classification.
    /// </summary>
    public AgentSafetyResult EvaluateRunProgress(
        IReadOnlyCollection<string> changedFiles,
        IReadOnlyDictionary<string, int> changedLinesByFile,
        int totalChangedLines,
        int repairPasses,
        bool highRiskApprovalGranted,
        bool isRefactorRun = false,
        bool isPureResolvedRemoval = false)
    {
        if (!_options.Enabled)
        {
            return Allow();
        }

        var normalizedFiles = changedFiles
            .Select(NormalizePath)
            .Where(file => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var capResult = EvaluateFileCap(
            normalizedFiles.Length,
            normalizedFiles,
            isRefactorRun,
            highRiskApprovalGranted,
            "Run");
        if (capResult is not null)
        {
            return capResult;
        }

        // Documentation lines do not count against the line budgets; the file cap above
        // still counts documentation files.
        var documentationLines = changedLinesByFile
            .Where(entry => DocumentFileTools.IsDocumentation(entry.Key))
            .Sum(entry => entry.Value);
        changedLinesByFile = changedLinesByFile
            .Where(entry => !DocumentFileTools.IsDocumentation(entry.Key))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
        // Example: 500 changed lines of which 120 are in documentation files leaves 380 to compare
        // with MaxTotalLinesChanged; Math.Max keeps the figure at zero if the documentation sum
        // exceeds the total passed in.
        totalChangedLines = Math.Max(0, totalChangedLines - documentationLines);

        if (totalChangedLines > _options.MaxTotalLinesChanged)
        {
            return Deny(
                $"Run exceeded max total lines changed ({totalChangedLines}/{_options.MaxTotalLinesChanged}).",
                "high",
                normalizedFiles);
        }

        // A pure, resolved removal pass is not held to the per-file line cap.
        var oversized = isPureResolvedRemoval
            ? default
            : changedLinesByFile
                .Where(entry => entry.Value > _options.MaxLinesChangedPerFile)
                .OrderByDescending(entry => entry.Value)
                .FirstOrDefault();
        // The default KeyValuePair has a null Key, so this test covers both the skipped removal
        // case and no file over the cap. Ordering by count names the largest offender: with a
        // per-file cap of 200 and files at 250 and 400 lines, the 400-line file is reported.
        if (!string.IsNullOrWhiteSpace(oversized.Key))
        {
            return Deny(
                $"File '{oversized.Key}' exceeded max lines changed per file ({oversized.Value}/{_options.MaxLinesChangedPerFile}).",
                "high",
                [oversized.Key]);
        }

        // The limit itself is allowed; only a count above MaxRepairPasses denies.
        if (repairPasses > _options.MaxRepairPasses)
        {
            return Deny(
                $"Run exceeded max repair passes ({repairPasses}/{_options.MaxRepairPasses}).",
                "high",
                normalizedFiles);
        }

        // pathsAreDeclaredWriteTargets keeps its default of true here, so a changed file that is
        // protected, a lock file or generated denies the run.
        return EvaluatePathSet(normalizedFiles, highRiskApprovalGranted);
    }

    /// <summary>
    /// Returns null when the count is within limits so the caller goes on to its next check.
    /// Example with MaxFilesChangedPerRun 10 and a refactor cap of 25: 8 files pass; a refactor of
    /// 18 passes with approval or is denied asking for approval; 30 refactor files, or 18 on a
    /// non-refactor run, are denied with the cap that applies.
    /// </summary>
    private AgentSafetyResult? EvaluateFileCap(
        int fileCount,
        IReadOnlyList<string> paths,
        bool isRefactorRun,
        bool highRiskApprovalGranted,
        string subject)
    {
        if (fileCount <= _options.MaxFilesChangedPerRun)
        {
            return null;
        }

        if (isRefactorRun && fileCount <= _options.MaxFilesChangedPerRunForRefactor)
        {
            if (highRiskApprovalGranted)
            {
                return null;
            }

            return Deny(
                $"This refactor changes {fileCount} files (more than the usual {_options.MaxFilesChangedPerRun}). Approve to apply a change this broad.",
                "high",
                paths,
                requiresApproval: true);
        }

        var effectiveCap = isRefactorRun
            ? _options.MaxFilesChangedPerRunForRefactor
            : _options.MaxFilesChangedPerRun;
        return Deny(
            $"{subject} exceed max files changed ({fileCount}/{effectiveCap}).",
            "high",
            paths);
    }

    /// <summary>
    /// Low-risk paths are skipped. The first blocked path that is a declared write target ends the
    /// loop with a deny carrying that path's reason and risk; otherwise risks fold into the
    /// strongest seen, and any path needing approval (secret or config) is remembered for after the
    /// loop.
    /// </summary>
    private AgentSafetyResult EvaluatePathSet(
        IReadOnlyList<string> paths,
        bool highRiskApprovalGranted,
        bool pathsAreDeclaredWriteTargets = true)
    {
        var impactedPaths = new List<string>();
        var strongestRisk = "low";
        var requiresStrongerApproval = false;

        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var classification = ClassifyPath(path);
            if (classification.RiskLevel == "low")
            {
                continue;
            }

            impactedPaths.Add(path);
            if (CompareRisk(classification.RiskLevel, strongestRisk) > 0)
            {
                strongestRisk = classification.RiskLevel;
            }

            if (classification.Blocked && pathsAreDeclaredWriteTargets)
            {
                return Deny(classification.Reason, classification.RiskLevel, [path], classification.RequiresApproval);
            }

            if (classification.RequiresApproval)
            {
                requiresStrongerApproval = true;
            }
        }

        // Missing approval denies only when BlockHighRiskByDefault is on; when it is off the
        // result below is still allowed but carries RequiresStrongerApproval.
        if (requiresStrongerApproval && _options.BlockHighRiskByDefault && !highRiskApprovalGranted)
        {
            return Deny(
                "High-risk changes require stronger approval before execution.",
                "high",
                impactedPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                requiresApproval: true);
        }

        // Elevated paths that did not deny still yield an allowed result reporting the strongest
        // risk and the affected paths, instead of the plain Allow.
        if (impactedPaths.Count > 0)
        {
            return new AgentSafetyResult
            {
                Allowed = true,
                Reason = "Change includes elevated-risk paths.",
                RiskLevel = strongestRisk,
                RequiresStrongerApproval = requiresStrongerApproval && !highRiskApprovalGranted,
                ImpactedPaths = impactedPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            };
        }

        return Allow();
    }

    /// <summary>
    /// Answers only whether lock or generated patterns match; protected files and folders and the
    /// Enabled switch play no part here.
    /// </summary>
    public bool IsAutoModificationProtected(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = NormalizePath(path);
        return MatchesAnyPattern(normalized, _options.LockFilePatterns)
            || MatchesAnyPattern(normalized, _options.GeneratedFilePatterns);
    }

    /// <summary>
    /// Rules are tried in order and the first match decides, so a path that is both in a protected
    /// folder and a config file is blocked as protected. Protected files, protected folders, lock
    /// and generated patterns block; secret and config patterns only require approval.
    /// </summary>
    private PathRiskClassification ClassifyPath(string? path)
    {
        var normalizedPath = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return PathRiskClassification.Low;
        }

        if (_options.ProtectedFiles.Any(protectedFile =>
                string.Equals(NormalizePath(protectedFile), normalizedPath, StringComparison.OrdinalIgnoreCase)))
        {
            return new PathRiskClassification("high", "Target path is explicitly protected.", true, false);
        }

        if (_options.ProtectedFolders.Any(folder => IsInFolder(normalizedPath, folder)))
        {
            return new PathRiskClassification("high", "Target path is inside a protected folder.", true, false);
        }

        if (MatchesAnyPattern(normalizedPath, _options.LockFilePatterns))
        {
            return new PathRiskClassification("medium", "Lock files are protected from automatic modification.", true, false);
        }

        if (MatchesAnyPattern(normalizedPath, _options.GeneratedFilePatterns))
        {
            return new PathRiskClassification("medium", "Generated files are protected from automatic modification.", true, false);
        }

        if (MatchesAnyPattern(normalizedPath, _options.SecretFilePatterns))
        {
            return new PathRiskClassification("high", "Secret-sensitive files require stronger approval.", false, true);
        }

        if (MatchesAnyPattern(normalizedPath, _options.ConfigFilePatterns))
        {
            return new PathRiskClassification("high", "Configuration files require stronger approval.", false, true);
        }

        return PathRiskClassification.Low;
    }

    private static bool IsAgentState(string normalizedPath)
    {
        return IsInFolder(normalizedPath, ".garneto");
    }

    /// <summary>
    /// Matches the folder as the leading segment, as the whole path, or as any inner segment; with
    /// folder 'build', 'build/x.cs', 'build' and 'src/build/x.cs' match but 'mybuild/x.cs' does
    /// not. Trimming slashes lets 'build/' in options behave like 'build'.
    /// </summary>
    private static bool IsInFolder(string path, string folderPattern)
    {
        var folder = NormalizePath(folderPattern).Trim('/');
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        return path.StartsWith($"{folder}/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
            || path.Contains($"/{folder}/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesAnyPattern(string path, IReadOnlyList<string> patterns)
    {
        foreach (var rawPattern in patterns)
        {
            var pattern = NormalizePath(rawPattern);
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            if (pattern.Contains('*', StringComparison.Ordinal) || pattern.Contains('?', StringComparison.Ordinal))
            {
                var regex = "^" + Regex.Escape(pattern)
                    .Replace("\\*", ".*", StringComparison.Ordinal)
                    .Replace("\\?", ".", StringComparison.Ordinal) + "$";

                if (Regex.IsMatch(path, regex, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    return true;
                }

                // Second try against the file name alone: 'app.*.json' fails on 'cfg/app.dev.json'
                // as a full path but matches its name 'app.dev.json'.
                var fileName = Path.GetFileName(path);
                if (Regex.IsMatch(fileName, regex, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            else
            {
                // Example: pattern 'config/app.json' matches 'config/app.json' exactly and
                // 'src/config/app.json' through the '/'-prefixed suffix test.
                if (string.Equals(path, pattern, StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith($"/{pattern}", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(path), pattern, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static int CompareRisk(string left, string right)
    {
        return RiskRank(left).CompareTo(RiskRank(right));
    }

    /// <summary>
    /// Any string other than "high" or "medium" ranks 1, the same as "low", so an unknown level
    /// never replaces a known one as the strongest.
    /// </summary>
    private static int RiskRank(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "high" => 3,
            "medium" => 2,
            _ => 1
        };
    }

    private static AgentSafetyResult Allow()
    {
        return new AgentSafetyResult
        {
            Allowed = true,
            Reason = "Safety policy checks passed.",
            RiskLevel = "low",
            RequiresStrongerApproval = false,
            ImpactedPaths = Array.Empty<string>()
        };
    }

    /// <summary>
    /// A blank risk level is reported as "high"; any other is lower-cased so callers can compare it
    /// directly.
    /// </summary>
    private static AgentSafetyResult Deny(
        string reason,
        string riskLevel,
        IReadOnlyList<string> impactedPaths,
        bool requiresApproval = false)
    {
        return new AgentSafetyResult
        {
            Allowed = false,
            Reason = reason,
            RiskLevel = string.IsNullOrWhiteSpace(riskLevel) ? "high" : riskLevel.ToLowerInvariant(),
            RequiresStrongerApproval = requiresApproval,
            ImpactedPaths = impactedPaths
        };
    }

    /// <summary>
    /// Example: ' \src\a.cs ' becomes 'src/a.cs'. Only leading slashes are removed, and null or
    /// whitespace gives an empty string, which callers drop or skip.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// In every classification ClassifyPath builds, at most one of Blocked and RequiresApproval is
    /// true.
    /// </summary>
    private sealed record PathRiskClassification(
        string RiskLevel,
        string Reason,
        bool Blocked,
        bool RequiresApproval)
    {
        /// <summary>
        /// Shared instance for the no-match and blank-path cases, so those checks create no new
        /// record.
        /// </summary>
        public static PathRiskClassification Low { get; } = new("low", string.Empty, false, false);
    }
}
