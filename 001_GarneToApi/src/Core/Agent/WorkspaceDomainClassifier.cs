using System.Text.RegularExpressions;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class WorkspaceDomainClassifier : IWorkspaceDomainClassifier
{
    public WorkspaceDomain Classify(string? path, string? content = null)
    {
        var normalized = Normalize(path);
        var ext = Path.GetExtension(normalized);
        var fileName = Path.GetFileNameWithoutExtension(normalized);
        var text = normalized + "\n" + (content ?? string.Empty);

        if (IsGenerated(normalized, fileName, content))
        {
            return WorkspaceDomain.Generated;
        }

        if (IsAsset(ext))
        {
            return WorkspaceDomain.Asset;
        }

        if (IsDevOps(normalized, fileName, ext, text))
        {
            return WorkspaceDomain.DevOps;
        }

        if (IsDocumentation(normalized, fileName, ext))
        {
            return WorkspaceDomain.Documentation;
        }

        if (IsConfiguration(normalized, fileName, ext))
        {
            return WorkspaceDomain.Configuration;
        }

        if (IsTest(normalized, fileName, text))
        {
            return WorkspaceDomain.Test;
        }

        if (IsDatabase(normalized, fileName, text))
        {
            return WorkspaceDomain.Database;
        }

        if (IsFrontend(normalized, fileName, ext, text))
        {
            return WorkspaceDomain.Frontend;
        }

        if (IsBackend(normalized, fileName, ext, text))
        {
            return WorkspaceDomain.Backend;
        }

        if (IsShared(normalized, fileName))
        {
            return WorkspaceDomain.Shared;
        }

        return WorkspaceDomain.Unknown;
    }

    private static bool IsFrontend(string path, string fileName, string ext, string text)
    {
        if (ext is ".tsx" or ".jsx" or ".css" or ".scss" or ".less" or ".sass")
        {
            return true;
        }

        if (ContainsAny(path, "/components/", "/pages/", "/views/", "/layouts/", "/widgets/", "/composables/", "/hooks/", "/styles/", "/theme/"))
        {
            return true;
        }

        if (ContainsAny(fileName, "component", "page", "view", "layout", "renderer", "render", "widget"))
        {
            return true;
        }

        return ContainsAny(text, "react", "useState", "useEffect", "className=", "style={{", "<template", "vue", "svelte");
    }

    private static bool IsBackend(string path, string fileName, string ext, string text)
    {
        if (ext == ".cs" && ContainsAny(path, "/controllers/", "/services/", "/repositories/", "/middleware/", "/handlers/", "/api/"))
        {
            return true;
        }

        if (ContainsAny(fileName, "controller", "service", "repository", "handler", "middleware"))
        {
            return true;
        }

        return ContainsAny(text, "ControllerBase", "[HttpGet", "[HttpPost", "IActionResult", "DbSet<") && ext == ".cs";
    }

    private static bool IsDatabase(string path, string fileName, string text)
    {
        if (ContainsAny(path, "/migrations/", "/entities/", "/models/", "/schema/", "/sql/"))
        {
            return true;
        }

        if (ContainsAny(fileName, "dbcontext", "migration", "entity", "seed", "schema"))
        {
            return true;
        }

        return ContainsAny(text, "DbContext", "migrationBuilder", "CREATE TABLE", "ALTER TABLE", "HasKey(", "EntityTypeBuilder");
    }

    private static bool IsTest(string path, string fileName, string text)
    {
        if (ContainsAny(path, "/tests/", ".tests/", "/spec/", "/__tests__/"))
        {
            return true;
        }

        if (ContainsAny(fileName, "test", "tests", "spec"))
        {
            return true;
        }

        return ContainsAny(text, "[Fact]", "[Theory]", "describe(", "expect(", "Assert.")
            || Regex.IsMatch(text, @"\bit\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool IsConfiguration(string path, string fileName, string ext)
    {
        if (ext is ".json" or ".yaml" or ".yml" or ".toml" or ".ini" or ".config" or ".props" or ".targets")
        {
            return true;
        }

        return ContainsAny(fileName, "appsettings", "settings", "config", ".env");
    }

    private static bool IsDocumentation(string path, string fileName, string ext)
    {
        if (ext is ".md" or ".rst" or ".txt")
        {
            return true;
        }

        return ContainsAny(fileName, "readme", "guide", "overview", "changelog", "contributing");
    }

    private static bool IsDevOps(string path, string fileName, string ext, string text)
    {
        if (ContainsAny(path, "/.github/", "/pipelines/", "/workflows/", "/helm/", "/k8s/", "/terraform/", "/infra/")
            || ContainsAny(fileName, "dockerfile", "docker-compose", "jenkinsfile", "azure-pipelines", "github-actions"))
        {
            return true;
        }

        if (ext is ".tf" or ".ps1" or ".sh")
        {
            return true;
        }

        if (Regex.IsMatch(text, @"(?m)^\s*from\s+[^\n]+\bimport\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return false;
        }

        return ContainsAny(text, "docker", "kubectl", "helm ", "terraform ", "runs-on:", "image:");
    }

    private static bool IsShared(string path, string fileName)
    {
        if (ContainsAny(path, "/shared/", "/common/", "/core/", "/utils/", "/helpers/", "/lib/"))
        {
            return true;
        }

        return ContainsAny(fileName, "shared", "common", "helper", "util");
    }

    private static bool IsGenerated(string path, string fileName, string? content)
    {
        if (ContainsAny(path, "/bin/", "/obj/", "/dist/", "/build/", "/coverage/", "/generated/", "/node_modules/")
            || ContainsAny(fileName, ".g", ".generated", "designer"))
        {
            return true;
        }

        return ContainsAny(content ?? string.Empty, "<auto-generated", "@generated");
    }

    private static bool IsAsset(string ext)
    {
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".ico" or ".webp" or ".woff" or ".woff2" or ".ttf";
    }

    private static string Normalize(string? path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? string.Empty
            : path.Replace('\\', '/').ToLowerInvariant();
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        return !string.IsNullOrWhiteSpace(text)
            && values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }
}
