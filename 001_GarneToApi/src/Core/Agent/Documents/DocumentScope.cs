using System.Text;

namespace GarneTo.Api.Core.Agent.Documents;

/// <summary>
/// The rules that scope a long document: how much of the project to read, how diagrams are drawn,
/// that no secret is copied into it, and which folders of the project the investigation left unopened.
///
/// <para>
/// <b>Scope.</b> A document that describes the whole project gets a larger reading budget than one
/// about a single feature.
/// </para>
///
/// <para>
/// <b>Diagrams.</b> Diagrams are Mermaid, because a documentation viewer only draws a chart from a
/// fenced <c>mermaid</c> block and an ASCII box is a wall of text.
/// </para>
///
/// <para>
/// <b>Coverage.</b> The folders the run read nothing or only little from come back as facts rather
/// than as a verdict, so the model decides whether the document needs them.
/// </para>
/// </summary>
public static class DocumentScope
{
    /// <summary>Files read for a document about the whole project.</summary>
    public const int WholeProjectMaxFilesRead = 60;

    /// <summary>
    /// The number of times the coverage check may be repeated.
    /// </summary>
    public const int MaxCoverageRounds = 3;

    // Enough to name what was missed and no more - a hundred folder names the document would be
    // told to cover would cost more than the folders they stand for.
    private const int MaxPartsNamed = 15;

    public const string DiagramRule =
        "DIAGRAMS ARE MERMAID. Every diagram in the document - architecture, component and dependency " +
        "views, request and data flows, sequences, state machines, data models - is a fenced ```mermaid " +
        "code block (flowchart, sequenceDiagram, classDiagram, erDiagram or stateDiagram-v2, whichever " +
        "fits), never ASCII art: it is drawn as a chart where the document is read. Put each label " +
        "containing spaces or punctuation in double quotes, keep node ids to letters, digits and " +
        "underscores, and follow each diagram with a sentence saying what it shows. A document that " +
        "describes a system or a flow includes the diagrams that make it understandable at a glance.";

    public const string SecretsRule =
        "NO SECRETS IN THE DOCUMENT. Never copy a password, API key, token, private key, connection-string " +
        "password, salt or other credential value into it, even one the code holds in plain text: name " +
        "where it lives (the file and line) and say what kind of secret it is. A document is shared; a " +
        "secret in it is a leak.";

    /// <summary>True when the classified intent is about the project as a whole.</summary>
    public static bool CoversWholeProject(string? modelInvestigationIntent)
    {
        // A missing or unrecognised intent maps to null and counts as whole-project, so the
        // larger budget is the default; the architecture survey and broad discovery cover it whole.
        var intent = InvestigationDepthResolver.MapModelInvestigationIntent(modelInvestigationIntent);
        return intent is null or InvestigationIntent.ArchitecturalAudit or InvestigationIntent.RepositoryDiscovery;
    }

    /// <summary>The file budget for the run - the ceiling on reading.</summary>
    public static int MaxFilesRead(bool wholeProject) =>
        wholeProject ? WholeProjectMaxFilesRead : 12;

    /// <summary>What the prompt says about how much of the project this document needs to read.</summary>
    public static string ReadingRule(bool wholeProject) => wholeProject
        ? $"THIS DOCUMENT DESCRIBES THE PROJECT AS A WHOLE - read every part of it, at most {WholeProjectMaxFilesRead} files. " +
          "Cover each part of the project (each application, service, layer, worker, integration and user interface), not only the first one you open: a part you never opened cannot be described. " +
          "Where a folder holds many files of the same kind, a representative file or two shows what they are; read more where the document needs the detail. " +
          "Before you finish you are shown the folders you have not opened, and you decide whether the document needs them."
        : "READ ONLY WHAT THE DOCUMENT NEEDS - at most 12 files, and the investigation stops there. " +
          "Spend them on the code this design changes or calls directly and the types and rules that code uses. " +
          "Do not read other features, background workers, or shared services the design does not call; name them as assumptions instead.";

