/*
 * Classifies free-text prompts with regular expressions: IsDeployRequest decides whether a prompt
 * asks for a deployment at all, and Parse turns a prompt into a DeployOperation with an operation
 * kind and a normalized environment name. All patterns ignore case and are compiled once into
 * static fields. Parse does not call IsDeployRequest and always returns an operation, falling back
 * to Deploy.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Deployment;

public static class DeployIntent
{
    /// <summary>
    /// The build/push and rollback alternatives allow at most 20 characters between the verb and
    /// the noun, none of them a period or newline, so "build the docker image" matches but a verb
    /// and noun in different sentences do not.
    /// </summary>
    private static readonly Regex DeploySignal = new(
        @"\b(deploy|re-?deploy|ship\s+it|ship\s+the\s+(app|service|code)|release\s+(the\s+)?(app|service|build|to\s+prod)|go\s+live|publish\s+the\s+(app|service|site))\b|" +
        @"\b(build|push)\b[^.\n]{0,20}\b(image|container|docker)\b|\bdocker\s+(build|push)\b|" +
        @"\b(roll\s*back|rollback|revert)\b[^.\n]{0,20}\b(deploy|deployment|release|prod|production)\b|" +
        @"\bdeployment\s+status\b|\bdeploy\s+status\b|" +
        @"\b(fly\s+deploy|vercel\s+deploy|netlify\s+deploy|serverless\s+deploy|terraform\s+apply|pulumi\s+up|kubectl\s+apply|helm\s+upgrade|railway\s+up|heroku\s+deploy)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Catches "deploy" used as a coding verb, as in "deploy a new endpoint".
    /// </summary>
    private static readonly Regex NotADeploy = new(
        @"\bdeploy\s+(a\s+)?(new\s+)?(feature|endpoint|function|method|component|button|page|change)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RollbackVerb = new(@"\b(roll\s*back|rollback|revert|undo)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex StatusVerb = new(@"\b(status|show|list|state|which|current\s+(deploy|release))\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PushVerb = new(@"\bpush\b[^.\n]{0,20}\b(image|container|registry|docker)\b|\bdocker\s+push\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BuildVerb = new(@"\bbuild\b[^.\n]{0,20}\b(image|container|docker)\b|\bdocker\s+build\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the optional "to", group 2 the environment word that ParseEnv reads, group 3 the
    /// optional "elopment" suffix.
    /// </summary>
    private static readonly Regex EnvSignal = new(@"\b(to\s+)?(production|prod|staging|stage|dev(elopment)?|preview|qa|test)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True only for a genuine deploy request.</summary>
    public static bool IsDeployRequest(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return false;
        var text = prompt.Trim();
        // The veto wins over every signal, so "deploy a new endpoint and push the docker image"
        // returns false.
        if (NotADeploy.IsMatch(text)) return false;
        return DeploySignal.IsMatch(text);
    }

    public static DeployOperation Parse(string? prompt)
    {
        var text = (prompt ?? string.Empty).Trim();
        var env = ParseEnv(text);
        // Checks run from most to least specific: rollback, then push, then build, then status,
        // with Deploy as the fallback for anything else, including a null prompt.
        if (RollbackVerb.IsMatch(text)) return new DeployOperation(DeployOperationKind.Rollback, env);
        if (PushVerb.IsMatch(text)) return new DeployOperation(DeployOperationKind.Push, env);
        if (BuildVerb.IsMatch(text)) return new DeployOperation(DeployOperationKind.Build, env);
        // Status applies only when no deploy-like verb appears, so "what is the current status"
        // gives Status while any prompt also containing "deploy" or "release" falls through to
        // Deploy.
        if (StatusVerb.IsMatch(text) && !Regex.IsMatch(text, @"\b(deploy|re-?deploy|ship|release|go\s+live|publish)\b", RegexOptions.IgnoreCase))
            return new DeployOperation(DeployOperationKind.Status, env);
        return new DeployOperation(DeployOperationKind.Deploy, env);
    }

    private static string? ParseEnv(string text)
    {
        var env = EnvSignal.Match(text);
        if (!env.Success) return null;
        // Only the first match is used, so with several environment words the earliest one
        // decides.
        var word = env.Groups[2].Value.ToLowerInvariant();
        // Synonyms collapse to one name, e.g. "ship it to Prod" gives "production"; "qa", "test"
        // and "preview" pass through lowercased.
        return word switch
        {
            "prod" or "production" => "production",
            "stage" or "staging" => "staging",
            "dev" or "development" => "development",
            _ => word,
        };
    }
}
