namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Lines a stage's edits up with the files the run already created: slashes and leading "./" or
/// "/" are normalized, a path that names a created file in another casing takes the created
/// file's spelling, and when one stage writes the same path twice the last write wins.
/// </summary>
public static class ScaffoldPathNormalizer
{
    public static IReadOnlyList<ScaffoldFileEdit> Normalize(
        IReadOnlyCollection<string> created,
        IReadOnlyList<ScaffoldFileEdit> edits)
    {
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in created)
        {
            known.TryAdd(Clean(path), Clean(path));
        }

        var result = new List<ScaffoldFileEdit>();
        var indexByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var edit in edits)
        {
            var path = Clean(edit.TargetPath);
            if (known.TryGetValue(path, out var existing))
            {
                path = existing;
            }

            var normalized = edit with { TargetPath = path };
            if (indexByPath.TryGetValue(path, out var index))
            {
                result[index] = normalized;
            }
            else
            {
                indexByPath[path] = result.Count;
                result.Add(normalized);
            }
        }

        return result;
    }

    private static string Clean(string path)
    {
        var value = path.Replace('\\', '/').Trim();
        while (value.StartsWith("./", StringComparison.Ordinal))
        {
            value = value[2..];
        }

        return value.TrimStart('/');
    }
}
