/*
 * Finds required to-one associations between Java entity classes by regex and renders them as
 * guidance for building test data. For reads every .java source file and records each @Entity
 * class name with the text after its declaration. It then scans that text for annotated fields
 * whose type is another entity. A field counts only when it is @ManyToOne or @OneToOne and is made
 * required by optional = false, a non-nullable @JoinColumn or @NotNull. The relations go to
 * RequiredRelationChain together with the entity names that the given code paths mention.
 */
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// Reports the required relationships among JPA entities, then checks whether
/// the code involved in a failing Java test creates/persists those endpoints.
/// </summary>
public static class JpaRequiredRelationships
{
    private static readonly Regex EntityClass = new(
        @"@Entity\b[\s\S]*?\bclass\s+(\w+)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures a run of annotations, whose arguments may nest one level of parentheses, then
    /// optional modifiers, the type and the name of a field ending in a semicolon, with or without
    /// an initializer. Group 1 holds the annotations, group 2 the type and group 3 the name.
    /// </summary>
    private static readonly Regex AnnotatedField = new(
        @"((?:@\w+(?:\s*\((?:[^()]|\([^()]*\))*\))?\s*)+)(?:(?:private|protected|public|final|transient)\s+)*(\w+)\s+(\w+)\s*(?:=[^;]*)?;",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Renders required model relationships when the workspace contains simple
    /// Java entity classes and association annotations. Returns null instead of
    /// guessing when the model cannot be inspected locally.
    /// </summary>
    public static string? For(
        string? workspaceRoot,
        IEnumerable<string?> codePaths)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) ||
            !Directory.Exists(workspaceRoot))
        {
            return null;
        }

        var entityClasses = new Dictionary<string, string>(StringComparer.Ordinal);
        string content;
        Match? classMatch;

        // Any read or enumeration error makes the whole answer null rather than a partial model.
        try
        {
            foreach (var path in RequiredRelationChain.SourceFiles(workspaceRoot, ".java"))
            {
                content = File.ReadAllText(path);
                classMatch = EntityClass.Match(content);
                if (classMatch is { Success: true })
                {
                    // The first file to declare a name wins. The stored body begins after the
                    // class name, so it holds the class's fields.
                    entityClasses.TryAdd(
                        classMatch.Groups[1].Value,
                        content[(classMatch.Index + classMatch.Length)..]);
                }
            }
        }
        catch (Exception)
        {
            return null;
        }

        var required = new Dictionary<string, List<RequiredRelation>>(
            StringComparer.Ordinal);
        foreach (var (owner, body) in entityClasses)
        {
            foreach (Match field in AnnotatedField.Matches(body))
            {
                var annotations = field.Groups[1].Value;
                var target = field.Groups[2].Value;
                // Only to-one associations whose type is itself a known entity are considered;
                // collections and plain columns are skipped.
                if (!entityClasses.ContainsKey(target) ||
                    !Regex.IsMatch(
                        annotations,
                        @"@(?:ManyToOne|OneToOne)\b",
                        RegexOptions.CultureInvariant))
                {
                    continue;
                }

                // Three spellings of the same requirement; the first one found
                // is the reason reported.
                var reason = Regex.IsMatch(annotations, @"\boptional\s*=\s*false\b", RegexOptions.CultureInvariant)
                    ? "JPA association with optional = false"
                    : Regex.IsMatch(annotations, @"@JoinColumn\s*\([^)]*\bnullable\s*=\s*false\b", RegexOptions.CultureInvariant)
                        ? "JPA @JoinColumn(nullable = false)"
                        : Regex.IsMatch(annotations, @"@NotNull\b", RegexOptions.CultureInvariant)
                            ? "JPA association marked @NotNull"
                            : null;

                if (reason is not null)
                {
                    if (!required.TryGetValue(owner, out var relations)) relations = required[owner] = new List<RequiredRelation>();
                    relations.Add(new(owner, field.Groups[3].Value, target, reason));
                }
            }
        }

        // With no required association there is nothing to render, so the result is null rather
        // than an empty section.
        if (required.Count == 0)
        {
            return null;
        }

        // The entity names found in the code under test are passed alongside the relations.
        var mentioned = RequiredRelationChain.NamedIn(
            RequiredRelationChain.ReadCode(workspaceRoot, codePaths),
            entityClasses.Keys);

        return RequiredRelationChain.Render("JPA entities", "Each of these is a required association: the entity cannot be persisted without its principal, so test data creates and links the principal entities first.", required, mentioned);
    }
}
