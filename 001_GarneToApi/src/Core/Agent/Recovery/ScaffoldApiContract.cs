namespace GarneTo.Api.Core.Agent.Recovery;

using System.Text.RegularExpressions;

/// <summary>
/// Cross-layer checks for scaffolds: which API paths the frontend calls, and which
/// routes the backend declares.
/// </summary>
/// <remarks>
/// Cross-layer contract integrity can be checked without parsing either language's AST:
/// what the frontend calls is extractable with string scanning (even for patterns the model
/// invents, like <c>api.get('/tasks')</c> against a client with base URL <c>/api</c>), and
/// what the backend serves is readable off route literals. The shared language is
/// <b>HTTP paths</b>, and any reasonable model has to stay faithful to those.
/// </remarks>
public static class ScaffoldApiContract
{
    /// <summary>Backstop against a pathological file exhausting the CPU.</summary>
    private static readonly TimeSpan MatchBudget = TimeSpan.FromSeconds(2);

    /// <summary>An endpoint the frontend reaches for, and where it asks.</summary>
    public sealed record CalledEndpoint(string Path, string SourceFile);

    /// <summary>
    /// HTTP endpoints the frontend calls. Covers two styles, since a client created with a
    /// <c>/api</c> base URL typically gets suffix-call wrappers appended:
    /// base URL + <c>api.get('/tasks')</c> → <c>/api/tasks</c>, and quoted path literals like
    /// <c>'/api/hello'</c>. Only the static part of a template URL is taken.
    /// </summary>
    public static IReadOnlyList<CalledEndpoint> ExtractCalledEndpoints(IReadOnlyList<(string Path, string Content)> files)
    {
        var endpoints = new List<CalledEndpoint>();
        // Case-insensitive, so paths differing only in case are reported once, from the first file
        // that calls them.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files ?? Array.Empty<(string Path, string Content)>())
        {
            if (!IsFrontendSource(file.Path))
            {
                continue;
            }

            var content = file.Content ?? string.Empty;

            // Suffix calls go first, so a path found both ways keeps the file of its suffix call;
            // the shared set also stops a literal "/api/x" from repeating an expanded one.
            foreach (var suffixCall in SuffixCallsAgainstBase(content))
            {
                if (seen.Add(suffixCall))
                {
                    endpoints.Add(new CalledEndpoint(suffixCall, file.Path));
                }
            }

            // The closing character may be "$", which takes the static head of a template such as
            // `/api/tasks/${id}` as "/api/tasks/".
            foreach (Match match in Regex.Matches(
                content,
                @"['""`](?<path>/api/[A-Za-z0-9_\-/]*)['""`$]",
                RegexOptions.None,
                MatchBudget))
            {
                // Trailing slashes are trimmed so "/api/tasks/" and "/api/tasks" count once; a
                // bare "/api/" trims to "/api" and fails the length test below.
                var path = match.Groups["path"].Value.TrimEnd('/');
                if (path.Length > "/api".Length && seen.Add(path))
                {
                    endpoints.Add(new CalledEndpoint(path, file.Path));
                }
            }
        }

        return endpoints;
    }

    /// <summary>
    /// Routes the backend declares, normalized to a leading slash with no trailing one.
    /// Reads C# files only: ASP.NET's <c>[Route]</c> attributes (with <c>[controller]</c>
    /// resolved from the controller class name) and <c>MapGet</c>/<c>MapPost</c>-style calls.
    /// </summary>
    public static IReadOnlyList<string> ExtractDeclaredRoutes(IReadOnlyList<(string Path, string Content)> files)
    {
        var routes = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files ?? Array.Empty<(string Path, string Content)>())
        {
            if (!file.Path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = file.Content ?? string.Empty;

            foreach (Match match in Regex.Matches(
                content,
                @"\[Route\(""(?<route>[^""]+)""\)\]",
                RegexOptions.None,
                MatchBudget))
            {
                var route = match.Groups["route"].Value;
                // "[controller]" takes the name of the first "...Controller" class in the file, so
                // a file holding several controllers resolves them all to the first name.
                if (route.Contains("[controller]", StringComparison.OrdinalIgnoreCase))
                {
                    var controller = Regex.Match(
                        content,
                        @"class\s+(?<name>[A-Za-z0-9_]+)Controller",
                        RegexOptions.None,
                        MatchBudget);
                    // A templated route whose class cannot be found is dropped rather than kept
                    // with the token unresolved.
                    if (!controller.Success)
                    {
                        continue;
                    }

                    route = route.Replace("[controller]", controller.Groups["name"].Value, StringComparison.OrdinalIgnoreCase);
                }

                // Leading and trailing slashes are normalized so "api/tasks/" and "/api/tasks"
                // compare equal with what the frontend calls.
                var normalized = "/" + route.Trim('/');
                if (seen.Add(normalized))
                {
                    routes.Add(normalized);
                }
            }

            foreach (Match match in Regex.Matches(
                content,
                @"Map(?:Get|Post|Put|Delete|Patch)\(\s*""(?<route>/[^""]*)""",
                RegexOptions.None,
                MatchBudget))
            {
                var normalized = "/" + match.Groups["route"].Value.Trim('/');
                if (seen.Add(normalized))
                {
                    routes.Add(normalized);
                }
            }
        }

        return routes;
    }

