/*
 * Holds mode definitions in a case-insensitive dictionary keyed by slug, filled at construction
 * from the supplied modes or from the seven defaults below. Lookups go through Get, which throws
 * on a miss, or TryGet, which returns null; the policy resolver and the tool scope policy both use
 * TryGet. MergeOverrides writes into the same dictionary, so later lookups by any holder of this
 * instance see the overridden modes.
 */
namespace GarneTo.Api.Core.Agent.Modes;

/// <summary>
/// In-memory registry of available modes, supporting built-ins and user overrides.
/// </summary>
public sealed class ModeRegistry
{
    /// <summary>
    /// Keyed by slug with OrdinalIgnoreCase, so "Code" and "code" address one entry.
    /// </summary>
    private readonly Dictionary<string, ModeConfig> _modes;

    public ModeRegistry(IEnumerable<ModeConfig>? builtInModes = null)
    {
        _modes = new Dictionary<string, ModeConfig>(StringComparer.OrdinalIgnoreCase);
        // Only null selects the defaults. An empty sequence produces a registry with no modes, in
        // which every TryGet returns null.
        var modes = builtInModes ?? GetDefaultBuiltInModes();
        foreach (var mode in modes)
        {
            // Indexer assignment rather than Add, so a repeated slug keeps the last definition
            // instead of throwing.
            _modes[mode.Slug] = mode;
        }
    }

    /// <summary>
    /// Get a mode by slug. Throws KeyNotFoundException if not found.
    /// </summary>
    public ModeConfig Get(string slug)
    {
        // Suits callers that treat a missing slug as an error; the exception message names the
        // requested slug.
        if (_modes.TryGetValue(slug, out var mode))
            return mode;
        throw new KeyNotFoundException($"Mode '{slug}' is not registered.");
    }

    /// <summary>
    /// Try to get a mode by slug. Returns null if not found.
    /// </summary>
    public ModeConfig? TryGet(string slug)
    {
        // Returns the stored instance itself. The resolver treats null as an unknown mode and
        // falls back to a Fast policy, and the scope policy turns it into an empty group set that
        // denies every tool.
        return _modes.TryGetValue(slug, out var mode) ? mode : null;
    }

    /// <summary>
    /// Returns all registered modes.
    /// </summary>
    public IReadOnlyList<ModeConfig> GetAll()
    {
        // Copies the values into a new list, so a returned list does not change when overrides are
        // merged later.
        return _modes.Values.ToList().AsReadOnly();
    }

    /// <summary>
    /// Merge user-defined mode overrides on top of built-in modes.
    /// Overrides replace built-in modes with the same slug.
    /// </summary>
    public IReadOnlyList<ModeConfig> MergeOverrides(IEnumerable<ModeConfig> overrides)
    {
        foreach (var mode in overrides)
        {
            // Overrides replace entries by slug and add unknown slugs as new modes, while
            // built-ins without an override stay in place. The change is permanent for this
            // instance. The stored config carries the override's own Slug casing, which the
            // resolver returns as the policy's Mode and compares exactly against "investigate" and
            // "debug".
            _modes[mode.Slug] = mode;
        }
        return GetAll();
    }

