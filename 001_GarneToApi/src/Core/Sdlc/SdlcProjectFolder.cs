using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>What the layer needs to create a project — the new-project popup
/// gathers these, from a sentence or by hand.</summary>
/// <param name="Delivery">The calendar date management wants it shipped by.</param>
/// <param name="Manager">The person accountable for it ending on time.</param>
/// <param name="Name">What the project is called; becomes its folder name.</param>
/// <param name="Description">A sentence or two on what it is for.</param>
/// <param name="Repository">The Git repository the work lives in, when there is one.</param>
/// <param name="Stages">The stages, in order, each with the date it is meant to end.</param>
public sealed record SdlcProjectRequest(string Name, string? Description, string? Repository,
    string Manager, DateTimeOffset Delivery, IReadOnlyList<SdlcStagePlan> Stages);

/// <summary>One stage as the popup gathers it — its name, when it should finish, and who
/// owns and signs off on it.</summary>
/// <param name="Approvers">The people who have to sign off for it to count as done.</param>
/// <param name="Kind">What role the stage plays — default, or one of the well-known kinds.</param>
/// <param name="Acceptance">The criteria, when the request brings them — an empty list
/// uses the kind's defaults.</param>
public sealed record SdlcStagePlan(string Name, DateOnly PlannedFinish, string? Owner = null,
    IReadOnlyList<string>? Approvers = null, bool RunsWithPrevious = false,
    SdlcCustomStage? Custom = null, SdlcStageKind Kind = SdlcStageKind.Custom,
    IReadOnlyList<string>? Acceptance = null);

/// <summary>The way a project request can be wrong — its message says what to fix.</summary>
public class SdlcProjectException(string message) : Exception(message);

/// <summary>
/// Where a project keeps itself under the workspace's documents folder. One folder per
/// project, named for it, holding one folder per stage. This class builds the shells and
/// reads and writes the project's file.
/// </summary>
public static class SdlcProjectFolder
{
    /// <summary>The documents folder the project lives under.</summary>
    public const string RootFolder = "sdlc";
    /// <summary>The file inside each project that holds its state.</summary>
    public const string ProjectFile = "project.json";
    /// <summary>The standard first document inside each stage folder.</summary>
    public const string StageFileName = "stage.md";

    /// <summary>How the documents should read, stored as JSON.</summary>
    internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
    /// <summary>
    /// Every new project gets all of these folders, even when nothing is put in them yet.
    /// </summary>
    private static readonly string[] SubFolders =
    {
        "stages", "bugs", "inputs", "releases",
    };

    /// <summary>The path a stage's folder lives at, relative to the workspace — for the
    /// graph's links and for asking before a deletion would remove it.</summary>
    public static string StageFolder(SdlcProject project, SdlcStage stage)
        => RootFolder + "/" + project.Slug + "/stages/" + stage.Key;

    /// <summary>The name a project is known by — lower-cased, hyphenated, safe in a path and
    /// short enough to read. Letters and digits are kept; everything else becomes a hyphen
    /// and repeats collapse.</summary>
    public static string SlugFor(string name)
    {
        var slug = new StringBuilder();
        foreach (var c in name.Trim().ToLowerInvariant())
        {
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9'))
            {
                slug.Append(c);
            }
            else if (slug.Length > 0 && slug[^1] != '-')
            {
                slug.Append('-');
            }
        }

        // The loop can still leave one trailing hyphen, and this removes it. "  Hello, World! "
        // becomes "hello-world". Letters outside a–z turn into hyphens, so "Café" becomes "caf". A
        // name made only of symbols becomes empty.
        return slug.ToString().Trim('-');
    }

