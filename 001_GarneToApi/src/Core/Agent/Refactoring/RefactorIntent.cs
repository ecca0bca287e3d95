using System.Text.RegularExpressions;

namespace GarneTo.Api.Core.Agent.Refactoring;

/// <summary>
/// Deterministic detection of refactoring requests. A refactor is not a bug fix or a
/// feature: the goal is to improve structure while keeping behaviour identical, and to
/// carry that through every reference to the changed symbol so nothing is left dangling.
/// Detection is purely lexical so the same prompt always takes the same path.
/// </summary>
public static class RefactorIntent
{
    // "rename X to Y".
    private static readonly Regex RenameSignal = new(
        @"\brename\b[^.\n]{0,60}\bto\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // "extract method", "extract a helper", "extract the validation into".
    private static readonly Regex ExtractSignal = new(
        @"\bextract\b[^.\n]{0,40}\b(method|function|func|helper|class|interface|component|module|variable|constant|field|type|hook|service)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // "move the UserService class to ...", "move utils.ts into ...".
    private static readonly Regex MoveSignal = new(
        @"\bmove\b[^.\n]{0,60}\b(file|class|method|function|module|component|type|interface|folder|directory|package)\b[^.\n]{0,40}\b(to|into|under)\b|\bmove\b[^.\n]{0,40}\b[\w./\\-]+\.[a-z]{1,5}\b[^.\n]{0,20}\b(to|into|under)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // "refactor this", "refactor the ... module", "inline", "deduplicate".
    private static readonly Regex RefactorVerbSignal = new(
        @"\brefactor(ing|ed)?\b|\b(inline|deduplicate|de-?dup|pull\s+up|push\s+down|encapsulate)\b[^.\n]{0,40}\b(method|function|class|field|variable|constant|type|logic|code)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // A refactor that explicitly wants the change applied across the whole repo.
    private static readonly Regex RepoWideSignal = new(
        @"\b(across|throughout|everywhere|all\s+(the\s+)?(usages?|references?|callers?|call\s*sites?|files?)|whole\s+(code)?base|entire\s+(code)?base|repo(sitory)?[\s-]?wide|project[\s-]?wide|globally)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // Things that LOOK like renames/moves but are really feature work.
    private static readonly Regex NotARefactor = new(
        @"\b(add|build|create|implement|design|make)\b[^.\n]{0,25}\b(rename|move|extract|refactor)\b[^.\n]{0,25}\b(button|screen|page|dialog|form|component|ui|widget|menu|modal|option|feature|icon|link|tab)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static bool IsRefactorRequest(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        var text = prompt.Trim();
        // Feature requests that merely mention renaming, moving or extracting UI items are
        // excluded before any refactor signal is tried, so "add a rename button" is never treated
        // as a refactor.
        if (NotARefactor.IsMatch(text))
        {
            return false;
        }

        // Any one signal is enough. A bare "refactor" word matches on its own, while inline,
        // deduplicate and the like need a code noun within 40 characters.
        return RenameSignal.IsMatch(text)
            || ExtractSignal.IsMatch(text)
            || MoveSignal.IsMatch(text)
            || RefactorVerbSignal.IsMatch(text);
    }

    /// <summary>
    /// True when the refactor must be carried through the whole repository. A rename is
    /// always repo-wide because every caller has to move with the declaration; an extract
    /// or move is only repo-wide when the prompt says so.
    /// </summary>
    public static bool IsRepoWide(string? prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        // A rename counts as repo-wide even with no repo-wide wording, because every caller must
        // change with the declaration. Unlike IsRefactorRequest, this does not check the
        // feature-work exclusion.
        return RepoWideSignal.IsMatch(prompt) || RenameSignal.IsMatch(prompt);
    }

    public enum RefactorKind
    {
        Rename,
        Extract,
        Move,
        General
    }

    /// <summary>
    /// The order of checks decides ties. A prompt matching both the rename and move patterns is
    /// classed as Rename, and one matching none of the three specific patterns falls to General.
    /// </summary>
    public static RefactorKind Classify(string? prompt)
    {
        // A null prompt becomes empty text, so no pattern matches and General is returned instead
        // of throwing.
        var text = prompt?.Trim() ?? string.Empty;
        if (RenameSignal.IsMatch(text)) return RefactorKind.Rename;
        if (ExtractSignal.IsMatch(text)) return RefactorKind.Extract;
        if (MoveSignal.IsMatch(text)) return RefactorKind.Move;
        return RefactorKind.General;
    }

    /// <summary>
    /// What the refactor must do, with explicit checks that nothing is left behind.
    /// The full reference search step is what keeps a rename coherent.
    /// </summary>
    public static string BuildObjective(string originalPrompt, RefactorKind kind)
    {
        // Any kind value not listed here, including General, gets the generic behaviour-preserving
        // wording.
        var kindInstruction = kind switch
        {
            RefactorKind.Rename => "This is a RENAME. Update the declaration AND every reference/usage/import/call-site of the old name across the whole repository — leave no occurrence behind — and update only names, not behaviour.",
            RefactorKind.Extract => "This is an EXTRACT. Pull the identified code into the new unit, then replace the original site(s) with a call to it. Behaviour must be identical; do not change what the code does.",
            RefactorKind.Move => "This is a MOVE. Relocate the file/symbol and update EVERY import/reference/path that pointed at the old location across the repository, so nothing is left dangling.",
            _ => "This is a behaviour-preserving REFACTOR. Improve the structure without changing observable behaviour, and update every affected reference.",
        };

        // originalPrompt is trimmed but not null-checked here, so a caller must pass non-null
        // text. It is quoted verbatim inside the objective, and its own quotes are left unescaped.
        return "Refactor as requested. Original request: \"" + originalPrompt.Trim() + "\"\n\n"
            + "REFACTOR LOOP — do all of this, in order:\n"
            + "1. " + kindInstruction + "\n"
            + "2. FIND ALL REFERENCES first: search the repository for every place the affected symbol/file is used before editing, so the change is complete and consistent. A partial rename that leaves stale references is a failure.\n"
            + "3. PRESERVE BEHAVIOUR: this is mechanical — do not add features, fix unrelated bugs, or change logic. If you discover a real bug, note it separately rather than silently changing behaviour.\n"
            + "4. VERIFY: build, then run the tests. The suite must pass exactly as before (a refactor changes structure, not results). Read failures and fix them until green.\n"
            + "5. REPORT HONESTLY: list every file changed and state the build/test result. Never claim a refactor is complete while references remain unupdated.";
    }
}