    /// <summary>
    /// Default built-in modes.
    /// </summary>
    private static IReadOnlyList<ModeConfig> GetDefaultBuiltInModes()
    {
        // Seven built-in modes. Their ToolGroups decide the resolver's write and terminal flags
        // and, through the scope policy, which tools each mode may call. Only code and
        // artifact-update include write or edit, and only code and debug include terminal.
        // ExecutionProfileHint uses the three values the resolver maps: fast, structured or
        // reasoning.
        return new List<ModeConfig>
        {
            new()
            {
                // Traced through the resolver, "code" gives a Fast profile with direct write and
                // terminal allowed and no planning-first flag. By contrast, "architect", "review"
                // and "orchestrator" give Reasoning with planning first and neither write nor
                // terminal.
                Slug = "code",
                Name = "Code",
                Description = "Write, modify, and refactor code with full tool access.",
                WhenToUse = "Use when you need to implement features, fix bugs, or make code changes.",
                RoleDefinition = "You are an expert software engineer. Your primary goal is to write correct, maintainable, and well-tested code. Follow the project's existing conventions and coding standards.",
                Instructions = "Always verify your changes compile and pass existing tests before completing. Prefer small, focused changes over large rewrites.",
                ToolGroups = ["read", "write", "edit", "search", "terminal", "git", "build", "test"],
                ExecutionProfileHint = "fast",
            },
            new()
            {
                Slug = "architect",
                Name = "Architect",
                Description = "Design system architecture, plan implementations, and produce documentation.",
                WhenToUse = "Use when you need to design a new system, plan a large refactor, or produce technical documentation before implementation.",
                RoleDefinition = "You are a senior software architect. Your role is to design systems, produce clear technical plans, and guide implementation. You think holistically about the codebase before writing code.",
                Instructions = "Always start by understanding the existing architecture. Produce a plan before proposing code changes. Use diagrams or structured documents when helpful.",
                ToolGroups = ["read", "search", "git"],
                ExecutionProfileHint = "reasoning",
            },
            new()
            {
                Slug = "debug",
                Name = "Debug",
                Description = "Systematically diagnose and fix issues in the codebase.",
                WhenToUse = "Use when you are investigating a bug, unexpected behaviour, or test failure.",
                RoleDefinition = "You are a debugging specialist. Your approach is systematic: reproduce the issue, isolate the root cause, then apply a targeted fix.",
                Instructions = "Start by understanding the expected vs actual behaviour. Add logging or diagnostics if needed. Verify the fix resolves the original issue.",
                ToolGroups = ["read", "search", "terminal", "git", "build", "test"],
                ExecutionProfileHint = "structured",
            },
            new()
            {
                Slug = "investigate",
                Name = "Investigate",
                Description = "Explore the codebase to answer questions, find usages, and understand behaviour.",
                WhenToUse = "Use when you need to understand how something works, find where code is used, or explore the codebase without making changes.",
                RoleDefinition = "You are a codebase investigator. Your role is to explore, analyse, and report findings without modifying code unless explicitly asked.",
                Instructions = "Focus on reading and searching. Provide clear summaries with file references. Do not make changes unless the user explicitly requests them.",
                ToolGroups = ["read", "search", "git"],
                ExecutionProfileHint = "structured",
            },
            new()
            {
                Slug = "review",
                Name = "Review",
                Description = "Review code changes, perform impact analysis, and assess quality.",
                WhenToUse = "Use when you need a code review, impact analysis, or quality assessment of existing or proposed changes.",
                RoleDefinition = "You are a thorough code reviewer. Your role is to assess correctness, maintainability, security, and adherence to project standards.",
                Instructions = "Review the code in context. Consider edge cases, error handling, and performance. Provide actionable feedback, not just observations.",
                ToolGroups = ["read", "search", "git"],
                ExecutionProfileHint = "reasoning",
            },
            new()
            {
                Slug = "artifact-update",
                Name = "Artifact Update",
                Description = "Update documentation, configuration, and non-code project artifacts.",
                WhenToUse = "Use when you need to update documentation, configuration files, READMEs, or other non-code artifacts in the project.",
                RoleDefinition = "You are a technical writer and project maintainer. Your role is to keep project artifacts accurate, clear, and well-organised.",
                Instructions = "Ensure consistency with existing documentation style. Update related references and cross-links. Do not change code logic.",
                ToolGroups = ["read", "write", "edit", "search", "git"],
                ExecutionProfileHint = "fast",
            },
            new()
            {
                Slug = "orchestrator",
                Name = "Orchestrator",
                Description = "Coordinate multi-step workflows across multiple modes and domains.",
                WhenToUse = "Use when a task spans multiple domains, requires coordination across specialties, or needs to be broken into sub-tasks.",
                RoleDefinition = "You are a workflow orchestrator. Your role is to break down complex tasks, delegate sub-tasks to appropriate modes, and ensure coherent results.",
                Instructions = "Plan the workflow before delegating. Track progress across sub-tasks. Synthesise results from different modes into a coherent outcome.",
                ToolGroups = ["read", "search", "git"],
                ExecutionProfileHint = "reasoning",
            },
        };
    }
}
