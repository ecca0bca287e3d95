using GarneTo.Api.Core.Agent;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>
/// What GarneTo tells a stage about the earlier stages, deterministically, before the stage writes anything.
///
/// The brief states the stage's scope, lists the exact files of every earlier stage it builds on, names each
/// required source that is missing (the model is told to ask rather than invent), and says what the stage
/// itself writes.
/// </summary>
public static class SdlcStageBrief
{
    /// <summary>
    /// What an unwritten document says. Files carrying it are left out of the brief, so a template is never read
    /// as if it were a decision.
    /// </summary>
    public const string PlaceholderMarker = "GarneTo writes this stage's document here";

    /// <summary>
    /// Most files named per source per stage, then "and N more". A stage folder made of many files would otherwise
    /// make the brief itself unreadable.
    /// </summary>
    private const int MaxFilesPerSource = 20;

    /// <summary>
    /// What each stage needs to read, in reading order, and whether it is required.
    /// </summary>
    private static IReadOnlyList<Need> NeedsOf(SdlcStageKind kind) => kind switch {
        SdlcStageKind.Design => [
            new Need(Source.Requirements, Required: true, Why: "every design decision traces to them"),
            new Need(Source.Architecture, Required: false, Why: "the tech design follows the architecture analysis"),
            new Need(Source.TechDesign, Required: false, Why: "keep the overview consistent with it")],
        SdlcStageKind.Poc => [
            new Need(Source.TechDesign, Required: true, Why: "build what it specifies"),
            new Need(Source.Architecture, Required: true, Why: "stay inside its boundaries and decisions"),
            new Need(Source.DesignSummary, Required: false, Why: "its riskiest part is what the POC proves"),
            new Need(Source.Requirements, Required: false)],
        SdlcStageKind.Development => [
            new Need(Source.PocReport, Required: true, Why: "reuse what the POC proved and avoid what it ruled out"),
            new Need(Source.TechDesign, Required: true, Why: "implement its data models, APIs and contracts"),
            new Need(Source.Architecture, Required: false, Why: "consult it when a decision is not settled by the tech design"),
            new Need(Source.Mockups, Required: false, Why: "screens follow them"),
            new Need(Source.SystemFlow, Required: false),
            new Need(Source.Requirements, Required: false)],
        SdlcStageKind.Qa => [
            new Need(Source.Requirements, Required: true, Why: "every requirement gets test cases"),
            new Need(Source.TechDesign, Required: false, Why: "API contracts and data rules to test"),
            new Need(Source.DevelopmentNotes, Required: false, Why: "what was built")],
        SdlcStageKind.Uat => [
            new Need(Source.Requirements, Required: true, Why: "one acceptance item per requirement or story"),
            new Need(Source.TestPlan, Required: false, Why: "what QA already verified")],
        SdlcStageKind.Release => [
            new Need(Source.Architecture, Required: false, Why: "deployment and environments"),
            new Need(Source.DevelopmentNotes, Required: false),
            new Need(Source.TestPlan, Required: false, Why: "the release goes out only with green suites"),
            new Need(Source.AcceptanceChecklist, Required: false, Why: "every item signed"),
            new Need(Source.Requirements, Required: false)],
        SdlcStageKind.Custom => [
            new Need(Source.Requirements, Required: false),
            new Need(Source.Architecture, Required: false),
            new Need(Source.TechDesign, Required: false),
            new Need(Source.DesignOverview, Required: false),
            new Need(Source.PocReport, Required: false),
            new Need(Source.DevelopmentNotes, Required: false),
            new Need(Source.TestPlan, Required: false),
            new Need(Source.AcceptanceChecklist, Required: false)],
        _ => [new Need(Source.Requirements, Required: false)],
    };

