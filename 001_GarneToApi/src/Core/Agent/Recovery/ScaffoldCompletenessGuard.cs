using System.Text.RegularExpressions;


namespace GarneTo.Api.Core.Agent.Recovery;



/// <summary>

/// Discovers whether a workspace contains a completed .NET scaffold.

/// </summary>



public static class ScaffoldCompletenessGuard

{

    /// <summary>
    /// Group 2 captures a generic parameter list; interfaces declared with one are put in the set
    /// that exempts them from the gap checks below.
    /// </summary>
    private static readonly Regex InterfaceDeclaration = new(@"\binterface\s+(I[A-Za-z0-9_]+)(\s*<[^>]*>)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    

    /// <summary>
    /// Group 2 is the base list after the colon, up to the first '{' or line break, so a base list
    /// that wraps onto a second line is read only in part. A positional record such as `record
    /// Foo(int X) : IFoo` is matched through the optional parenthesised group.
    /// </summary>
    private static readonly Regex ClassDeclaration = new(

        @"\b(?:class|record)\s+([A-Za-z0-9_]+)\s*(?:<[^>]*>)?\s*(?:\([^)]*\))?\s*:\s*([^{\r\n]+)",

        RegexOptions.Compiled | RegexOptions.CultureInvariant);



    /// <summary>
    /// This is used only as a yes/no gate: files with no namespace declaration are left out of the
    /// duplicate-name scan.
    /// </summary>
    private static readonly Regex NamespaceDeclaration = new(@"\bnamespace\s+([A-Za-z0-9_.]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);



    /// <summary>
    /// This matches the keyword anywhere in the text. That includes nested types and `where T :
    /// class` constraints, so any word that follows `class`, `record` or `struct` counts as a
    /// declaration, with `record struct` and `record class` read as a single keyword.
    /// </summary>
    private static readonly Regex TypeDeclaration = new(

        @"\b(?:record\s+(?:struct|class)|class|record|struct)\s+([A-Za-z0-9_]+)",

        RegexOptions.Compiled | RegexOptions.CultureInvariant);



    /// <summary>
    /// Group 1 is the interface, not the implementation. Callers key the "registered" set by
    /// interface name, so `AddScoped&lt;IFoo, Foo&gt;` and `AddScoped&lt;IFoo&gt;(...)` both mark
    /// IFoo as registered.
    /// </summary>
    private static readonly Regex RegistrationCall = new(

        @"Add(?:Scoped|Transient|Singleton)\s*<\s*(I[A-Za-z0-9_]+)(?:\s*,\s*([A-Za-z0-9_]+))?",

        RegexOptions.Compiled | RegexOptions.CultureInvariant);



    /// <summary>
    /// Treats "interface name followed by a lower-case identifier" as an injection site. For
    /// example, `IOrderService _orders` or `IOrderService orders` in a constructor both record
    /// IOrderService as injected.
    /// </summary>
    private static readonly Regex TypeUsage = new(

        @"\b(I[A-Za-z0-9_]+)\s+_?[a-z][A-Za-z0-9_]*",

        RegexOptions.Compiled | RegexOptions.CultureInvariant);



    /// <summary>
    /// Interfaces ending in one of these suffixes (case-sensitive) are expected to have an
    /// implementation even when nothing injects them.
    /// </summary>
    private static readonly string[] DiContractSuffixes =

    [

        "Service",

        "Repository",

        "Handler",

        "Provider",

        "Manager",

        "Store",

        "Gateway",

        "Client",

        "Factory",

        "UnitOfWork",

    ];



    // Code that hardcodes the Kestrel listening address. Executable C#

    // (Program.cs) takes precedence over appsettings, so any pinned address

    // wins over a dynamically assigned port.

    //

    //   builder.WebHost.UseUrls("http://localhost:5001");

    //   app.Urls.Add("http://localhost:5001");

    //   app.Run("http://localhost:5001");

    //

    // `UseUrls(...)` and `.Urls.Add(...)` statements are removed, and

    // `x.Run("http[s]://...")` / `x.RunAsync("http[s]://...")` become the

    // parameterless `x.Run()` / `x.RunAsync()`. This applies regardless of host.
    private static readonly Regex PinnedUseUrls = new(
        @"^[ \t]*(?:builder\.)?WebHost\.UseUrls\([^;]*\);[ \t]*\r?\n?",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// The receiver can be any identifier, so `app.Urls.Add(...)` and `host.Urls.Add(...)` are both
    /// removed. The whole line and its line break are deleted, which keeps no blank line behind.
    /// </summary>
    private static readonly Regex PinnedUrlsAdd = new(
        @"^[ \t]*\w+\.Urls\.Add\([^;]*\);[ \t]*\r?\n?",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    private static readonly Regex PinnedRunUrl = new(
        @"\b(\w+)\.Run(Async)?\(\s*""https?://[^""]*""\s*\)",
        RegexOptions.CultureInvariant);



    /// <summary>
    /// Matching is purely textual and runs on .cs files only. Interface, class and registration
    /// names are compared ordinally, and the first file seen wins for each interface.
    /// </summary>
    public static DotNetCompletenessReport AnalyzeDotNet(IReadOnlyList<ScaffoldFileSnapshot> files)

    {

        ScaffoldFileSnapshot[] csharp = files

            .Where(f => f.RelativePath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))

            .ToArray();



        if (csharp.Length == 0)

        {

            // With no C# files at all, there is nothing to check and no gaps are reported.
            return DotNetCompletenessReport.Empty;

        }



        Dictionary<string, string> interfaceDeclFile = new(StringComparer.Ordinal);

        HashSet<string> interfacesWithDirectImpl = new(StringComparer.Ordinal);

        Dictionary<string, string> implByInterface = new(StringComparer.Ordinal);

        HashSet<string> registeredImpls = new(StringComparer.Ordinal);

        HashSet<string> injectedInterfaces = new(StringComparer.Ordinal);



        foreach (ScaffoldFileSnapshot file in csharp)

        {

            // A null content is treated as an empty file rather than skipped, so its path still
            // counts for the relevant-file list.
            string content = file.Content ?? string.Empty;



            foreach (Match m in InterfaceDeclaration.Matches(content))

            {

                string iface = m.Groups[1].Value;

                if (m.Groups[2].Success)

                {

                    interfacesWithDirectImpl.Add(iface);

                }



                interfaceDeclFile.TryAdd(iface, file.RelativePath);

            }



            foreach (Match m in ClassDeclaration.Matches(content))

            {

                string cls = m.Groups[1].Value;

                foreach (string baseType in SplitBaseList(m.Groups[2].Value))

                {

                    if (baseType.StartsWith('I') && baseType.Length > 1 && char.IsUpper(baseType[1]))

                    {

                        implByInterface.TryAdd(baseType, cls);

                    }

                }

            }



            foreach (Match m in RegistrationCall.Matches(content))

            {

                registeredImpls.Add(m.Groups[1].Value);

            }



            foreach (Match m in TypeUsage.Matches(content))

            {

                injectedInterfaces.Add(m.Groups[1].Value);

            }

        }



        List<string> unimplemented = [];

        List<string> unregistered = [];



        foreach (string iface in interfaceDeclFile.Keys)

        {

            // Generic interfaces are never reported, because their implementations and
            // registrations are usually closed generic forms that these regexes cannot pair up.
            if (interfacesWithDirectImpl.Contains(iface))

            {

                continue;

            }



            // An interface needs an implementation only if something injects it or its name has a
            // DI suffix. A plain `IComparable`-style contract with neither is ignored.
            bool needsImpl = injectedInterfaces.Contains(iface) || HasDiContractSuffix(iface);

            if (!needsImpl)

            {

                continue;

            }



            // A missing implementation is reported first. An interface is listed as unregistered
            // only when an implementation exists, so it never appears in both lists.
            if (!implByInterface.ContainsKey(iface))

            {

                unimplemented.Add(iface);

            }

            else if (!registeredImpls.Contains(iface))

            {

                unregistered.Add(iface);

            }

        }



        // Sorting ordinally keeps the report stable whatever order the files arrive in.
        unimplemented.Sort(StringComparer.Ordinal);

        unregistered.Sort(StringComparer.Ordinal);



        IReadOnlyList<string> relevant = BuildRelevantFileList(

            csharp,

            interfaceDeclFile,

            unimplemented,

            unregistered);



        // Top-level type names declared in more than one file across the whole

        // source tree, regardless of namespace. Partial declarations are skipped.

        Dictionary<string, HashSet<string>> declarationsByName = new(StringComparer.Ordinal);

        foreach (ScaffoldFileSnapshot file in csharp)

        {

            string content = file.Content ?? string.Empty;

            if (!NamespaceDeclaration.IsMatch(content))

            {

                continue;

            }



            foreach (Match m in TypeDeclaration.Matches(content))

            {

                int typePos = m.Index;

                // This finds the start of the line holding the keyword so its modifiers can be
                // read. For `public partial class Foo`, the slice "public partial " contains
                // "partial" and the type is skipped. At typePos 0, LastIndexOf returns -1 and
                // lineStart becomes 0.
                int lineStart = content.LastIndexOf('\n', Math.Max(0, typePos - 1)) + 1;

                if (content[lineStart..typePos].Contains("partial", StringComparison.Ordinal))

                {

                    continue;

                }



                string name = m.Groups[1].Value;

                if (!declarationsByName.TryGetValue(name, out HashSet<string>? paths))

                {

                    // Paths are compared case-insensitively, so the same file spelled with
                    // different casing is not counted twice.
                    paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    declarationsByName[name] = paths;

                }



                paths.Add(file.RelativePath);

            }

        }



        // A name is a duplicate only when it appears in two or more distinct files. Two
        // declarations in one file count once.
        string[] duplicateTypeNames = declarationsByName

            .Where(entry => entry.Value.Count > 1)

            .Select(entry => entry.Key)

            .OrderBy(name => name, StringComparer.Ordinal)

            .ToArray();



        return new DotNetCompletenessReport(

            unimplemented,

            unregistered,

            relevant,

            implByInterface,

            duplicateTypeNames);

    }



    /// <summary>

    /// Hardcoded listening addresses in hosting/application code, as exact-string

    /// edits that remove the pin. Covers both `http://localhost:5001` and the bare

    /// `http://*:5001` wildcard forms.

    /// </summary>

    public static IReadOnlyList<ScaffoldFileEdit> UnpinListeningAddress(

        IReadOnlyList<ScaffoldFileSnapshot> files)

    {

        List<ScaffoldFileEdit> edits = [];

        foreach (ScaffoldFileSnapshot file in files.Where(

            f => f.RelativePath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)))

        {

            string content = file.Content ?? string.Empty;



            // Remove the pin statements and turn `x.Run("url")` into the bare

            // run call on the same receiver.

            string next = PinnedUseUrls.Replace(content, string.Empty);

            next = PinnedUrlsAdd.Replace(next, string.Empty);

            next = PinnedRunUrl.Replace(

                next,

                static m => $"{m.Groups[1].Value}.Run{m.Groups[2].Value}()");



            // Only files that actually changed produce an edit, and each edit carries the whole
            // new file content.
            if (!string.Equals(next, content, StringComparison.Ordinal))

            {

                edits.Add(new ScaffoldFileEdit(file.RelativePath, next));

            }

        }



        return edits;

    }



    /// <summary>

    /// Swap every `.Database.Migrate()` for `.Database.EnsureCreated()` across

    /// the files — but only when the scaffold has no `Migrations/` source.

    /// Migrate() without generated migrations leaves the schema uncreated.

    /// When the scaffold does have migrations, Migrate() is left alone.

    /// </summary>

    public static IReadOnlyList<ScaffoldFileEdit> SanitizeSchemaCreation(

        IReadOnlyList<ScaffoldFileSnapshot> files)

    {

        // Both separators are normalised, so "Migrations/X.cs", "src/Data/Migrations/X.cs" and
        // "src\\Data\\Migrations\\X.cs" all count as migrations.
        bool hasMigrationsFolder = files.Any(f =>

            f.RelativePath.Replace('\\', '/').Contains("/Migrations/", StringComparison.OrdinalIgnoreCase) ||

            f.RelativePath.Replace('\\', '/').StartsWith("Migrations/", StringComparison.OrdinalIgnoreCase));

        if (hasMigrationsFolder)

        {

            return Array.Empty<ScaffoldFileEdit>();

        }



        List<ScaffoldFileEdit> edits = [];

        foreach (ScaffoldFileSnapshot file in files)

        {

            string content = file.Content ?? string.Empty;

            // Only the exact parameterless spelling is matched; `MigrateAsync()` and calls with
            // arguments are not touched.
            if (!content.Contains(".Database.Migrate()", StringComparison.Ordinal))

            {

                continue;

            }



            string next = content.Replace(".Database.Migrate()", ".Database.EnsureCreated()", StringComparison.Ordinal);

            if (next != content)

            {

                edits.Add(new ScaffoldFileEdit(file.RelativePath, next));

            }

        }



        return edits;

    }



    /// <summary>

    /// True when content registers at least one DI service. Token/pattern scanning

    /// only — never semantic interpretation beyond these already-compiled regexes.

    /// </summary>

    public static bool RegistersServices(string content)

    {

        return !string.IsNullOrEmpty(content) && RegistrationCall.IsMatch(content);

    }



    /// <summary>

    /// Inserts `AddScoped&lt;Interface, Implementation&gt;()` registrations into a

    /// composition root for every pair whose interface is not yet registered.

    /// Token/pattern scanning only — never semantic interpretation.

    /// Returns null when nothing needs to change.

    /// </summary>

    public static string? EnsureRegistrations(string compositionRootContent, IReadOnlyList<(string Interface, string Implementation)> pairs)

    {

        if (string.IsNullOrWhiteSpace(compositionRootContent) || pairs.Count == 0)

        {

            return null;

        }

        // Line endings are normalised to \n, so the returned text always uses \n even when the
        // input used \r\n.
        string content = compositionRootContent.Replace("\r\n", "\n");



        // The `\b` keeps IFoo from matching an existing IFooBar registration. Pairs whose
        // interface is already registered under any lifetime are dropped.
        var missing = pairs.Where(p =>

            !Regex.IsMatch(content,

                @"Add(?:Scoped|Transient|Singleton)\s*<\s*" + Regex.Escape(p.Interface) + @"\b",

                RegexOptions.CultureInvariant)).ToArray();

        if (missing.Length == 0)

        {

            return null;

        }



        // Anchor: reuse the existing `builder.Services.Add…` prefix so the

        // inserted registrations match the surrounding calls.

        var anchorMatch = Regex.Match(content,

            @"^([^\n]*?)Add(Scoped|Transient|Singleton)\s*<",

            RegexOptions.Multiline);

        // Group 1 is everything on the first registration line before "Add". For example, "
        // builder.Services.AddScoped<IA, A>();" gives "builder.Services.". A line that starts
        // directly with Add gives an empty prefix, which falls back to the default.
        string prefix = anchorMatch.Success ? anchorMatch.Groups[1].Value.TrimStart() : "builder.Services.";

        if (string.IsNullOrWhiteSpace(prefix))

        {

            prefix = "builder.Services.";

        }



        // New registrations are always Scoped, whatever lifetime the existing calls use.
        string anchor = string.Join("\n", missing.Select(

            p => $"{prefix}Add{"Scoped"}<{p.Interface}, {p.Implementation}>();"));



        // Insert just before the `.Build()` line so registrations precede the app build.

        var buildMatch = Regex.Match(content, @"^[^\n]*\.Build\(\);", RegexOptions.Multiline);

        if (buildMatch.Success)

        {

            // buildMatch.Index is the start of the Build line, because of the multiline ^. The
            // registrations therefore land on their own lines directly above it.
            return content.Insert(buildMatch.Index, anchor + "\n");

        }



        // Otherwise append after the last existing registration statement.

        var lastRegistration = Regex.Matches(content,

            @"^[^\n]*Add(?:Scoped|Transient|Singleton)\s*<[^\n]*$",

            RegexOptions.Multiline).Cast<Match>().LastOrDefault();

        if (lastRegistration != null)

        {

            int insertAt = lastRegistration.Index + lastRegistration.Length;

            return content.Insert(insertAt, "\n" + anchor);

        }



        // If there is no Build call and no registration, the registrations go at the end of the
        // file after a single line break.
        return content.TrimEnd('\n') + "\n" + anchor + "\n";

    }



    private static IReadOnlyList<string> BuildRelevantFileList(

        IReadOnlyList<ScaffoldFileSnapshot> csharp,

        IReadOnlyDictionary<string, string> interfaceDeclFile,

        IReadOnlyList<string> unimplemented,

        IReadOnlyList<string> unregistered)

    {

        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);



        // Only declaring files of reported interfaces are added here; interfaces declared outside
        // the scanned files contribute nothing.
        foreach (string iface in unimplemented.Concat(unregistered))

        {

            if (interfaceDeclFile.TryGetValue(iface, out string? path))

            {

                set.Add(path);

            }

        }



        foreach (ScaffoldFileSnapshot file in csharp)

        {

            // The match is on lower-cased paths. "context.cs" also matches any name ending in
            // Context.cs, such as AppDbContext.cs.
            string normalized = file.RelativePath.Replace('\\', '/').ToLowerInvariant();

            if (normalized.Contains("/models/") ||

                normalized.Contains("/entities/") ||

                normalized.Contains("/domain/") ||

                normalized.EndsWith("dbcontext.cs") ||

                normalized.Contains("context.cs") ||

                normalized.EndsWith("service.cs") ||

                normalized.EndsWith("repository.cs") ||

                IsCompositionRoot(file.RelativePath))

            {

                set.Add(file.RelativePath);

            }

        }



        return set.ToArray();

    }



    private static IEnumerable<string> SplitBaseList(string baseList)

    {

        // Example: "Base<Order>, Api.IOrderRepository where T : new()" first becomes "Base,
        // Api.IOrderRepository where T : new" after generics and parentheses are removed. Cutting
        // at " where " then gives ["Base", "IOrderRepository"]. Nested generics leave a trailing
        // '>' on the name.
        string trimmed = Regex.Replace(baseList, @"<[^>]*>", string.Empty);

        trimmed = Regex.Replace(trimmed, @"\([^)]*\)", string.Empty);



        int whereIdx = trimmed.IndexOf(" where ", StringComparison.Ordinal);

        if (whereIdx >= 0)

        {

            trimmed = trimmed[..whereIdx];

        }



        return trimmed

            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)

            .Select(s => s.Split('.').Last().Trim());

    }



