/*
 * Defines the data shapes for the agent's memory: string category tags with a fixed lifespan
 * table, a fact record, a query record, a policy record and an options class. Each fact's Category
 * string is looked up in TtlPolicies through ResolveTtl and ShouldAutoEvict to decide how long it
 * lasts and whether it expires automatically. Records use init-only properties with defaults, so a
 * fact given only Key and Value lands in General with confidence 1.0 and timestamps taken when it
 * is created.
 */
using System;
using System.Collections.Generic;

namespace GarneTo.Api.Core.Agent.Memory;

/// <summary>
/// Discrete category tags used to partition memory facts by provenance
/// and lifespan.
/// </summary>
public static class AgentMemoryCategories
{
    /// <summary>
    /// These strings are the dictionary keys below, and lookups use the default ordinal,
    /// case-sensitive comparer, so "Decision" would not match "decision".
    /// </summary>
    public const string FileLocation = "file_location";
    public const string ProjectStructure = "project_structure";
    public const string NamingConvention = "naming_convention";
    public const string Decision = "decision";
    public const string InvestigationFinding = "investigation_finding";
    public const string RuntimeDiagnostic = "runtime_diagnostic";
    public const string SearchResult = "search_result";
    public const string FileSummary = "file_summary";
    public const string General = "general";

    /// <summary>
    /// Per-category TTL policies.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AgentMemoryTtlPolicy> TtlPolicies =
        new Dictionary<string, AgentMemoryTtlPolicy>
        {
            [FileLocation]      = new() { Category = FileLocation, Ttl = TimeSpan.FromDays(7), AutoEvictOnExpiry = false },
            [ProjectStructure]  = new() { Category = ProjectStructure, Ttl = TimeSpan.FromDays(3), AutoEvictOnExpiry = false },
            [NamingConvention]  = new() { Category = NamingConvention, Ttl = TimeSpan.FromDays(7), AutoEvictOnExpiry = false },
            [Decision]          = new() { Category = Decision, Ttl = TimeSpan.FromDays(1), AutoEvictOnExpiry = true },
            [InvestigationFinding] = new() { Category = InvestigationFinding, Ttl = TimeSpan.FromDays(30), AutoEvictOnExpiry = true },
            [RuntimeDiagnostic] = new() { Category = RuntimeDiagnostic, Ttl = TimeSpan.FromMinutes(30), AutoEvictOnExpiry = true },
            [SearchResult]      = new() { Category = SearchResult, Ttl = TimeSpan.FromHours(2), AutoEvictOnExpiry = true },
            [FileSummary]       = new() { Category = FileSummary, Ttl = TimeSpan.FromDays(1), AutoEvictOnExpiry = false },
            [General]           = new() { Category = General, Ttl = TimeSpan.FromHours(24), AutoEvictOnExpiry = true },
        };

    /// <summary>
    /// An unknown category falls back to 24 hours, the same as General; a null category makes the
    /// dictionary lookup throw.
    /// </summary>
    public static TimeSpan ResolveTtl(string category)
    {
        return TtlPolicies.TryGetValue(category, out var policy) ? policy.Ttl : TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Unlike ResolveTtl, an unknown category yields false here: for "custom" the TTL is 24 hours,
    /// but the fact is not auto-evicted, while General with the same TTL is.
    /// </summary>
    public static bool ShouldAutoEvict(string category)
    {
        return TtlPolicies.TryGetValue(category, out var policy) && policy.AutoEvictOnExpiry;
    }
}

/// <summary>
/// Single atomic knowledge fact stored by the agent across steps or sessions.
/// </summary>
public sealed record AgentMemoryFact
{
    public string Key { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Category { get; init; } = AgentMemoryCategories.General;
    public string SourceTool { get; init; } = string.Empty;
    public string SourceFile { get; init; } = string.Empty;
    public string SourceCommit { get; init; } = string.Empty;
    public string EvidenceSnippet { get; init; } = string.Empty;
    public string SourceFileHash { get; init; } = string.Empty;
    /// <summary>
    /// DateTime.UtcNow is read when each instance is built; a with-expression copies the existing
    /// value instead.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime LastAccessedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// A new fact counts its creation as one access.
    /// </summary>
    public int AccessCount { get; init; } = 1;
    public double Confidence { get; init; } = 1.0;
}

/// <summary>
/// Query parameters for retrieving relevant memories.
/// </summary>
public sealed record AgentMemoryQuery
{
    public string? Key { get; init; }
    public string? Category { get; init; }
    public string? SearchText { get; init; }
    /// <summary>
    /// With no overrides, a query asks for up to 5 results at confidence 0.3 or higher.
    /// </summary>
    public int MaxResults { get; init; } = 5;
    public double MinConfidence { get; init; } = 0.3;
}

/// <summary>
/// Per-category TTL policy that controls when memory entries should expire.
/// </summary>
public sealed record AgentMemoryTtlPolicy
{
    public string Category { get; init; } = AgentMemoryCategories.General;
    public TimeSpan Ttl { get; init; } = TimeSpan.FromHours(24);
    public bool AutoEvictOnExpiry { get; init; } = true;
}

/// <summary>
/// Configuration options for the agent memory subsystem.
/// </summary>
public sealed class AgentMemoryOptions
{
    public const string SectionName = "AgentMemory";

    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Left at 0 unless configuration sets it.
    /// </summary>
    public int MaxFacts { get; set; }
    /// <summary>
    /// This default of 0.1 is separate from the query's own MinConfidence default of 0.3.
    /// </summary>
    public double MinConfidenceThreshold { get; set; } = 0.1;
}