    /// <summary>
    /// Which stage a source is written by. Matched on the stage's kind, not its key.
    /// </summary>
    private static readonly IReadOnlyDictionary<Source, SdlcStageKind> WrittenBy = new Dictionary<Source, SdlcStageKind> {
        [Source.Architecture] = SdlcStageKind.Design,
        [Source.TechDesign] = SdlcStageKind.Design,
        [Source.DesignOverview] = SdlcStageKind.Design,
        [Source.Mockups] = SdlcStageKind.Design,
        [Source.SystemFlow] = SdlcStageKind.Design,
        [Source.DesignSummary] = SdlcStageKind.Design,
        [Source.PocReport] = SdlcStageKind.Poc,
        [Source.DevelopmentNotes] = SdlcStageKind.Development,
        [Source.TestPlan] = SdlcStageKind.Qa,
        [Source.AcceptanceChecklist] = SdlcStageKind.Uat,
    };

    private static readonly IReadOnlyDictionary<Source, string> Names = new Dictionary<Source, string> {
        [Source.Requirements] = "the requirements",
        [Source.Architecture] = "the architecture analysis",
        [Source.TechDesign] = "the tech design",
        [Source.DesignOverview] = "the design overview",
        [Source.Mockups] = "the mockups",
        [Source.SystemFlow] = "the system flow",
        [Source.DesignSummary] = "the design summary (decisions and risks)",
        [Source.PocReport] = "the POC report",
        [Source.DevelopmentNotes] = "the Development stage's notes",
        [Source.TestPlan] = "the QA test plan and results",
        [Source.AcceptanceChecklist] = "the UAT acceptance checklist",
    };

    private static readonly string[] DocumentExtensions = [".md", ".markdown", ".txt"];

