/*
 * Classifies a free-text prompt as a dependency request and turns it into an operation kind with
 * an optional package and version, using only regular expressions. IsDependencyRequest is the
 * gate. Parse then tests signals in a fixed priority order, and for package-specific kinds
 * ExtractPackage takes the first plausible name and version from the text after the first action
 * verb.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Dependencies;

public enum DependencyOperationKind { Add, Remove, Upgrade, UpdateAll, Audit }

public sealed record DependencyOperation(DependencyOperationKind Kind, string? Package = null, string? Version = null);

/// <summary>
/// Conservative, deterministic parser for dependency-management intent. Package names are
/// validated as single conservative tokens so extracted args can never inject shell commands.
/// </summary>
public static class DependencyIntent
{
    /// <summary>
    /// Any of three shapes counts: an action verb within 40 characters of a dependency noun with no
    /// period or newline between them, a tool name directly followed by a subcommand such as "npm
    /// install", or an audit or check phrase near vulnerability, security or CVE wording.
    /// </summary>
    private static readonly Regex DependencySignal = new(
        @"\b(add|install|upgrade|update|bump|remove|uninstall|drop)\b[^.\n]{0,40}\b(package|packages|dependency|dependencies|library|libraries|npm\s+package|nuget|gem|crate|module)\b" +
        @"|\b(npm|yarn|pnpm|pip|poetry|dotnet|nuget|cargo|composer|bundle|go)\s+(install|add|remove|update|upgrade|audit|require|get)\b" +
        @"|\b(audit|check\s+for)\b[^.\n]{0,30}\b(vulnerabilit|security\s+(issue|advisor)|cve)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex AuditSignal = new(
        @"\baudit\b|\b(check|scan|look)\b[^.\n]{0,30}\bvulnerabilit|\bvulnerab|\bcve\b|\bsecurity\s+advisor",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex RemoveSignal = new(@"\b(remove|uninstall|drop|delete)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex UpdateAllSignal = new(
        @"\b(update|upgrade|bump)\b[^.\n]{0,30}\b(all|everything|every\s+(package|dependency)|dependencies|packages|the\s+deps)\b" +
        @"|\bupdate\s+(my\s+)?dependencies\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex UpgradeSignal = new(@"\b(upgrade|update|bump)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The name may start with "@" and may have one "/" segment. The version must start with a
    /// digit, after "@", "=", a space or " to ", with an optional "v". The rest "lodash to 4.17.21"
    /// yields name "lodash" and version "4.17.21".
    /// </summary>
    private static readonly Regex PackageToken = new(
        @"(?<name>@?[A-Za-z0-9][\w.\-]*(?:/[A-Za-z0-9][\w.\-]*)?)" + @"\s*(?:(?:\s+to\s+|[@= ]{1,2})v?(?<ver>\d[\w.\-]*))?",
        RegexOptions.Compiled);

    private static readonly Regex AfterVerb = new(
        @"\b(add|install|upgrade|update|bump|remove|uninstall|drop|require|get)\s+(?:the\s+|a\s+|an\s+)?(?:package\s+|dependency\s+|library\s+|npm\s+package\s+)?(?<rest>.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "all", "everything", "every", "dependencies", "dependency", "packages", "package", "library", "libraries",
        "deps", "vulnerabilities", "vulnerability", "vulnerable", "them", "my", "the", "latest", "to", "for",
        "please", "and", "outdated", "version", "versions", "it", "this", "that", "some", "any", "node",
        "with"
    };

    public static bool IsDependencyRequest(string? prompt) => !string.IsNullOrWhiteSpace(prompt) && DependencySignal.IsMatch(prompt!);

    public static DependencyOperation Parse(string? prompt)
    {
        var text = (prompt ?? string.Empty).Trim();
        // Audit is tested first unless a removal word appears, so "remove the vulnerable package"
        // falls through to Remove.
        if (AuditSignal.IsMatch(text) && !RemoveSignal.IsMatch(text))
        {
            return new DependencyOperation(DependencyOperationKind.Audit);
        }
        // This runs before package extraction, so "update all packages" never becomes a
        // single-package upgrade.
        if (UpdateAllSignal.IsMatch(text))
        {
            return new DependencyOperation(DependencyOperationKind.UpdateAll);
        }

        var (package, version) = ExtractPackage(text);
        // Remove is returned even with a null package; Plan then returns null for every manager
        // except Go.
        if (RemoveSignal.IsMatch(text))
        {
            return new DependencyOperation(DependencyOperationKind.Remove, package, version);
        }
        // An add verb outranks an upgrade word, so "install or update axios" becomes Add.
        if (package is not null && UpgradeSignal.IsMatch(text) && !ContainsAddVerb(text))
        {
            return new DependencyOperation(DependencyOperationKind.Upgrade, package, version);
        }
        if (package is not null)
        {
            return new DependencyOperation(DependencyOperationKind.Add, package, version);
        }
        if (UpgradeSignal.IsMatch(text))
        {
            return new DependencyOperation(DependencyOperationKind.UpdateAll);
        }
        // With nothing recognized, the result is Add with no package, for which Plan returns null
        // under every manager.
        return new DependencyOperation(DependencyOperationKind.Add);
    }

    private static bool ContainsAddVerb(string text) => Regex.IsMatch(text, @"\b(add|install|require|get)\b", RegexOptions.IgnoreCase);

    private static (string? Package, string? Version) ExtractPackage(string text)
    {
        var verbMatch = AfterVerb.Match(text);
        // With a verb, only the text after the leftmost verb is scanned: "please install axios"
        // scans just "axios".
        var tail = verbMatch.Success ? verbMatch.Groups["rest"].Value : text;
        foreach (Match m in PackageToken.Matches(tail))
        {
            // Trailing punctuation is trimmed from the name only, not from the version.
            var name = m.Groups["name"].Value.Trim().TrimEnd('.', ',', ';', ':');
            if (string.IsNullOrWhiteSpace(name) || Stop.Contains(name)) continue;
            if (!LooksLikePackage(name)) continue;
            return (name, m.Groups["ver"].Success ? m.Groups["ver"].Value : null);
        }
        return (null, null);
    }

    /// <summary>
    /// Rejects only names shorter than three characters that have no "@", dot, slash, hyphen, digit
    /// or uppercase letter, such as "is" or "on".
    /// </summary>
    private static bool LooksLikePackage(string name) =>
        // Scoped (@scope/x), contains a delimiter or has uppercase — package-like.
        name.StartsWith('@') || name.Contains('.') || name.Contains('/') || name.Contains('-') ||
        name.Any(char.IsDigit) || name.Any(char.IsUpper) || name.Length >= 3;
}