    private static bool IsCompositionRoot(string relativePath)

    {

        string name = relativePath.Replace('\\', '/').Split('/').Last();

        return name.Equals("Program.cs", StringComparison.OrdinalIgnoreCase) ||

               name.Equals("Startup.cs", StringComparison.OrdinalIgnoreCase);

    }



    private static bool HasDiContractSuffix(string interfaceName)

    {

        return DiContractSuffixes.Any(suffix => interfaceName.EndsWith(suffix, StringComparison.Ordinal));

    }

}



/// <summary>

/// Result of scanning a C# scaffold for incomplete implementation wiring.

/// </summary>



/// <param name="UnimplementedInterfaces">Declared interfaces that need an implementation but have no implementing class.</param>

/// <param name="UnregisteredImplementations">Implemented interfaces that are not bound in DI.</param>

/// <param name="RelevantFilePaths">File hints for targeted repair instructions.</param>

/// <param name="ImplementationsByInterface">Map of the existing class implementing each interface.</param>

/// <param name="DuplicateTypeNames">Non-partial type names declared in more than one file.</param>

public sealed record DotNetCompletenessReport(

    IReadOnlyList<string> UnimplementedInterfaces,

    IReadOnlyList<string> UnregisteredImplementations,

    IReadOnlyList<string> RelevantFilePaths,

    IReadOnlyDictionary<string, string> ImplementationsByInterface,

    IReadOnlyList<string> DuplicateTypeNames)

{

    public static readonly DotNetCompletenessReport Empty = new(

        Array.Empty<string>(),

        Array.Empty<string>(),

        Array.Empty<string>(),

        new Dictionary<string, string>(),

        Array.Empty<string>());



    /// <summary>
    /// Duplicate names count as a gap even when every interface is implemented and registered.
    /// </summary>
    public bool HasGaps => UnimplementedInterfaces.Count > 0 || UnregisteredImplementations.Count > 0 || DuplicateTypeNames.Count > 0;

}
