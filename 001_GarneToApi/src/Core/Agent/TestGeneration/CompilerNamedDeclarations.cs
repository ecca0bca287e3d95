using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Text;
using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.TestGeneration;

public static class CompilerNamedDeclarations
{
    private const int MaxTypes = 8;
    private const int MaxCharactersPerFile = 4_000;
    private const int MaxCharactersTotal = 16_000;
    private const int MaxUsedTypes = 30;
    private const int MaxCalledBodyCharacters = 6_000;
    private const int MaxCalledBodiesTotal = 12_000;
    private const int MaxEnclosingCharacters = 14_000;
    private static readonly Regex QuotedName = new(@"'([A-Za-z_][A-Za-z0-9_\.<>]*)'", RegexOptions.Compiled);
    private static readonly Regex MissingMember = new(@"'([A-Za-z_][A-Za-z0-9_\.<>]*)' does not contain a definition for '", RegexOptions.Compiled);
    private static readonly Regex MissingType = new("name '[^']+' could not be found", RegexOptions.Compiled);
    private static readonly Regex TypeDeclaration = new(@"\b(?:class|record|struct|interface|enum)\s+([A-Z][A-Za-z0-9_]*)", RegexOptions.Compiled);
    private static readonly Regex TypeNameInSignature = new(@"\b[A-Z][A-Za-z0-9_]*\b", RegexOptions.Compiled);
    private static readonly Regex DbSetProperty = new(@"DbSet<\s*([A-Za-z_][A-Za-z0-9_]*)\s*>\s+([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);
    private static readonly Regex HunkStart = new(@"^@@ -\d+(?:,\d+)? \+(\d+)(?:,(\d+))?", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex NotFoundNamed = new(@"name '([A-Za-z_][A-Za-z0-9_]*)' could not be found", RegexOptions.Compiled);

    /// <summary>
    /// Every application type that the code under test at `<paramref name="targetPath" />` names,
    /// and the types those are declared in terms of, as an outline of each under the path of the
    /// file that declares it.
    /// </summary>
    /// <remarks>
    /// A target that uses no application type at all is returned as `null`.
    /// </remarks>
    public static string? UsedBy(string workspaceRoot, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) ||
            string.IsNullOrWhiteSpace(targetPath) ||
            !targetPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var absolute = Path.Combine(workspaceRoot, targetPath.Replace('/', Path.DirectorySeparatorChar));
        string targetContent;
        try
        {
            targetContent = File.ReadAllText(absolute);
        }
        catch (Exception)
        {
            return null;
        }

        CompilationUnitSyntax root;
        try
        {
            root = CSharpSyntaxTree.ParseText(targetContent).GetCompilationUnitRoot();
        }
        catch (Exception)
        {
            return null;
        }

        var roles = new SourceFileRoles(workspaceRoot);
        var declaredIn = new Dictionary<string, string>(StringComparer.Ordinal);
        var qualifierOf = new Dictionary<string, string>(StringComparer.Ordinal);
        string[] sources;
        try
        {
            // Only application sources declare the application's own types - a test double or
            // generated file is not what the code under test must agree with, and dependency and
            // build output are not the application either.
            sources = Directory.EnumerateFiles(workspaceRoot, "*.cs", SearchOption.AllDirectories)
                .Where(path => !IsDependencyOrBuildOutput(path))
                .Where(path => roles.Classify(path) == SourceFileRole.Source).ToArray();
        }
        catch (Exception)
        {
            return null;
        }

        foreach (var source in sources)
        {
            string content;
            try
            {
                content = File.ReadAllText(source);
            }
            catch (Exception)
            {
                continue;
            }

            // First declaration wins.
            foreach (Match match in TypeDeclaration.Matches(content))
            {
                declaredIn.TryAdd(match.Groups[1].Value, source);
            }

            foreach (Match match in DbSetProperty.Matches(content))
            {
                qualifierOf.TryAdd(match.Groups[2].Value, match.Groups[1].Value);
            }
        }

        var wanted = new List<string>();
        var outlines = new Dictionary<string, string?>(StringComparer.Ordinal);
        void Want(string name)
        {
            if (declaredIn.ContainsKey(name) && !wanted.Contains(name))
            {
                wanted.Add(name);
            }
        }

        string? OutlineOf(string name)
        {
            if (!outlines.TryGetValue(name, out var outline))
            {
                try
                {
                    outline = CompilerNamedDeclarations.CSharpOutline(File.ReadAllText(declaredIn[name]), name);
                }
                catch (Exception)
                {
                    outline = null;
                }

                outlines[name] = outline;
            }

            return outline;
        }

        // The target's own declared shapes first: the types it is declared in terms of are the
        // ones a missing type is most likely to concern.
        foreach (var declaration in root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
        {
            Want(declaration.Identifier.Text);
        }

        foreach (var simple in root.DescendantNodes().OfType<SimpleNameSyntax>())
        {
            Want(simple.Identifier.Text);
            // A query over `context.Todos` is over `TodoItem` no matter how the property is named.
            if (qualifierOf.TryGetValue(simple.Identifier.Text, out var element))
            {
                Want(element);
            }
        }

        // Then what those types are declared in terms of - this is where the entity the listing
        // projects lives, since the code under test only ever names the controller and the context.
        foreach (var name in wanted.ToArray())
        {
            var outline = OutlineOf(name);
            if (outline is null || DbSetProperty.IsMatch(outline))
            {
                continue;
            }

            foreach (Match typeName in TypeNameInSignature.Matches(outline))
            {
                Want(typeName.Value);
            }
        }

        var builder = new StringBuilder();
        foreach (var name in wanted.Take(MaxUsedTypes))
        {
            var outline = OutlineOf(name);
            if (outline is null || builder.Length + outline.Length > MaxCharactersTotal)
            {
                continue;
            }

            builder.Append("--- ").Append(Path.GetRelativePath(workspaceRoot, declaredIn[name]).Replace('\\', '/')).Append(" ---").AppendLine();
            builder.AppendLine(outline);
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// The body of every method the code under test calls as `Receiver.Method(...)`, resolved
    /// across the change set by name alone.
    /// </summary>
    /// <remarks>
    /// The lookup is deliberately syntactic and approximate: it will miss a method reached only
    /// through inheritance or a helper defined in a file this does not parse, and the bodies of
    /// several declarations under the same name are joined together.
    /// </remarks>
    public static string? CalledBodies(string workspaceRoot, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) ||
            string.IsNullOrWhiteSpace(targetPath) ||
            !targetPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        CompilationUnitSyntax root;
        try
        {
            root = CSharpSyntaxTree.ParseText(File.ReadAllText(Path.Combine(workspaceRoot, targetPath.Replace('/', Path.DirectorySeparatorChar)))).GetCompilationUnitRoot();
        }
        catch (Exception)
        {
            return null;
        }

        var ownTypes = root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>().Select(type => type.Identifier.Text).ToHashSet(StringComparer.Ordinal);
        var calls = root.DescendantNodes().OfType<InvocationExpressionSyntax>()
            .Select(call => call.Expression as MemberAccessExpressionSyntax)
            .Where(access => access?.Expression is IdentifierNameSyntax)
            .Select(access => (Type: ((IdentifierNameSyntax)access!.Expression).Identifier.Text, Method: access.Name.Identifier.Text))
            // A method on the code under test's own type is already in the source the model has;
            // its body in addition would only duplicate it.
            .Where(call => !ownTypes.Contains(call.Type)).Distinct().ToArray();
        if (calls.Length == 0)
        {
            return null;
        }

        var roles = new SourceFileRoles(workspaceRoot);
        string[] sources;
        try
        {
            sources = Directory.EnumerateFiles(workspaceRoot, "*.cs", SearchOption.AllDirectories)
                .Where(path => !IsDependencyOrBuildOutput(path))
                .Where(path => roles.Classify(path) == SourceFileRole.Source).ToArray();
        }
        catch (Exception)
        {
            return null;
        }

        var wantedTypes = calls.Select(call => call.Type).ToHashSet(StringComparer.Ordinal);
        var bodies = new Dictionary<(string Type, string Method), (string File, string Text)>();
        foreach (var source in sources)
        {
            string content;
            try
            {
                content = File.ReadAllText(source);
            }
            catch (Exception)
            {
                continue;
            }

            if (!wantedTypes.Any(type => content.Contains(type, StringComparison.Ordinal)))
            {
                continue;
            }

            var unit = CSharpSyntaxTree.ParseText(content).GetCompilationUnitRoot();
            foreach (var type in unit.DescendantNodes().OfType<TypeDeclarationSyntax>().Where(type => wantedTypes.Contains(type.Identifier.Text)))
            {
                foreach (var method in type.Members.OfType<MethodDeclarationSyntax>().Where(method => calls.Contains((type.Identifier.Text, method.Identifier.Text))))
                {
                    var key = (type.Identifier.Text, method.Identifier.Text);
                    var text = method.ToFullString().Trim();
                    bodies[key] = bodies.TryGetValue(key, out var existing) ? (existing.File, existing.Text + Environment.NewLine + Environment.NewLine + text) : (source, text);
                }
            }
        }

        var builder = new StringBuilder();
        foreach (var call in calls)
        {
            if (!bodies.TryGetValue(call, out var body) || body.Text.Length > MaxCalledBodyCharacters || builder.Length + body.Text.Length > MaxCalledBodiesTotal)
            {
                continue;
            }

            builder.Append("--- ").Append(Path.GetRelativePath(workspaceRoot, body.File).Replace('\\', '/')).Append(" (").Append(call.Type).Append('.').Append(call.Method).Append(", the code under test calls it) ---").AppendLine();
            builder.AppendLine(body.Text).AppendLine();
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// The whole method enclosing each changed line, from the file as it stands, or `null` when no
    /// change sits inside a method.
    /// </summary>
    /// <remarks>
    /// A changed method is small, so it goes in whole and unhunked, within a total bound.
    /// </remarks>
    public static string? EnclosingMethods(string workspaceRoot, IEnumerable<(string Path, string? Diff)> changes)
    {
        var builder = new StringBuilder();
        foreach (var change in changes)
        {
            if (string.IsNullOrWhiteSpace(change.Path) || string.IsNullOrWhiteSpace(change.Diff) || !change.Path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var lines = HunkStart.Matches(change.Diff).SelectMany(hunk =>
            {
                var start = int.Parse(hunk.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                var count = hunk.Groups[2].Success ? int.Parse(hunk.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
                return Enumerable.Range(start, Math.Max(1, count));
            }).ToHashSet();
            if (lines.Count == 0)
            {
                continue;
            }

            SyntaxTree tree;
            try
            {
                tree = CSharpSyntaxTree.ParseText(File.ReadAllText(Path.Combine(workspaceRoot, change.Path.Replace('/', Path.DirectorySeparatorChar))));
            }
            catch (Exception)
            {
                continue;
            }

            foreach (var method in tree.GetCompilationUnitRoot().DescendantNodes().OfType<BaseMethodDeclarationSyntax>())
            {
                var span = method.GetLocation().GetLineSpan();
                var first = span.StartLinePosition.Line + 1;
                var last = span.EndLinePosition.Line + 1;
                if (!lines.Any(line => line >= first && line <= last))
                {
                    continue;
                }

                var text = method.ToFullString().Trim();
                if (builder.Length + text.Length > MaxEnclosingCharacters)
                {
                    continue;
                }

                builder.Append("--- ").Append(change.Path.Replace('\\', '/')).Append(" lines ").Append(first).Append('-').Append(last).Append(" ---").AppendLine();
                builder.AppendLine(text).AppendLine();
            }
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    private static string[] TypeNamesIn(string compilerOutput)
        => compilerOutput
            .Split('\n')
            .Where(line => line.Contains("error", StringComparison.OrdinalIgnoreCase))
            // Take the names each error line gives and keep only the ones that look like a type.
            .SelectMany(NamesATypeIn)
            .Select(name => name.Split('<')[0])
            .Select(name => name.Contains('.') ? name[(name.LastIndexOf('.') + 1)..] : name)
            .Where(name => name.Length > 1 && char.IsUpper(name[0]))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxTypes)
            .ToArray();

    // `'Surface' does not contain a definition for 'Member'` - the missing piece is *on* the
    // surface, so the surface is the name before the `does not contain` - while
    // `name 'X' could not be found` names the missing piece itself.
    //
    // The name before `does not contain` is the *type*, not the member.
    private static IEnumerable<string> NamesATypeIn(string line)
    {
        var whole = MissingMember.Match(line);
        if (whole.Success)
        {
            return [whole.Groups[1].Value];
        }

        return MissingType.IsMatch(line)
            ? []
            : QuotedName.Matches(line).Select(match => match.Groups[1].Value);
    }

    /// <summary>
    /// The workspace-relative path of every file with one of <paramref name="extensions" /> that
    /// declares a type the compiler named by its bare name.
    /// </summary>
    /// <remarks>
    /// Source files come before any other file that declares the same type, and each path is
    /// listed once.
    /// </remarks>
    public static IReadOnlyList<string> DeclaringFiles(string workspaceRoot, string compilerOutput, IReadOnlyCollection<string> extensions)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(compilerOutput) || extensions.Count == 0 || !Directory.Exists(workspaceRoot))
        {
            return [];
        }

        var types = TypeNamesIn(compilerOutput);
        if (types.Length == 0)
        {
            return [];
        }

        string[] files;
        try
        {
            files = Directory.EnumerateFiles(workspaceRoot, "*.*", SearchOption.AllDirectories)
                .Where(path => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) && !IsDependencyOrBuildOutput(path))
                .ToArray();
            // Application sources first, then everything else, each in path order.
            var roles = new SourceFileRoles(workspaceRoot);
            files = [.. files.OrderBy(path => roles.Classify(path) != SourceFileRole.Source ? 1 : 0).ThenBy(path => path, StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception)
        {
            return [];
        }

        // Read each candidate file once and reuse it across the N type patterns instead of N passes
        // over the same workspace (the workspace can hold hundreds of files).
        var contents = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        string? Content(string file)
        {
            if (!contents.TryGetValue(file, out var content))
            {
                try
                {
                    content = File.ReadAllText(file);
                }
                catch (Exception)
                {
                    content = null;
                }

                contents[file] = content;
            }

            return content;
        }

        var result = new List<string>();
        foreach (var type in types)
        {
            var declaration = new Regex($"\\b(class|record|struct|interface|enum|type)\\s+{Regex.Escape(type)}\\b");
            foreach (var absolute in files.Where(path =>
            {
                var content = Content(path);
                return content is not null && declaration.IsMatch(content);
            }))
            {
                var relative = Path.GetRelativePath(workspaceRoot, absolute).Replace('\\', '/');
                if (!result.Contains(relative, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(relative);
                }
            }
        }

        return result;
    }

    public static string? Find(string workspaceRoot, string compilerOutput, string testPath)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(compilerOutput) || !Directory.Exists(workspaceRoot))
        {
            return null;
        }

        var types = TypeNamesIn(compilerOutput);
        var namespaces = NotFoundNamed.Matches(compilerOutput).Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).ToArray();
        if (types.Length == 0 && namespaces.Length == 0)
        {
            return null;
        }

        var extensions = SourceExtensionsFor(testPath);
        string[] files;
        try
        {
            files = Directory.EnumerateFiles(workspaceRoot, "*.*", SearchOption.AllDirectories)
                .Where(path => extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) && !IsDependencyOrBuildOutput(path))
                .ToArray();
        }
        catch (Exception)
        {
            return null;
        }

        var builder = new StringBuilder();
        // Where each name the compiler could not find is declared in a C# document, and how it has
        // to be referred to.
        foreach (var missing in namespaces)
        {
            var qualified = QualifiedDeclaration(workspaceRoot, files, missing);
            if (qualified is not null)
            {
                builder.AppendLine(qualified);
            }
        }

        // For each type the compiler named, the first file that declares it, within a total bound.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in types)
        {
            var declaration = new Regex($"\\b(class|record|struct|interface|enum|type)\\s+{Regex.Escape(type)}\\b");
            foreach (var file in files)
            {
                if (declared.Contains(file) && !file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string content;
                try
                {
                    content = File.ReadAllText(file);
                }
                catch (Exception)
                {
                    continue;
                }

                if (!declaration.IsMatch(content))
                {
                    continue;
                }

                declared.Add(file);
                // The type's outline for a C# file, otherwise the start of the file.
                var outline = file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? CSharpOutline(content, type) : null;
                var declaringText = outline ?? (content.Length > MaxCharactersPerFile ? content[..MaxCharactersPerFile] : content);
                if (builder.Length + declaringText.Length > MaxCharactersTotal)
                {
                    return builder.Length == 0 ? null : builder.ToString();
                }

                builder.Append("--- ").Append(Path.GetRelativePath(workspaceRoot, file).Replace('\\', '/')).Append(" ---").AppendLine();
                builder.AppendLine(declaringText);
                break;
            }
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// Where the type the compiler named is actually declared, and how it has to be written.
    /// </summary>
    private static string? QualifiedDeclaration(string workspaceRoot, IEnumerable<string> files, string name)
    {
        var declaration = new Regex($"\\b(class|record|struct|interface|enum)\\s+{Regex.Escape(name)}\\b");
        foreach (var file in files.Where(file => file.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)))
        {
            string content;
            try
            {
                content = File.ReadAllText(file);
            }
            catch (Exception)
            {
                continue;
            }

            if (!declaration.IsMatch(content))
            {
                continue;
            }

            var declared = CSharpSyntaxTree.ParseText(content).GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>()
                .FirstOrDefault(type => type.Identifier.ValueText == name);
            if (declared is null)
            {
                continue;
            }

            var outside = declared.Ancestors(ascendOutOfTrivia: true).OfType<BaseTypeDeclarationSyntax>().Reverse().Select(type => type.Identifier.ValueText).ToArray();
            var inside = declared.Ancestors(ascendOutOfTrivia: true).OfType<BaseNamespaceDeclarationSyntax>().Reverse().Select(space => space.Name.ToString()).ToArray();
            var fullName = string.Join(".", outside.Append(name));
            var relative = Path.GetRelativePath(workspaceRoot, file).Replace(Path.DirectorySeparatorChar, '/');
            var where = inside.Length == 0 ? string.Empty : $" in namespace `{string.Join(".", inside)}`";
            var advice = $"`{name}` is declared as `{fullName}`{where} ({relative}). Refer to it as `{fullName}`" +
                (inside.Length == 0 ? "." : $" with `using {string.Join(".", inside)};`.");

            // The whole type, normalised, not a window around its name.
            var text = declared.NormalizeWhitespace(indentation: "    ", eol: "\r\n").ToFullString();
            if (text.Length > MaxCharactersPerFile)
            {
                text = text[..MaxCharactersPerFile];
            }

            return advice + Environment.NewLine + "--- " + relative + " ---" + Environment.NewLine + text;
        }

        return null;
    }

    /// <summary>
    /// The declared surface of a C# type - member names and shapes, not bodies.
    /// </summary>
    internal static string? CSharpOutline(string content, string typeName)
    {
        CompilationUnitSyntax unit;
        try
        {
            unit = CSharpSyntaxTree.ParseText(content).GetCompilationUnitRoot();
        }
        catch (Exception)
        {
            return null;
        }

        // The first type declared under that name, nested or not.
        var declaration = unit.DescendantNodes().OfType<BaseTypeDeclarationSyntax>().FirstOrDefault(declaration => declaration.Identifier.Text == typeName);
        if (declaration is null)
        {
            return null;
        }

        var builder = new StringBuilder();
        var space = declaration.Ancestors(ascendOutOfTrivia: true).OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault();
        if (space is not null)
        {
            builder.Append("namespace ").Append(space.Name).AppendLine();
        }

        if (declaration is EnumDeclarationSyntax enumeration)
        {
            builder.Append(enumeration.Modifiers).Append(" enum ").Append(enumeration.Identifier.Text).Append(" { ").Append(string.Join(", ", enumeration.Members.Select(member => member.Identifier.Text))).AppendLine(" }");
            return builder.ToString();
        }

        if (declaration is not TypeDeclarationSyntax type)
        {
            return null;
        }

        builder.Append(type.Modifiers).Append(' ').Append(type.Keyword.Text).Append(' ').Append(type.Identifier.Text).Append(type.TypeParameterList);
        if (type.ParameterList is not null)
        {
            builder.Append(type.ParameterList.NormalizeWhitespace(indentation: "    ", eol: "\r\n").ToString());
        }

        if (type.BaseList is not null)
        {
            builder.Append(' ').Append(type.BaseList.NormalizeWhitespace(indentation: "    ", eol: "\r\n").ToString());
        }

        builder.AppendLine().AppendLine("{");

        var membersArePublicByDefault = type is InterfaceDeclarationSyntax;
        bool IsHidden(SyntaxTokenList modifiers)
            => !(membersArePublicByDefault || !IsPrivate(modifiers)) ||
               modifiers.Any(modifier => modifier.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.PrivateKeyword));

        foreach (var member in type.Members)
        {
            var line = member switch
            {
                // A constructor is collapsed to its signature.
                ConstructorDeclarationSyntax constructor => constructor
                    .WithAttributeLists([]).WithBody(null).WithExpressionBody(null).WithInitializer(null).WithSemicolonToken(default)
                    .NormalizeWhitespace(indentation: "    ", eol: "\r\n").ToString(),
                MethodDeclarationSyntax method when !IsHidden(method.Modifiers) =>
                    method.WithAttributeLists([]).WithBody(null).WithExpressionBody(null).WithSemicolonToken(default)
                        .NormalizeWhitespace(indentation: "    ", eol: "\r\n").ToString(),
                PropertyDeclarationSyntax property when !IsHidden(property.Modifiers) =>
                    $"{property.Modifiers} {property.Type.NormalizeWhitespace(indentation: "    ", eol: "\r\n")} {property.Identifier.Text} {{ {Accessors(property)} }}".Trim(),
                FieldDeclarationSyntax field when !IsHidden(field.Modifiers) =>
                    field.WithAttributeLists([]).NormalizeWhitespace(indentation: "    ", eol: "\r\n").ToString(),
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(line))
            {
                builder.Append("    ").AppendLine(line.Trim());
            }
        }

        builder.AppendLine("}");
        return builder.ToString();
    }

    // A member with no modifiers at all is private by default.
    private static bool IsPrivate(SyntaxTokenList modifiers)
        => modifiers.Count == 0 || modifiers.Any(modifier => modifier.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.PrivateKeyword));

    private static string Accessors(PropertyDeclarationSyntax property) =>
        property.AccessorList is null ? "get;" : string.Join(" ", property.AccessorList.Accessors.Select(accessor => $"{accessor.Modifiers} {accessor.Keyword.Text};".Trim()));

    private static string[] SourceExtensionsFor(string testPath)
    {
        return Path.GetExtension(testPath ?? string.Empty).ToLowerInvariant() switch
        {
            ".cs" => [ ".cs" ],
            ".ts" or ".js" or ".tsx" or ".jsx" or ".mjs" or ".cjs" => [ ".ts", ".tsx", ".js", ".jsx" ],
            ".py" => [ ".py" ],
            _ => [ Path.GetExtension(testPath ?? string.Empty) ],
        };
    }

    internal static bool IsDependencyOrBuildOutput(string path)
    {
        var value = path.Replace('\\', '/');
        return value.Contains("/node_modules/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/bin/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/obj/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/.git/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/.garneto/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/site-packages/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/.venv/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/venv/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/__pycache__/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/.gradle/", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/target/", StringComparison.OrdinalIgnoreCase);
}
}
