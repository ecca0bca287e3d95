/*
 * Keeps prompt templates in memory, grouped by id and then by version. It serves lookups of one
 * version, of the latest version, of all templates for a purpose, or of all templates. Ids and
 * version keys match case-insensitively. The concurrent outer dictionary handles adding ids, and
 * each per-id version list is locked during every read and write.
 */
using System.Collections.Concurrent;

namespace GarneTo.Api.Core.Agent.Prompts;

public sealed class PromptRegistry
{
    /// <summary>
    /// The outer key is the template id. The inner list is keyed by the version's string form, so
    /// its own order is by text, not by number.
    /// </summary>
    private readonly ConcurrentDictionary<string, SortedList<string, PromptTemplate>> _templates =
        new(StringComparer.OrdinalIgnoreCase);

    public PromptTemplate Register(PromptTemplate template)
    {
        if (string.IsNullOrWhiteSpace(template.Id))
        {
            throw new ArgumentException("Prompt template id is required.", nameof(template));
        }

        if (string.IsNullOrWhiteSpace(template.Purpose))
        {
            throw new ArgumentException("Prompt template purpose is required.", nameof(template));
        }

        // Validation runs first, so an invalid template never creates a version list for its id.
        var versions = _templates.GetOrAdd(
            template.Id,
            _ => new SortedList<string, PromptTemplate>(StringComparer.OrdinalIgnoreCase));

        lock (versions)
        {
            // Registering the same id and version again replaces the earlier template.
            versions[template.Version.ToString()] = template;
        }

        return template;
    }

    public PromptTemplate Get(string id, PromptVersion? version = null)
    {
        // An unknown id throws here, whereas TryGet returns null in the same case.
        if (!_templates.TryGetValue(id, out var versions))
        {
            throw new InvalidOperationException($"Prompt template '{id}' was not registered.");
        }

        lock (versions)
        {
            if (version is not null)
            {
                if (!versions.TryGetValue(version.ToString(), out var template))
                {
                    throw new InvalidOperationException($"Prompt template '{id}' version '{version}' was not registered.");
                }

                return template;
            }

            // "Latest" means the highest version, ordered numerically by major and then minor
            // version; for example "1.10" is later than "1.9".
            return versions.Values
                .OrderBy(template => template.Version.Major)
                .ThenBy(template => template.Version.Minor)
                .Last();
        }
    }

    public PromptTemplate? TryGet(string id, PromptVersion? version = null)
    {
        if (!_templates.TryGetValue(id, out var versions))
        {
            return null;
        }

        lock (versions)
        {
            if (version is not null)
            {
                return versions.TryGetValue(version.ToString(), out var template) ? template : null;
            }

            // Uses the same latest-version rule as Get. OrderBy is stable, so among templates with
            // equal Major and Minor, the one last in the list's string order is returned.
            return versions.Values
                .OrderBy(template => template.Version.Major)
                .ThenBy(template => template.Version.Minor)
                .LastOrDefault();
        }
    }

    public IReadOnlyList<PromptTemplate> GetByPurpose(string purpose)
    {
        // Each version list is copied under its own lock before filtering, so sorting works on
        // snapshots. Results are ordered by id, then numerically by version.
        return _templates.Values
            .SelectMany(versions =>
            {
                lock (versions)
                {
                    return versions.Values.ToArray();
                }
            })
            .Where(template => string.Equals(template.Purpose, purpose, StringComparison.OrdinalIgnoreCase))
            .OrderBy(template => template.Id, StringComparer.OrdinalIgnoreCase)
            .ThenBy(template => template.Version.Major)
            .ThenBy(template => template.Version.Minor)
            .ToArray();
    }

    public IReadOnlyList<PromptTemplate> GetAll()
    {
        // Uses the same snapshots and ordering as GetByPurpose, without the purpose filter.
        return _templates.Values
            .SelectMany(versions =>
            {
                lock (versions)
                {
                    return versions.Values.ToArray();
                }
            })
            .OrderBy(template => template.Id, StringComparer.OrdinalIgnoreCase)
            .ThenBy(template => template.Version.Major)
            .ThenBy(template => template.Version.Minor)
            .ToArray();
    }
}
