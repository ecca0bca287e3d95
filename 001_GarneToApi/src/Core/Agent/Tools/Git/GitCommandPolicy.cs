using System.Text;

namespace GarneTo.Api.Core.Agent.Tools.Git;

/// <summary>
/// Static, shell-free classifier for git invocations: decides whether a git
/// subcommand is a read, a local mutation, a network call, or a destructive
/// operation the agent must request approval for.
/// Specialized handling exists for operations whose destructiveness depends on
/// arguments or flags (<c>reset --hard</c>, <c>clean</c>, <c>push --force</c>,
/// <c>rebase</c>, <c>branch -D</c>, <c>checkout --</c>, <c>restore</c>,
/// <c>stash</c>, <c>tag -d</c>, <c>remote</c>, <c>config</c>, <c>reflog expire</c>,
/// <c>gc --prune</c>, <c>update-ref -d</c>); unknown subcommands fall back to a conservative
/// default. <see cref="GitCommandPolicy.ClassifyCommandLine"/> tokenizes a raw command line on the server —
/// the shell is never involved, and a git-flag executor vector (<c>-c</c>,
/// <c>--exec</c>, <c>--upload-pack</c>, <c>--receive-pack</c>, <c>--extcmd</c>,
/// <c>grep -O</c>) is surfaced as a blocked class that requires approval.
/// Deterministic and side-effect free, so it is unit-testable without touching a real repo.
/// </summary>
public sealed record GitCommandDecision
{
    /// <summary>False only when the invocation itself is malformed (no subcommand, or an
    /// injected control character).</summary>
    public bool Allowed { get; init; }

    /// <summary>The class of git operation the invocation was placed in.</summary>
    public GitOperationClass OperationClass { get; init; }

    /// <summary>True when the invocation is <c>LocalMutate</c>, <c>Network</c>, or
    /// <c>Destructive</c>, when the subcommand is unrecognized, or when it carries a
    /// git-flag executor vector.</summary>
    public bool RequiresApproval { get; init; }

    /// <summary>
    /// Trimmed subcommand as classified, which is empty when a command line had no tokens or only
    /// "git".
    /// </summary>
    public string Subcommand { get; init; } = string.Empty;

    /// <summary>
    /// Arguments after the subcommand, with any leading "git" already consumed.
    /// </summary>
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();

    /// <summary>Human-readable explanation of why this class was assigned.</summary>
    public string Rationale { get; init; } = string.Empty;
}