    /// <summary>The folders of the project the investigation read nothing or only little from, handed
    /// to the model as facts rather than asking it to discover them for itself.</summary>
    public static string DescribeUnopened(
        IReadOnlyList<string> projectFiles,
        IEnumerable<string> readPaths,
        string? workspaceRoot)
    {
        // Paths read are made workspace-relative and matched without case. The output is empty
        // when nothing was read or the project list is empty.
        var opened = new HashSet<string>(readPaths.Select(path => Relative(path, workspaceRoot)), StringComparer.OrdinalIgnoreCase);
        if (opened.Count == 0 || projectFiles.Count == 0) return string.Empty;

        // A folder counts as opened when the run read anything under it, so a project of whole folders
        // untouched reads as a list rather than as one line per file.
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { string.Empty };
        foreach (var path in opened)
        {
            foreach (var ancestor in Ancestors(path)) touched.Add(ancestor);
        }

        var untouched = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var partial = new Dictionary<string, (int Read, int Total)>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in projectFiles.Select(path => path.Replace('\\', '/')))
        {
            var folder = Folder(file);
            if (touched.Contains(folder))
            {
                // A missing entry starts at (0, 0).
                partial.TryGetValue(folder, out var counts);
                partial[folder] = (counts.Read + (opened.Contains(file) ? 1 : 0), counts.Total + 1);
            }
            else
            {
                // Reports the highest ancestor the run never entered. Example: with "src" touched,
                // "src/web/ui/a.cs" is counted under "src/web". That ancestor always exists,
                // because the file's own folder is untouched and the root is touched.
                var shown = Ancestors(file).Reverse().First(candidate => !touched.Contains(candidate));
                untouched[shown] = untouched.GetValueOrDefault(shown) + 1;
            }
        }

        // Largest untouched folders come first, with ordinal name order breaking ties so the
        // output is stable.
        var whole = untouched.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(MaxPartsNamed).Select(pair => $"{pair.Key}/ ({pair.Value} file{(pair.Value == 1 ? string.Empty : "s")})").ToArray();
        // A folder is listed as partly read only when at least 3 of its files are unread and fewer
        // than half were read. Example: 2 of 10 files read is listed, but 5 of 10 is not. The root
        // is excluded.
        var few = partial.Where(pair => pair.Key.Length > 0 && pair.Value.Total - pair.Value.Read >= 3 && pair.Value.Read * 2 < pair.Value.Total)
            .OrderByDescending(pair => pair.Value.Total - pair.Value.Read).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(MaxPartsNamed).Select(pair => $"{pair.Key}/ ({pair.Value.Read} of {pair.Value.Total} files read)").ToArray();
        // With no gap there is no prompt, and the caller gets an empty string.
        if (whole.Length == 0 && few.Length == 0) return string.Empty;

        var lines = new StringBuilder("BEFORE YOU FINISH - what of the project you have not looked at (facts, not a verdict):");
        if (whole.Length > 0) lines.Append('\n').Append("Folders you have not opened at all: ").Append(string.Join(", ", whole)).Append('.');
        if (few.Length > 0) lines.Append('\n').Append("Folders you have read only part of: ").Append(string.Join(", ", few)).Append('.');
        lines.Append("\nIf the document describes any of these, read what it needs from them now (several files in one read_file call). ")
             .Append("If they are outside what this document covers, return your final again as it is - you are the one who can tell.");
        return lines.ToString();
    }

    /// <summary>Every project file under the workspace the way the tools see it, so the gap check
    /// measures the project as the tools can reach it.</summary>
    public static IReadOnlyList<string> ProjectFiles(string workspaceRoot) =>
        TestGeneration.ProjectFileRequests.List(workspaceRoot, int.MaxValue);


    private static string Relative(string path, string? workspaceRoot)
    {
        var normalized = path.Replace('\\', '/');
        if (!string.IsNullOrWhiteSpace(workspaceRoot) && Path.IsPathRooted(path))
        {
            normalized = Path.GetRelativePath(workspaceRoot, path).Replace('\\', '/');
        }
        while (normalized.StartsWith("./", StringComparison.Ordinal)) normalized = normalized[2..];
        // Leading "./" and "/" are stripped so the path matches the project list's form.
        return normalized.TrimStart('/');
    }

    private static string Folder(string file)
    {
        var slash = file.LastIndexOf('/');
        return slash >= 0 ? file[..slash] : string.Empty;
    }

    private static IEnumerable<string> Ancestors(string file)
    {
        // Yields the nearest folder first, up to the top-level one, never the root. Example:
        // "a/b/c.md" gives "a/b", then "a".
        for (var folder = Folder(file); folder.Length > 0; folder = Folder(folder)) yield return folder;
    }
}