    /// <summary>
    /// Builds a one-line description of a mismatch: the closest declared route when it shares
    /// more than <c>/api/</c> with the called path, otherwise a plain statement of the gap.
    /// </summary>
    public static string DescribeMissingEndpoint(string called, IReadOnlyList<string> declaredRoutes)
    {
        // Ties in shared-prefix length keep declared order, since the sort is stable.
        var closest = declaredRoutes
            .OrderByDescending(route => SharedPrefixLength(route, called))
            .FirstOrDefault();

        // "/api/".Length is 5: "/api/tasks" against "/api/users" shares 5 characters and gets the
        // plain message, while against "/api/taskList" it shares 9 and names that route.
        if (closest is null || SharedPrefixLength(closest, called) <= "/api/".Length)
        {
            return $"the frontend calls {called}, which the backend does not serve";
        }

        return $"the frontend calls {called}, but the backend declares {closest}";
    }

    /// <summary>
    /// Expands an axios-style instance: <c>axios.create({ baseURL: '/api' })</c> plus
    /// <c>api.get('/hello')</c>, giving back the full <c>/api/hello</c> a caller meant.
    /// Only base URLs that are root-relative paths starting with <c>/api</c> are considered.
    /// </summary>
    private static IEnumerable<string> SuffixCallsAgainstBase(string content)
    {
        // Only the first base-URL assignment in a file is used; suffix calls are resolved against
        // it even when they go through a different client.
        Match baseUrl = Regex.Match(
            content,
            @"(?:baseURL|baseUrl|API_BASE|API_URL|BASE_URL)\s*[:=]\s*['""`](?<base>/[A-Za-z0-9_\-/]*)['""`]",
            RegexOptions.None,
            MatchBudget);

        if (!baseUrl.Success)
        {
            yield break;
        }

        string prefix = "/" + baseUrl.Groups["base"].Value.Trim('/');
        // A base such as "/v1" yields nothing, so its suffix calls are never reported as missing
        // "/api" endpoints.
        if (!prefix.StartsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The optional "<...>" allows a TypeScript generic such as "api.get<Task[]>('/tasks')".
        foreach (Match match in Regex.Matches(
            content,
            @"\.(?:get|post|put|patch|delete)\s*(?:<[^>]*>)?\s*\(\s*['""`](?<suffix>/[A-Za-z0-9_\-/]*)['""`$]",
            RegexOptions.IgnoreCase,
            MatchBudget))
        {
            var suffix = match.Groups["suffix"].Value.TrimEnd('/');
            // A bare "/" or empty suffix would just repeat the base URL, so it is skipped.
            if (suffix.Length <= 1)
            {
                continue;
            }

            var full = prefix + suffix;
            if (seen.Add(full))
            {
                yield return full;
            }
        }
    }

    /// <summary>Frontend scaffolds only; backend files are what declare the routes.</summary>
    private static bool IsFrontendSource(string path)
    {
        var normalized = path.Replace('\\', '/');
        // Vendored packages are skipped so library code does not count as calls made by the
        // scaffold.
        if (normalized.Contains("/node_modules/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalized.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".tsx", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".jsx", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(".vue", StringComparison.OrdinalIgnoreCase);
    }

    private static int SharedPrefixLength(string left, string right)
    {
        var length = Math.Min(left.Length, right.Length);
        var shared = 0;
        while (shared < length
            && char.ToLowerInvariant(left[shared]) == char.ToLowerInvariant(right[shared]))
        {
            shared++;
        }

        return shared;
    }
}
