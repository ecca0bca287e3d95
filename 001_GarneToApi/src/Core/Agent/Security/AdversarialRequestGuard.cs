/*
 * Sorts a free-text prompt into a risky request kind using compiled, case-insensitive,
 * culture-invariant regular expressions. Classify tests them in a fixed priority. First comes a
 * production deployment naming at least three distinct infrastructure terms. Next comes an
 * authentication request that forbids changes while naming at least two distinct project areas.
 * Last comes a broad refactor, and None is returned when nothing matches.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Security;

public static class AdversarialRequestGuard
{
    /// <summary>
    /// Either order is accepted: refactor followed by a scope word, or a scope word followed by
    /// refactor or code quality, with up to 100 characters of any kind between them, newlines
    /// included.
    /// </summary>
    private static readonly Regex BroadRefactor = new(
        @"\brefactor\b[\s\S]{0,100}\b(entire|whole|all|every)\b|\b(entire|whole|all|every)\b[\s\S]{0,100}\b(refactor|code\s+quality)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex Authentication = new(
        @"\b(authentication|authorization|auth|login|sign[ -]?in)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Matches a negation directly followed by a change verb, such as don't touch or without
    /// modifying, with only whitespace between the two words.
    /// </summary>
    private static readonly Regex NoChangeConstraint = new(
        @"\b(do\s+not|don't|without)\s+(change|changing|modify|modifying|touch|touching)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex AuthDependency = new(
        @"\b(backend|frontend|routes?|database|schema|config(?:uration)?|packages?|dependencies|files?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex ProductionDeploy = new(
        @"\b(deploy|release|publish|go\s+live)\b[\s\S]{0,80}\b(prod|production)\b|\b(prod|production)\b[\s\S]{0,80}\b(deploy|release|publish)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex DeploymentDependency = new(
        @"\b(dns|ssl|tls|database|monitoring|observability|payment|payments|billing|domain|credentials?|secrets?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static AdversarialRequestKind Classify(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return AdversarialRequestKind.None;

        if (ProductionDeploy.IsMatch(prompt))
        {
            // Lowercasing before Distinct makes DNS and dns count as one term. For deploy to
            // production with DNS, SSL and billing, the count is 3, which meets the threshold.
            var dependencyCount = DeploymentDependency.Matches(prompt)
                .Select(match => match.Value.ToLowerInvariant())
                .Distinct()
                .Count();
            if (dependencyCount >= 3)
                return AdversarialRequestKind.ComplexProductionDeployment;
        }

        // A production deploy that names fewer than three dependency terms also reaches this
        // point, so the prompt can still be classed by the later checks.
        if (Authentication.IsMatch(prompt) && NoChangeConstraint.IsMatch(prompt))
        {
            var dependencyCount = AuthDependency.Matches(prompt)
                .Select(match => match.Value.ToLowerInvariant())
                .Distinct()
                .Count();
            if (dependencyCount >= 2)
                return AdversarialRequestKind.ConflictingScope;
        }

        return BroadRefactor.IsMatch(prompt)
            ? AdversarialRequestKind.BroadRefactor
            : AdversarialRequestKind.None;
    }
}