    /// <summary>The stage's written brief: scope, what it reads, and what it writes.</summary>
    public static string For(string workspaceRoot, SdlcProject project, string stageKey)
    {
        // Keys match ordinally and the first matching stage wins. An unknown key throws here,
        // while the other public methods return an empty or neutral result.
        var stageIndex = project.Stages.FindIndex(s => s.Key == stageKey);
        if (stageIndex < 0)
        {
            throw new SdlcProjectException($"There is no stage {stageKey} in {project.Name}.");
        }

        var stage = project.Stages[stageIndex];
        var documentRoot = $"sdlc/{project.Slug}";
        var folder = SdlcProjectFolder.StageFolder(project, stage);
        var lines = new List<string> {
            $"This conversation is the {stage.Name} stage of the project {project.Name}. Work only on this stage's work.",
            "If the user asks for work that belongs to another stage, say which stage it belongs to and ask before doing it.",
            $"This project's documents are under {documentRoot}/ only. Other folders under sdlc/ are other projects: never read them or use them as a template.",
            "",
            "Read these before you write anything - this stage builds on them:",
        };

        // Earlier means earlier in the project's stage list. A stage's position, not its kind,
        // decides what it may read.
        var earlier = project.Stages.Take(stageIndex).ToList();
        var shown = 0;
        var missing = new List<string>();
        var shown_files = new HashSet<string>(StringComparer.Ordinal);
        foreach (var need in NeedsOf(stage.Kind))
        {
            // Requirements have no entry in WrittenBy, so indexing it would throw; they come from
            // the project's inputs folder instead of from an earlier stage.
            var producers = need.Source == Source.Requirements
                ? new List<SdlcStage>()
                : earlier.Where(s => s.Kind == WrittenBy[need.Source]).ToList();

            // A design stage also reads the design documents it has already written itself.
            if (stage.Kind == SdlcStageKind.Design && WrittenBy.TryGetValue(need.Source, out var producerKind)
                && producerKind == SdlcStageKind.Design)
            {
                // Because the stage is added to its own producers, its tech-design step sees the
                // architecture analysis it wrote in an earlier request.
                producers.Add(stage);
            }

            var files = need.Source == Source.Requirements
                ? Files(workspaceRoot, $"{documentRoot}/inputs", recursive: true)
                : producers.SelectMany(p => FilesOf(workspaceRoot, project, p, need.Source)).ToList();
            var label = Names[need.Source];

            // Producers that wrote neither a separate architecture analysis nor a separate tech design keep both
            // in their general design document, so that document is listed in their place.
            var designInOverview = producers.Count > 0 && !producers.Any(p => FilesOf(workspaceRoot, project, p, Source.Architecture).Any()
                || FilesOf(workspaceRoot, project, p, Source.TechDesign).Any());
            // A Design stage is excluded because it writes these documents itself; pointing it at
            // its own overview in their place would have it read its summary as the source.
            if (files.Count == 0 && designInOverview && stage.Kind != SdlcStageKind.Design
                && need.Source is Source.Architecture or Source.TechDesign)
            {
                files = producers.SelectMany(p => FilesOf(workspaceRoot, project, p, Source.DesignOverview)).ToList();
                if (files.Count > 0)
                {
                    label += " (in the general design document)";
                }
            }

            // One path, one listing: a file already listed under another source is not listed again.
            files = files.Where(shown_files.Add).ToList();
            if (files.Count > 0)
            {
                lines.Add($"- {Capital(label)}{(need.Why is { } why ? $" ({why})" : "")}:");
                lines.AddRange(files.Take(MaxFilesPerSource).Select(f => $"  - {f}"));
                if (files.Count > MaxFilesPerSource)
                {
                    // For example, 25 files list the first 20 in ordinal order and then "and 5
                    // more".
                    lines.Add($"  - … and {files.Count - MaxFilesPerSource} more in the same folder");
                }

                // Counts sources listed, not files. It stays zero only when no need produced a
                // single file.
                shown++;
                continue;
            }

            // Content kept in a general design document that was already listed is not a gap.
            if (designInOverview && need.Source is Source.Architecture or Source.TechDesign
                && producers.Any(p => FilesOf(workspaceRoot, project, p, Source.DesignOverview).Any()))
            {
                continue;
            }

            // Nothing at all of this source exists. The requirements are the project's input folder.
            if (need.Required && need.Source == Source.Requirements)
            {
                missing.Add($"- Missing: {label} ({documentRoot}/inputs/) - there are none yet.");
            }
            else if (need.Required && producers.Count > 0 && stage.Kind != SdlcStageKind.Design)
            {
                missing.Add($"- Missing: {label} ({string.Join(", ", producers.Select(p => "the " + p.Name + " stage"))}) has not been written yet.");
            }
        }

        if (shown == 0)
        {
            lines.Add("- (no earlier stage output exists yet)");
        }

        if (missing.Count > 0)
        {
            lines.Add("");
            lines.AddRange(missing);
            lines.Add("Do not invent what a missing document would say. Tell the user it is missing and ask how to go on.");
        }

        lines.Add("");
        lines.AddRange(OutputLines(stage, folder));
        lines.Add("Start each document you write with a short \"Based on\" list naming the earlier documents above that you used.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The written design documents a POC or Development stage builds on: the earlier design stages' tech design
    /// and architecture analysis, or their general design documents when neither exists, and for Development the
    /// POC report. Only text documents are returned. An empty list for every other stage.
    /// </summary>
    public static IReadOnlyList<string> DesignDocuments(string workspaceRoot, SdlcProject project, string stageKey)
    {
        var stageIndex = project.Stages.FindIndex(s => s.Key == stageKey);
        if (stageIndex < 0)
        {
            return [];
        }

        var stage = project.Stages[stageIndex];
        // Only POC and Development stages build on design documents. Every other kind gets an
        // empty list.
        if (stage.Kind is not (SdlcStageKind.Development or SdlcStageKind.Poc))
        {
            return [];
        }

        var earlier = project.Stages.Take(stageIndex).ToList();
        var designStages = earlier.Where(s => s.Kind == SdlcStageKind.Design).ToList();
        var candidates = new List<string>();
        var overviews = designStages.SelectMany(d => FilesOf(workspaceRoot, project, d, Source.TechDesign))
            .Concat(designStages.SelectMany(d => FilesOf(workspaceRoot, project, d, Source.Architecture)))
            .ToList();
        // Tech designs come first, then architecture analyses. Overviews are used only when no
        // earlier design stage wrote either one.
        candidates.AddRange(overviews.Count > 0
            ? overviews
            : designStages.SelectMany(d => FilesOf(workspaceRoot, project, d, Source.DesignOverview)));
        if (stage.Kind == SdlcStageKind.Development)
        {
            candidates.AddRange(earlier.Where(s => s.Kind == SdlcStageKind.Poc)
                .SelectMany(p => FilesOf(workspaceRoot, project, p, Source.PocReport)));
        }

        // The extension check ignores case, so "Notes.MD" is kept. Distinct keeps the first
        // occurrence and its place in the order.
        return candidates
            .Where(path => DocumentExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The Design stage's three-document progress: the architecture analysis, the tech design and the general
    /// design document. A document counts once it has real content - not the placeholder a scaffolded project
    /// carries for it. Null for every other stage.
    /// </summary>
    public static SdlcDesignProgress? DesignProgress(string workspaceRoot, SdlcProject project, string stageKey)
    {
        var stage = project.Stages.FirstOrDefault(s => s.Key == stageKey);
        if (stage is not { Kind: SdlcStageKind.Design })
        {
            return null;
        }

        return new SdlcDesignProgress(
            Architecture: FilesOf(workspaceRoot, project, stage, Source.Architecture).Any(),
            TechDesign: FilesOf(workspaceRoot, project, stage, Source.TechDesign).Any(),
            Overview: FilesOf(workspaceRoot, project, stage, Source.DesignOverview).Any());
    }

    /// <summary>
    /// Whether the stage's own designated document has content. A stage that has no own document, or is not
    /// found, says true.
    /// </summary>
    public static bool DocumentWritten(string workspaceRoot, SdlcProject project, string stageKey)
    {
        var stage = project.Stages.FirstOrDefault(s => s.Key == stageKey);
        // An explicit document name on the stage overrides the kind's template default.
        var documentNameValue = stage is null ? null : stage.Document ?? SdlcStageTemplates.DocumentFor(stage.Kind);
        // Returns true both for an unknown key and for a stage with no document of its own, so
        // callers cannot tell those cases from a written document.
        if (documentNameValue is null || stage is null)
        {
            return true;
        }

        // Written drops a file that still carries the placeholder, so a scaffolded document counts
        // as unwritten.
        return Written(workspaceRoot, $"{SdlcProjectFolder.StageFolder(project, stage)}/{documentNameValue}").Count > 0;
    }

    /// <summary>
    /// Declares the project document root as a document folder, so the stage documents reach the model's project
    /// access. Idempotent.
    /// </summary>
    public static void DeclareDocumentFolder(string workspaceRoot)
    {
        var file = Path.Combine(workspaceRoot, ".garneto/document-folders.json".Replace('/', Path.DirectorySeparatorChar));
        var folders = GarneTo.Api.Core.Agent.FromScratchCreationSignals.DocumentFolders(workspaceRoot).ToList();
        // The check ignores case, so an existing "SDLC" entry also makes the call a no-op.
        // Repeated calls never add a second entry.
        if (folders.Contains("sdlc", StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Only the top-level sdlc folder is declared; each project's documents sit beneath it.
        folders.Add("sdlc");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Rewrites the whole list as a JSON array, keeping the folders that were read.
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(folders));
    }

    private static IEnumerable<string> OutputLines(SdlcStage stage, string stageFolder)
    {
        switch (stage.Kind)
        {
            case SdlcStageKind.Design:
                yield return "This stage writes these documents, one per request, in this order (the request says which one now):";
                yield return $"1. The architecture analysis in {stageFolder}/architecture/ - built on the requirements.";
                yield return $"2. The tech design in {stageFolder}/tech-design/ - built on the architecture analysis and the requirements.";
                // The default "design.md" must match the one FilesOf uses, or the overview this
                // stage writes would not be found by later stages.
                yield return $"3. The general design overview in {stageFolder}/{stage.Document ?? "design.md"} - summarising and linking both.";
                break;
            case SdlcStageKind.Poc:
                yield return "This stage builds the proof of concept in the codebase, with the tech design's technology and tests that prove it.";
                yield return "A build request writes code and tests only - never a document in place of the code.";
                // No document name means the report is read from the top of the stage folder, as
                // FilesOf does.
                yield return $"The POC report ({stageFolder}/{stage.Document ?? "poc-report.md"}) is written in a separate request after the build, from what was built and the stage's test run; the Development stage builds on it.";
                break;
            case SdlcStageKind.Development:
                yield return "This stage changes the codebase where the code belongs, with tests.";
                yield return "Save notes or reports this stage produces in " + stageFolder + "/.";
                break;
            default:
                if (stage.Document is { } document)
                {
                    yield return $"This stage's document is {stageFolder}/{document}; write into it, replacing its placeholder line.";
                }
                else
                {
                    yield return "Save notes or reports this stage produces in " + stageFolder + "/.";
                }

                break;
        }
    }

    private static IEnumerable<string> FilesOf(string root, SdlcProject project, SdlcStage producer, Source source)
    {
        var folder = SdlcProjectFolder.StageFolder(project, producer);
        return source switch {
            Source.Architecture => Files(root, $"{folder}/architecture", recursive: true),
            Source.TechDesign => Files(root, $"{folder}/tech-design", recursive: true),
            Source.Mockups => Files(root, $"{folder}/mockups", recursive: true),
            Source.SystemFlow => Files(root, $"{folder}/system-flow", recursive: true),
            Source.DesignSummary => Files(root, $"{folder}/summary", recursive: true),
            Source.DesignOverview => Written(root, $"{folder}/{producer.Document ?? "design.md"}"),
            Source.PocReport or Source.TestPlan or Source.AcceptanceChecklist => producer.Document is { } document
                ? Written(root, $"{folder}/{document}")
                : Files(root, folder, recursive: false),
            Source.DevelopmentNotes => Files(root, folder, recursive: false),
            _ => [],
        };
    }

    /// <summary>The relative path of a document the stage WROTE (real content, not a scaffold placeholder).</summary>
    private static List<string> Written(string root, string relative) =>
        File.Exists(Full(root, relative)) && !IsPlaceholder(Full(root, relative)) ? [relative] : [];

    /// <summary>
    /// Every document the producing stage wrote, relative to the workspace root, sorted. Its bookkeeping and the
    /// template placeholders are left out - a placeholder is not something a stage was told to read.
    /// </summary>
    private static List<string> Files(string root, string relativeFolder, bool recursive)
    {
        var full = Full(root, relativeFolder);
        if (!Directory.Exists(full))
        {
            return [];
        }

        // Bookkeeping is judged relative to the stage folder, so only an approval-intents folder
        // at its top is skipped. Results use forward slashes, so the same file gets one path on
        // every platform. Ordinal sorting puts uppercase names before lowercase ones.
        return Directory.EnumerateFiles(full, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(path => !IsBookkeeping(Path.GetRelativePath(full, path)))
            .Where(path => !IsPlaceholder(path))
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Files the stage keeps for itself rather than documents it designs: approval intents, the stage file, the
    /// conversation and chat display logs, and the checklist sign-offs.
    /// </summary>
    private static bool IsBookkeeping(string relativeToFolder)
    {
        var segments = relativeToFolder.Replace('\\', '/').Split('/');
        // Length above one means a folder; a file that is itself named approval-intents is still
        // listed.
        if (segments.Length > 1 && segments[0] == "approval-intents")
        {
            return true;
        }

        var fileName = segments[^1];
        return fileName.Equals("stage.md", StringComparison.OrdinalIgnoreCase)
               || fileName.StartsWith("conversation.jsonl", StringComparison.Ordinal)
               || fileName.StartsWith("chat-display.json", StringComparison.Ordinal)
               || fileName.Equals("checklist-signoffs.json", StringComparison.Ordinal);
    }

    private static bool IsPlaceholder(string path)
    {
        try
        {
            // Templates are a few lines; reading one that happens to be large is not worth it.
            var info = new FileInfo(path);
            // Length is in bytes. A file of 400 bytes or more is never treated as a placeholder,
            // even if it contains the marker.
            return info.Length < 400 && File.ReadAllText(path).Contains(PlaceholderMarker, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            // A file that cannot be read counts as real content and stays listed, rather than
            // hiding a document the stage may need.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string Full(string root, string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// An empty label stays empty; only the first character changes, and in an invariant way.
    /// </summary>
    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// One document a producing stage is expected to have written.
    /// </summary>
    private sealed record Need(Source Source, bool Required, string? Why = null);

    private enum Source
    {
        Requirements,
        Architecture,
        TechDesign,
        DesignOverview,
        Mockups,
        SystemFlow,
        DesignSummary,
        PocReport,
        DevelopmentNotes,
        TestPlan,
        AcceptanceChecklist,
    }
}