    /// <summary>
    /// Creates a project from what the popup gathered, and the folders and files it stands
    /// in. A slug that exists already refuses rather than overwrites — the same name asked
    /// for twice should fail visibly, not lose the first project in silence.
    /// </summary>
    public static SdlcProject Create(string workspaceRoot, SdlcProjectRequest request, DateTimeOffset now)
    {
        var name = request.Name?.Trim() ?? string.Empty;
        var slug = SlugFor(name);
        // This also covers a null name, since line 97 turns it into an empty string before
        // slugging.
        if (slug.Length == 0)
        {
            throw new SdlcProjectException("A project needs a name.");
        }

        // The property pattern rejects both a null list and an empty one.
        if (request.Stages is not { Count: > 0 })
        {
            throw new SdlcProjectException("A project needs at least one stage.");
        }

        var folder = FolderOf(workspaceRoot, slug);
        // This check runs before anything touches the disk. Names that differ only in case or
        // punctuation, such as "My App" and "my-app", share a slug, so the second one is refused
        // here.
        if (Directory.Exists(folder))
        {
            throw new SdlcProjectException(
                $"A project named {name} already exists in {RootFolder}/{slug}.");
        }

        var project = new SdlcProject
        {
            Name = name,
            Slug = slug,
            Description = request.Description?.Trim(),
            Repository = string.IsNullOrWhiteSpace(request.Repository)
                ? null
                : new SdlcRepository
                {
                    RemoteUrl = request.Repository.Trim(),
                    Provider = SdlcGit.ProviderOf(request.Repository),
                },
            Manager = request.Manager.Trim(),
            Delivery = request.Delivery,
            CreatedAt = now,
            Stages = request.Stages.Select((plan, index) => new SdlcStage
            {
                Key = $"{index + 1:00}-{SlugFor(plan.Name)}",
                Name = plan.Name.Trim(),
                PlannedFinish = plan.PlannedFinish,
                Owner = plan.Owner,
                Approvers = plan.Approvers?.ToList() ?? new List<string>(),
                // The first stage starts the work; nothing runs with it.
                RunsWithPrevious = index > 0 && plan.RunsWithPrevious,
                Custom = plan.Custom,
                Kind = plan.Kind,
                Document = SdlcStageTemplates.DocumentFor(plan.Kind),
                Acceptance = (plan.Acceptance is { Count: > 0 }
                    ? plan.Acceptance.Select(text => (Text: text, Check: (string?)null))
                    : (IEnumerable<(string Text, string? Check)>)SdlcStageTemplates
                        .DefaultAcceptance(plan.Kind, plan.Custom))
                    .Select((criterion, number) => new SdlcCriterion
                    {
                        Id = $"c{number + 1}",
                        Text = criterion.Text.Trim(),
                        Check = criterion.Check,
                    }).ToList(),
            }).ToList(),
        };

        // The project folder must exist before Save, because Save writes its temp file inside it.
        Directory.CreateDirectory(folder);
        foreach (var sub in SubFolders)
        {
            Directory.CreateDirectory(Path.Combine(folder, sub));
        }

        // The project file is written before the stage folders. If a later step throws, the folder
        // already exists, and a retry with the same name is refused.
        Save(workspaceRoot, project);
        SdlcStageBrief.DeclareDocumentFolder(workspaceRoot);

        // One folder per stage, with its first document already in it — a stage that opens
        // empty reads as though nothing happens in it. Plus its standard document, one
        // for every kind that has one, so the folder says what GarneTo makes there.
        foreach (var stage in project.Stages)
        {
            Directory.CreateDirectory(Path.Combine(folder, "stages", stage.Key));
            File.WriteAllText(Path.Combine(folder, "stages", stage.Key, StageFileName), StageFile(stage));
            var document = stage.Document;
            if (document is not null)
            {
                // Only kinds that have a standard document get this second file beside stage.md.
                File.WriteAllText(Path.Combine(folder, "stages", stage.Key, document),
                    PlaceholderDocument(stage));
            }
        }

        // The history file is started here with the creation line. Later saves only append to it.
        File.WriteAllText(Path.Combine(folder, "schedule-history.md"),
            $"# Schedule history\n\n- {Stamp(now)} · project created by {project.Manager} " +
            $"· delivery {Stamp(project.Delivery)}\n");

        // The project's page is a document of its own, so the manager opens where the
        // project is — before the first stage has been run at all.
        SdlcReport.Write(workspaceRoot, project);

        return project;
    }

    /// <summary>The placeholder a stage's standard document starts as — GarneTo fills it
    /// in when the stage runs.</summary>
    public static string PlaceholderDocument(SdlcStage stage)
        => $"# {stage.Name}\n\nGarneTo writes this stage's document here during the {stage.Name} stage.\n";