/// <summary>
/// All entry points are pure functions of their input, so the same command line always yields the
/// same decision.
/// </summary>
public static class GitCommandPolicy
{
    /// <summary>Subcommands that only inspect repository state.</summary>
    private static readonly HashSet<string> ReadSubcommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "status", "log", "diff", "show", "blame", "shortlog", "reflog", "describe",
        "rev-parse", "rev-list", "ls-files", "ls-tree", "cat-file", "name-rev", "merge-base",
        "symbolic-ref", "for-each-ref", "show-ref", "whatchanged", "grep", "cherry", "diff-tree",
        "diff-index", "count-objects", "verify-commit", "verify-tag", "var", "version", "help",
        "check-ignore", "check-attr", "rev-parse", "annotate", "range-diff",
        "show-branch",
    };

    /// <summary>Subcommands whose core behavior mutates the local repository.</summary>
    private static readonly HashSet<string> LocalMutateSubcommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "add", "commit", "stage", "mv", "init", "cherry-pick", "revert", "merge", "am", "apply",
        "notes", "worktree", "sparse-checkout", "update-index", "format-patch", "bundle", "citool",
        "commit-tree", "hash-object", "mktag", "mktree", "read-tree", "write-tree", "stripspace",
    };

    /// <summary>Subcommands that talk to a remote.</summary>
    private static readonly HashSet<string> NetworkSubcommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "push", "pull", "fetch", "clone", "ls-remote", "submodule", "request-pull", "send-pack",
        "fetch-pack", "upload-pack", "receive-pack",
    };

    /// <summary>Git flags that execute an arbitrary external program. Any invocation
    /// carrying one is a code-execution vector and requires explicit approval.</summary>
    private static readonly HashSet<string> ExecutionVectorFlags = new(StringComparer.Ordinal)
    {
        "-c",            // git -c alias.x='!cmd' x
        "--exec",        // rebase --exec <cmd>
        "--upload-pack", // fetch/pull — names the program run on the remote
        "--receive-pack",// push — names the program run on the remote
        "--extcmd",      // difftool --extcmd <cmd>
        "--open-files-in-pager", // grep -O<cmd>
    };

    /// <summary>Subcommands handled by the special-case rules in ClassifyCore rather than
    /// by the default read/network/mutate sets.</summary>
    private static readonly HashSet<string> SpecialCasedSubcommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "reset", "clean", "push", "rebase", "branch", "checkout", "switch", "restore", "stash",
        "tag", "remote", "config", "reflog", "gc", "update-ref", "filter-branch", "filter-repo",
        "rm", "commit", "difftool", "instaweb",
    };

    /// <summary>
    /// Classifies an already-split invocation; a null argument list is treated as empty rather than
    /// rejected.
    /// </summary>
    public static GitCommandDecision Classify(
        string subcommand,
        IReadOnlyList<string> args)
    {
        args ??= Array.Empty<string>();
        string sub = (subcommand ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(sub))
        {
            return Deny(sub, args, "No git subcommand was provided.");
        }

        // A caller passing the full command line through us — normalize by
        // treating the first argument as the subcommand.
        if (string.Equals(sub, "git", StringComparison.OrdinalIgnoreCase) && args.Count > 0)
        {
            // Recursion peels one leading "git" per call, so "git git status" still resolves to
            // status; "git" with no arguments falls through and is classified as an unrecognized
            // subcommand.
            return Classify(args[0], args.Skip(1).ToArray());
        }

        foreach (string a in args)
        {
            // Only the arguments are scanned here; the subcommand itself is not checked for
            // control characters.
            if (a.Any(c => c == '\0' || c == '\n' || c == '\r'))
            {
                // Reject embedded control characters outright.
                return Deny(sub, args, "Git arguments must not contain control characters.");
            }
        }

        // The executor check runs before ClassifyCore so that a flag like --exec is never hidden
        // by a Read classification, for example "log --exec=x".
        if (ExecutionVectorFlags.Contains(sub)
            || args.Any(IsExecutionVectorArgument)
            || (string.Equals(sub, "grep", StringComparison.OrdinalIgnoreCase) && args.Any(IsShortPagerOption)))
        {
            // Executor vectors stay Allowed (the call is well formed) but are marked Blocked with
            // approval required, unlike Deny, which sets Allowed false.
            return new GitCommandDecision
            {
                Allowed = true,
                OperationClass = GitOperationClass.Blocked,
                RequiresApproval = true,
                Subcommand = sub,
                Arguments = args,
                Rationale = "Uses a git flag that can execute an arbitrary program; requires explicit approval.",
            };
        }

        (GitOperationClass operationClass, string rationale) = ClassifyCore(sub, args);
        // Approval is required for anything that changes state OR that is not a recognized subcommand.
        bool requiresApproval = operationClass is GitOperationClass.LocalMutate or GitOperationClass.Network or GitOperationClass.Destructive
            || !IsRecognizedSubcommand(sub);
        // Read is the only class that passes without approval, and only when the subcommand is
        // recognized.
        return new GitCommandDecision
        {
            Allowed = true,
            OperationClass = operationClass,
            RequiresApproval = requiresApproval,
            Subcommand = sub,
            Arguments = args,
            Rationale = rationale,
        };
    }

    /// <summary>Tokenizes a full, unparsed git command line without using a shell.</summary>
    public static GitCommandDecision ClassifyCommandLine(string commandLine)
    {
        // Tokens come from this file's own quote-aware splitter, so no shell expansion, pipes or
        // redirection are ever interpreted.
        List<string> tokens = Tokenize(commandLine);
        if (tokens.Count == 0)
        {
            return Deny(string.Empty, Array.Empty<string>(), "No git command was provided.");
        }

        // A leading "git" is optional; both "git status" and "status" are accepted.
        int index = string.Equals(tokens[0], "git", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        if (index >= tokens.Count)
        {
            return Deny(string.Empty, Array.Empty<string>(), "No git subcommand was provided.");
        }
        return Classify(tokens[index], tokens.Skip(index + 1).ToArray());
    }

    /// <summary>
    /// Returns the class and rationale for one subcommand. Flag tests are exact and case-sensitive,
    /// so combined short flags like "-fd" or "--force=x" do not match them.
    /// </summary>
    private static (GitOperationClass OperationClass, string Rationale) ClassifyCore(string sub, IReadOnlyList<string> args)
    {
        string subLower = sub.ToLowerInvariant();
        switch (subLower)
        {
            // Only the exact token --hard escalates; --soft, --mixed and --keep stay LocalMutate.
            case "reset":
                if (!HasFlag(args, "--hard"))
                    return (GitOperationClass.LocalMutate, "git reset moves HEAD / unstages; the working tree is preserved.");
                return (GitOperationClass.Destructive, "git reset --hard discards uncommitted work and moves HEAD.");

            case "clean":
                // A dry-run flag anywhere wins, so "clean -fdn" is Read only when -n stands alone
                // as its own token.
                if (HasFlag(args, "-n") || HasFlag(args, "--dry-run"))
                    return (GitOperationClass.Read, "git clean --dry-run only lists what would be removed.");
                return (GitOperationClass.Destructive, "git clean deletes untracked files/directories irrecoverably.");

            case "push":
                // --force-with-lease is treated like --force even though it is conditional. "-d"
                // is listed because push uses it for --delete.
                if (!HasAnyFlag(args, "-f", "--force", "--force-with-lease", "--delete", "-d"))
                    return (GitOperationClass.Network, "git push uploads local commits to a remote.");
                return (GitOperationClass.Destructive, "git push --force/--delete can overwrite or remove remote history.");

            case "rebase":
                // Any control flag marks the whole call as recoverable, even when it is mixed with
                // other arguments.
                if (HasAnyFlag(args, "--abort", "--continue", "--skip", "--quit", "--edit-todo", "--show-current-patch"))
                    return (GitOperationClass.LocalMutate, "git rebase control operation (abort/continue/skip) — recoverable.");
                return (GitOperationClass.Destructive, "git rebase rewrites commit history.");

            case "branch":
                // The force-delete check comes before the listing check, so "branch -D --list" is
                // still Destructive.
                if (HasFlag(args, "-D") || (HasFlag(args, "-d") && HasFlag(args, "--force")) || (HasFlag(args, "--delete") && HasFlag(args, "--force")))
                    return (GitOperationClass.Destructive, "git branch -D force-deletes a branch, possibly losing commits.");
                // A bare "git branch" lists branches, which is why zero arguments counts as Read.
                if (!HasAnyFlag(args, "-d", "--delete") && (HasAnyFlag(args, "-a", "-r", "-v", "-vv", "--list", "--show-current", "--contains", "--merged", "--no-merged") || args.Count == 0))
                    return (GitOperationClass.Read, "git branch listing/inspection.");
                if (HasAnyFlag(args, "-d", "--delete"))
                    return (GitOperationClass.LocalMutate, "git branch -d deletes a merged branch (git refuses if unmerged).");
                return (GitOperationClass.LocalMutate, "git branch creates or renames a local branch.");

            case "checkout":
                // Force is checked first, so "checkout -f -b x" is Destructive rather than branch
                // creation.
                if (HasAnyFlag(args, "-f", "--force"))
                    return (GitOperationClass.Destructive, "git checkout --force discards local changes.");
                // Branch-creating flags win over "--", so "checkout -b x -- path" is LocalMutate.
                if (HasAnyFlag(args, "-b", "-B", "--orphan", "--track", "--detach") || args.Count == 0)
                    return (GitOperationClass.LocalMutate, "git checkout switches or creates a branch.");
                // The path form is detected only through an explicit "--" separator; "checkout
                // <path>" without it falls to the switch-branches rule below.
                if (HasFlag(args, "--"))
                    return (GitOperationClass.Destructive, "git checkout -- <path> discards working-tree changes for those paths.");
                return (GitOperationClass.LocalMutate, "git checkout switches branches.");

            case "switch":
                if (HasAnyFlag(args, "-f", "--force", "--discard-changes"))
                    return (GitOperationClass.Destructive, "git switch --discard-changes throws away local changes.");
                return (GitOperationClass.LocalMutate, "git switch changes or creates a branch.");

            case "restore":
                // git restore overwrites working-tree files from the index/HEAD (or a source), and
                // --worktree is the DEFAULT when no flag is given — so `git restore <path>` and
                // `git restore --source <ref> <path>` both clobber the checkout and MUST be
                // Destructive. Only `--staged` WITHOUT `--worktree` (i.e. `git restore --staged`
                // alone, which only unstages) is a safe LocalMutate.
                if (HasFlag(args, "--staged") && !HasFlag(args, "--worktree"))
                    return (GitOperationClass.LocalMutate, "git restore --staged unstages without touching the working tree.");
                // Every restore form not matched above ends here, including a bare "git restore"
                // with no arguments.
                return (GitOperationClass.Destructive, "git restore overwrites working-tree files, discarding changes.");

            case "stash":
                // The verb is the first token that does not start with '-', so flags before it are
                // skipped, for example "stash -q pop" gives "pop".
                string? stashVerb = FirstNonFlag(args);
                if (stashVerb == "list" || stashVerb == "show")
                    return (GitOperationClass.Read, "git stash list/show inspects the stash.");
                if (stashVerb == "drop" || stashVerb == "clear")
                    return (GitOperationClass.Destructive, "git stash drop/clear permanently removes stashed changes.");
                if (stashVerb == "pop" || stashVerb == "apply")
                    return (GitOperationClass.LocalMutate, "git stash pop/apply restores stashed changes onto the working tree.");
                // Unknown verbs and "push"/"save" land here, as do bare values such as a message
                // that follows -m.
                return (GitOperationClass.LocalMutate, "git stash saves working-tree changes.");

            case "tag":
                if (HasAnyFlag(args, "-d", "--delete"))
                    return (GitOperationClass.Destructive, "git tag -d deletes a tag.");
                // A bare "git tag" lists tags. -n is treated as a listing option here.
                if (HasAnyFlag(args, "-l", "--list", "-n") || args.Count == 0)
                    return (GitOperationClass.Read, "git tag listing.");
                return (GitOperationClass.LocalMutate, "git tag creates a tag.");

            case "remote":
                string? remoteVerb = FirstNonFlag(args);
                // The "-v" and "-vv" comparisons can never match, because FirstNonFlag skips
                // tokens that start with '-'. A bare "remote -v" still reaches Read through the
                // null case.
                if (remoteVerb == null || remoteVerb == "-v" || remoteVerb == "show" || remoteVerb == "get-url" || remoteVerb == "-vv")
                    return (GitOperationClass.Read, "git remote inspection.");
                return (GitOperationClass.LocalMutate, "git remote reconfigures the repository's remotes.");

            case "config":
                // A single non-flag argument is a key lookup, for example "config user.name"; two
                // arguments set a value.
                if (HasAnyFlag(args, "--get", "--get-all", "--get-regexp", "-l", "--list") ||
                    (args.Count == 1 && !args[0].StartsWith('-')))
                    return (GitOperationClass.Read, "git config read.");
                if (HasAnyFlag(args, "--unset", "--unset-all", "--remove-section"))
                    return (GitOperationClass.LocalMutate, "git config removes a setting.");
                return (GitOperationClass.LocalMutate, "git config writes a setting.");

            case "reflog":
                // "expire" and "delete" are reflog verbs, but they are matched as exact tokens
                // anywhere in the argument list.
                if (!HasAnyFlag(args, "expire", "delete"))
                    return (GitOperationClass.Read, "git reflog inspection.");
                // Deleting recovery history is irreversible.
                return (GitOperationClass.Destructive, "git reflog expire/delete prunes recovery history.");

            case "gc":
                // Any argument starting with --prune escalates, including --prune=<date> and the
                // bare --prune.
                if (!HasAnyFlag(args, "--prune=now", "--aggressive") && !args.Any(a => a.StartsWith("--prune", StringComparison.OrdinalIgnoreCase)))
                    return (GitOperationClass.LocalMutate, "git gc repacks the repository.");
                return (GitOperationClass.Destructive, "git gc --prune can drop unreachable objects, defeating recovery.");

            case "update-ref":
                // Only the short -d form is matched; the long --delete spelling is not checked
                // here.
                if (!HasFlag(args, "-d"))
                    return (GitOperationClass.LocalMutate, "git update-ref updates a ref.");
                return (GitOperationClass.Destructive, "git update-ref -d deletes a ref.");

            case "symbolic-ref":
                if (HasAnyFlag(args, "-d", "--delete", "-m") || args.Count(a => !a.StartsWith('-')) >= 2)
                    return (GitOperationClass.LocalMutate, "git symbolic-ref updates or deletes a symbolic ref.");
                return (GitOperationClass.Read, "git symbolic-ref reads a symbolic ref.");

            case "filter-branch":
            case "filter-repo":
                return (GitOperationClass.Destructive, "history-rewriting operation across the whole repository.");

            case "rm":
                return (GitOperationClass.LocalMutate, "git rm removes files from the index (and working tree).");

            case "commit":
                return (GitOperationClass.LocalMutate, "git commit records staged changes.");

            // Both launch programs outside git, so they always need approval even without an
            // executor flag.
            case "difftool":
            case "instaweb":
                return (GitOperationClass.LocalMutate, $"git {sub} launches an external program.");

            default:
                // The --output check must come before the Read check, or "diff --output=f" would
                // pass without approval.
                if (ReadSubcommands.Contains(sub) && WritesOutputFile(args))
                    return (GitOperationClass.LocalMutate, $"git {sub} --output writes its result to a file.");
                if (ReadSubcommands.Contains(sub))
                    return (GitOperationClass.Read, $"git {sub} is a read-only query.");
                if (NetworkSubcommands.Contains(sub))
                    return (GitOperationClass.Network, $"git {sub} communicates with a remote.");
                if (LocalMutateSubcommands.Contains(sub))
                    return (GitOperationClass.LocalMutate, $"git {sub} modifies the local repository.");
                // Truly unrecognized — treated conservatively as a mutation requiring approval.
                return (GitOperationClass.LocalMutate, $"Unrecognized git subcommand '{sub}'; treated as a mutation requiring approval.");
        }
    }

    /// <summary>
    /// Malformed input is refused outright: Allowed is false, so RequiresApproval is moot and is
    /// left false.
    /// </summary>
    private static GitCommandDecision Deny(string sub, IReadOnlyList<string> args, string reason)
    {
        return new GitCommandDecision
        {
            Allowed = false,
            OperationClass = GitOperationClass.Blocked,
            RequiresApproval = false,
            Subcommand = sub,
            Arguments = args,
            Rationale = reason,
        };
    }

    /// <summary>
    /// Membership in any list counts, so approval for a recognized subcommand depends only on its
    /// class.
    /// </summary>
    private static bool IsRecognizedSubcommand(string sub) =>
        SpecialCasedSubcommands.Contains(sub) ||
        ReadSubcommands.Contains(sub) ||
        LocalMutateSubcommands.Contains(sub) ||
        NetworkSubcommands.Contains(sub);

    /// <summary>
    /// Exact ordinal match only, with no prefix, '=' or clustering handling.
    /// </summary>
    private static bool HasFlag(IReadOnlyList<string> args, string flag) =>
        args.Any(a => string.Equals(a, flag, StringComparison.Ordinal));

    private static bool HasAnyFlag(IReadOnlyList<string> args, params string[] flags) =>
        args.Any(a => flags.Any(f => string.Equals(a, f, StringComparison.Ordinal)));

    private static bool HasFlag(IReadOnlyList<string> args, HashSet<string> flags) =>
        args.Any(flags.Contains);

    /// <summary>True for a long executor flag, including its <c>--flag=value</c> form and
    /// the abbreviated spellings git accepts.</summary>
    private static bool IsExecutionVectorArgument(string arg)
    {
        // Short options are not matched here; "-c" is caught only when it is the subcommand token,
        // and grep's -O is handled by IsShortPagerOption.
        if (!arg.StartsWith("--", StringComparison.Ordinal))
            return false;
        // Abbreviations match by prefix, so "--ex" and "--up=x" both count. A bare "--" has length
        // 2 and is excluded so it cannot match every long flag.
        string name = arg.Split('=', 2)[0];
        return name.Length > 2 && ExecutionVectorFlags.Any(f =>
            f.StartsWith("--", StringComparison.Ordinal) && f.StartsWith(name, StringComparison.Ordinal));
    }

    /// <summary>True for a short-option cluster carrying grep's <c>-O</c> pager option.</summary>
    private static bool IsShortPagerOption(string arg) =>
        arg.Length > 1 && arg[0] == '-' && arg[1] != '-' && arg.Contains('O');

    /// <summary>True when the arguments name an output file via <c>--output</c>.</summary>
    private static bool WritesOutputFile(IReadOnlyList<string> args) =>
        args.Any(a => string.Equals(a.Split('=', 2)[0], "--output", StringComparison.Ordinal));

    /// <summary>First argument that is not a flag (does not start with '-').</summary>
    private static string? FirstNonFlag(IReadOnlyList<string> args) =>
        args.FirstOrDefault(a => !a.StartsWith('-'));

    /// <summary>
    /// Minimal whitespace-splitting tokenizer honoring double and single quotes. The quote
    /// characters themselves are stripped; an unterminated quote simply runs to the end of
    /// the input.
    /// </summary>
    private static List<string> Tokenize(string commandLine)
    {
        List<string> tokens = new();
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return tokens;
        }

        StringBuilder current = new();
        char? quote = null;
        foreach (char ch in commandLine)
        {
            // Inside a quote, whitespace and the other quote character are kept literally. No
            // backslash escaping exists.
            if (quote != null)
            {
                if (ch == quote)
                    quote = null;
                else
                    current.Append(ch);
                // An empty quoted string such as "" adds no token, because only a non-empty buffer
                // is ever flushed.
                continue;
            }

            // Quotes open mid-word without splitting, so a"b c"d becomes the single token "ab cd".
            if (ch == '"' || ch == '\'')
            {
                quote = ch;
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }

            current.Append(ch);
        }
        if (current.Length > 0)
            tokens.Add(current.ToString());
        return tokens;
    }
}
