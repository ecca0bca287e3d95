/*
 * Holds snake_case telemetry anomaly flags and event names as constants, so callers match these
 * strings through the constants rather than retyped literals. Alongside them are enums for
 * background work kinds, compaction tiers, completion states, dependency file roles and dependency
 * reasons.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

/// <summary>Telemetry anomaly flags. Constants exist so callers avoid
/// stringly-typed comparisons.</summary>
public static class AgentTelemetryAnomalyFlags
{
    public const string MalformedJson = "malformed_json";
    public const string TruncatedJson = "truncated_json";
    public const string TemplateMismatch = "template_mismatch";
    public const string ScopePollution = "scope_pollution";
    public const string RetryLoop = "retry_loop";
}

/// <summary>Telemetry event names.</summary>
public static class AgentTelemetryEventNames
{
    public const string FileResolverOutput = "file_resolver_output";
    public const string PlannerOutput = "planner_output";
    public const string ExecutionAttempt = "execution_attempt";
    public const string ValidationFailure = "validation_failure";
    public const string RetryScheduled = "retry_scheduled";
    public const string RetryLoopDetected = "retry_loop_detected";
    public const string CodebaseRetrieval = "codebase_retrieval";
}

/// <summary>
/// Declared internal, so it is visible only inside this assembly.
/// </summary>
internal enum BackgroundWorkKind
{
    RepositoryIndex,
    TestDiscovery,
    GitFetch,
    ContextRead,
    FixEnvironment,
    BuildCause,
    CommitDraft
}

/// <summary>
/// Tier0 to Tier3 map to underlying values 0 to 3 in declared order.
/// </summary>
public enum CompactionTier
{
    Tier0,
    Tier1,
    Tier2,
    Tier3
}

public enum CompletionState
{
    Complete,
    PartialTimedOut,
    PartialCompacted,
    RetryRecovered,
    Failed
}

/// <summary>
/// Each role is one bit (1, 2, 4, 8), so roles combine: Contract | Test is 9. Check a role with a
/// bitwise AND or HasFlag, not with equality.
/// </summary>
[Flags]
public enum DependencyFileRole
{
    None = 0,
    Contract = 1 << 0,
    Implementation = 1 << 1,
    Consumer = 1 << 2,
    Test = 1 << 3
}

public enum DependencyReasonKind
{
    SymbolReference,
    InterfaceImplementation,
    Inheritance,
    ConstructorInjection,
    MethodCall,
    DtoUsage
}