    /// <summary>The stage's page, written the way the manager sets it out — its dates, who is
    /// accountable, and what done means for it. Cards link to these from the graph.</summary>
    private static string StageFile(SdlcStage stage)
    {
        // Missing owners and empty approver lists print as a dash, so every line of the page is
        // always present.
        var file = new StringBuilder()
            .Append("# ").Append(stage.Name).Append("\n\n")
            .Append("- Planned finish: ").Append(Day(stage.PlannedFinish)).Append('\n')
            .Append("- Owner: ").Append(stage.Owner ?? "—").Append('\n')
            .Append("- Approvers: ")
            .Append(stage.Approvers.Count == 0 ? "—" : string.Join(", ", stage.Approvers))
            .Append('\n');
        if (stage.RunsWithPrevious)
        {
            file.Append("- Runs with the previous stage; the next stage waits for both\n");
        }

        file.Append("\n## Acceptance criteria\n\n");
        foreach (var criterion in stage.Acceptance)
        {
            // Each criterion becomes a Markdown task box that is ticked when Met is set.
            file.Append(criterion.Met ? "- [x] " : "- [ ] ").Append(criterion.Text).Append('\n');
        }

        if (stage.Custom is { } custom)
        {
            file.Append("\n## What GarneTo does\n\n").Append(custom.Does)
                .Append("\n\n## Done when\n\n").Append(custom.DoneWhen).Append('\n');
            if (custom.NeedsApproval)
            {
                file.Append("\nNeeds approval before the next stage starts.\n");
            }
        }

        return file.ToString();
    }

    /// <summary>Every project in the workspace's SDLC folder, in name order.</summary>
    public static IReadOnlyList<SdlcProject> List(string workspaceRoot)
    {
        var root = Path.Combine(workspaceRoot, RootFolder);
        if (!Directory.Exists(root))
        {
            // A workspace with no SDLC folder yet has no projects. That is not an error.
            return Array.Empty<SdlcProject>();
        }

        // One project's file being unreadable must not hide the others.
        return Directory.GetDirectories(root)
            .Select(directory => Load(workspaceRoot, Path.GetFileName(directory)))
            .OfType<SdlcProject>()
            .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>A project by its slug, or null when there is no such project or its file
    /// does not read. The slug is checked to be a slug before it becomes a path — the id
    /// comes from the web, and a folder name must not be a way out of the workspace.</summary>
    public static SdlcProject? Load(string workspaceRoot, string slug)
    {
        // Only a value that is already its own slug passes. Anything with a slash, dot, capital or
        // leading hyphen changes under SlugFor and is refused before it becomes a path. For
        // example, "../x" becomes "x" and so is rejected.
        if (string.IsNullOrWhiteSpace(slug) || SlugFor(slug) != slug)
        {
            return null;
        }

        var file = Path.Combine(FolderOf(workspaceRoot, slug), ProjectFile);
        if (!File.Exists(file))
        {
            return null;
        }

        try
        {
            // Only malformed JSON is swallowed. Read errors from the file system still reach the
            // caller.
            return JsonSerializer.Deserialize<SdlcProject>(File.ReadAllText(file), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the project's one file, created atomically — a page written half is
    /// worse than the last one written.</summary>
    public static void Save(string workspaceRoot, SdlcProject project)
    {
        var folder = FolderOf(workspaceRoot, project.Slug);
        var file = Path.Combine(folder, ProjectFile);
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(project, Json));
        // The project file is only ever replaced by a fully written temp file. A failure while
        // writing leaves the previous project.json in place, plus at most a stray .tmp file.
        File.Move(temp, file, overwrite: true);
        // History lines are appended only after the new state is in place. They are cleared only
        // once the append has returned, so a failed append leaves them pending for the next Save.
        if (project.PendingHistory.Count > 0)
        {
            File.AppendAllText(Path.Combine(folder, "schedule-history.md"),
                string.Join("\n", project.PendingHistory) + "\n");
            project.PendingHistory.Clear();
        }

        // The project's page shows its state, so it is rebuilt here, where every
        // change to that state gets saved.
        SdlcReport.Write(workspaceRoot, project);
    }

    /// <summary>A project's folder, under the workspace.</summary>
    private static string FolderOf(string workspaceRoot, string slug)
        => Path.Combine(workspaceRoot, RootFolder, slug);

    /// <summary>A date and time the audit file reads — sortable as written, which is how it
    /// is ordered, and the zone is kept so "when" means the manager's clock.</summary>
    private static string Stamp(DateTimeOffset value)
        => value.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture);

    /// <summary>A calendar date in the ISO form the pages use.</summary>
    private static string Day(DateOnly value)
        => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
