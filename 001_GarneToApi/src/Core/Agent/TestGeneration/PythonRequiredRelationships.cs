using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// The relationships a Python model has to have, read from the data code the acceptance tests build through
/// (see <see cref="RequiredRelationChain"/>): Django <c>ForeignKey</c> / <c>OneToOneField</c> fields, and
/// SQLAlchemy <c>Column</c> / <c>mapped_column</c> columns with a <c>ForeignKey</c>.
/// </summary>
/// <remarks>
/// A field is required exactly when the rest of its declaration does not make it optional - Django with
/// <c>null=True</c>, SQLAlchemy with <c>nullable=True</c> or a <c>Mapped[... | None]</c> annotation.
/// The parse is line based and never imports the code it reads - it must run against any repository.
/// A Python class body is collected by indentation, so it never reads past its own functions.
/// </remarks>
public static class PythonRequiredRelationships
{
    private static readonly Regex ClassLine = new(
        @"^class\s+(\w+)\s*(?:\([^)]*\))?\s*:", RegexOptions.CultureInvariant);

    /// <summary>A field that names another model: <c>field = models.ForeignKey(Other, ...)</c>.</summary>
    private static readonly Regex DjangoField = new(
        @"^\s+(\w+)\s*=\s*(?:models\.)?(ForeignKey|OneToOneField)\s*\(", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// A SQLAlchemy column: <c>field = Column(...)</c> or <c>field: Mapped[...] = mapped_column(...)</c>. The
    /// annotation may contain spaces and commas, so it is read up to the line's <c>=</c>.
    /// </summary>
    private static readonly Regex AlchemyField = new(
        @"^\s+(\w+)\s*(?::\s*([^=\n]+?))?\s*=\s*(?:sa\.|sqlalchemy\.)?(Column|mapped_column)\s*\(", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>The name a SQLAlchemy class maps to: <c>__tablename__ = 'sections'</c>.</summary>
    private static readonly Regex TableName = new(
        @"^\s+__tablename__\s*=\s*['""](\w+)['""]", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>The target of a SQLAlchemy foreign key: <c>ForeignKey('sections.id')</c>.</summary>
    private static readonly Regex ForeignKeyTarget = new(
        @"ForeignKey\s*\(\s*['""](\w+)\.\w+['""]", RegexOptions.CultureInvariant);

    /// <summary>The target of a Django field: <c>ForeignKey(Section, on_delete=...)</c> or <c>to='myapp.Section'</c>.</summary>
    private static readonly Regex DjangoTarget = new(
        @"^\s*(?:to\s*=\s*)?['""]?([\w.]+)['""]?", RegexOptions.CultureInvariant);

    /// <summary>
    /// The prompt block for the relationships <paramref name="codePaths"/>' models have, or null when nothing asks
    /// for one.
    /// </summary>
    public static string For(string workspaceRoot, IEnumerable<string> codePaths)
    {
        // No workspace means no block at all, the same null as when no model has a required
        // relationship.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || !Directory.Exists(workspaceRoot))
        {
            return null;
        }

        // Any unreadable file drops the whole block rather than reporting a partial set of
        // relationships.
        List<PythonClass> classes;
        try
        {
            classes = RequiredRelationChain.SourceFiles(workspaceRoot, ".py")
                .SelectMany(file => Classes(File.ReadAllText(file)))
                .ToList();
        }
        catch (Exception)
        {
            return null;
        }

        // Only targets that are classes in this repository count; a ForeignKey to a library model
        // never becomes a relation.
        var knownClasses = classes.Select(type => type.Name)
            .ToHashSet(StringComparer.Ordinal);
        var sqlAlchemyTables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var type in classes)
        {
            var table = TableName.Match(type.Body);
            if (table.Success)
            {
                // When two classes claim one table name, the first one read keeps it.
                sqlAlchemyTables.TryAdd(table.Groups[1].Value, type.Name);
            }
        }

        var byModel = new Dictionary<string, List<RequiredRelation>>(StringComparer.Ordinal);
        var framework = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var type in classes)
        {
            // Django fields and SQLAlchemy columns are collected from the same class, so a model
            // written in either style is covered.
            foreach (var relation in Django(type, knownClasses).Concat(SqlAlchemy(type, sqlAlchemyTables)))
            {
                var list = byModel.TryGetValue(type.Name, out var existing)
                    ? existing
                    : byModel[type.Name] = [];
                list.Add(relation);
                // Django reasons start with "Django" and SQLAlchemy reasons with "SQLAlchemy", so
                // the prefix alone names the framework; the sorted set lists each at most once, in
                // a stable order.
                framework.Add(relation.Because.StartsWith("Django", StringComparison.Ordinal) ? "Django models" : "SQLAlchemy models");
            }
        }

        // Null rather than an empty block, so the prompt gets no heading with nothing under it.
        if (byModel.Count == 0)
        {
            return null;
        }

        var fromCode = RequiredRelationChain.NamedIn(RequiredRelationChain.ReadCode(workspaceRoot, codePaths), knownClasses);
        return RequiredRelationChain.Render(
            string.Join(", ", framework),
            "Each of these is a non-nullable foreign key: a row cannot be saved unless its principal row exists, "
                + "so test data creates the principal rows first.",
            byModel, fromCode);
    }

    /// <summary>
    /// Required Django relationships of <paramref name="type"/>: a <c>models.ForeignKey</c> / <c>OneToOneField</c> to
    /// another model without <c>null=True</c>. <c>to='self'</c> is the model itself.
    /// </summary>
    private static IEnumerable<RequiredRelation> Django(PythonClass type, HashSet<string> knownClasses)
    {
        foreach (Match field in DjangoField.Matches(type.Body))
        {
            // The match ends on the opening parenthesis, so Arguments starts there; this index
            // points at it.
            var arguments = RequiredRelationChain.Arguments(type.Body, field.Index + field.Length - 1);
            if (Regex.IsMatch(arguments, @"\bnull\s*=\s*True\b", RegexOptions.CultureInvariant))
            {
                continue;
            }

            // The first argument, bare or quoted, or a to= keyword: 'myapp.Section' becomes
            // Section below, and 'self' becomes the declaring class.
            var target = DjangoTarget.Match(arguments).Groups[1].Value;
            var model = target == "self" ? type.Name : target.Split('.')[^1];
            if (knownClasses.Contains(model))
            {
                yield return new RequiredRelation(
                    type.Name, field.Groups[1].Value, model, $"Django {field.Groups[2].Value} without null=True");
            }
        }
    }

    /// <summary>
    /// Required SQLAlchemy relationships of <paramref name="type"/>: a <c>Column</c> / <c>mapped_column</c> holding a
    /// <c>ForeignKey</c> to another model's table, annotated so no value can be left out.
    /// </summary>
    private static IEnumerable<RequiredRelation> SqlAlchemy(
        PythonClass type, IReadOnlyDictionary<string, string> tables)
    {
        foreach (Match column in AlchemyField.Matches(type.Body))
        {
            var arguments = RequiredRelationChain.Arguments(type.Body, column.Index + column.Length - 1);
            var target = ForeignKeyTarget.Match(arguments);
            // A ForeignKey('sections.id') counts only when some class declares __tablename__ =
            // 'sections'.
            if (!target.Success || !tables.TryGetValue(target.Groups[1].Value, out var model))
            {
                continue;
            }

            var annotation = column.Groups[2].Value;
            // An explicit nullable wins over the annotation; with neither, only a mapped_column
            // annotated Mapped[...] without Optional or None is required. A plain Column without
            // nullable=False is never reported.
            var because = Regex.IsMatch(arguments, @"\bnullable\s*=\s*False\b", RegexOptions.CultureInvariant)
                ? "SQLAlchemy foreign key, nullable=False"
                : Regex.IsMatch(arguments, @"\bnullable\s*=\s*True\b", RegexOptions.CultureInvariant)
                    ? null
                    : column.Groups[3].Value == "mapped_column"
                        && annotation.Contains("Mapped[", StringComparison.Ordinal)
                        && !annotation.Contains("Optional", StringComparison.Ordinal)
                        && !annotation.Contains("None", StringComparison.Ordinal)
                            ? "SQLAlchemy foreign key, " + annotation.Trim() + " is not Optional"
                            : null;
            if (because != null)
            {
                yield return new RequiredRelation(type.Name, column.Groups[1].Value, model, because);
            }
        }
    }

    /// <summary>The classes in a file: a <c>class Name</c> line and the lines indented under it.</summary>
    private static IEnumerable<PythonClass> Classes(string text)
    {
        // Lines are split on \n after folding \r\n, so the indentation test on the first character
        // works for both line endings.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var match = ClassLine.Match(lines[index]);
            if (!match.Success)
            {
                continue;
            }

            var end = index + 1;
            // Blank lines stay in the body, so a blank line between methods does not end the
            // class; the first unindented line does.
            while (end < lines.Length && (lines[end].Length == 0 || char.IsWhiteSpace(lines[end][0])))
            {
                end++;
            }

            yield return new PythonClass(match.Groups[1].Value, string.Join("\n", lines[(index + 1)..end]));
            // Resume at the line that ended the body, since that line may itself start the next
            // class.
            index = end - 1;
        }
    }

    private sealed record PythonClass(string Name, string Body);
}
