using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Models;

/// <summary>The request-level intent: what the model reads the request to be, carried across steps.</summary>
/// <remarks>
/// Some members — the root-cause and diagnosis carried between steps, the relevant
/// sections, and the file the change will rewrite — stay settable so later pipeline
/// stages can update them.
/// </remarks>
public sealed record AgentIntent
{
    /// <summary>
    /// The members below marked init are fixed once the intent is built; a change to them needs a
    /// new record via a with-expression.
    /// </summary>
    public string? SessionId { get; init; }
    public string Objective { get; init; } = string.Empty;
    public string OriginalInput { get; init; } = string.Empty;
    /// <summary>
    /// TargetPath and OutputPath stay settable so later stages can set the file to change and where
    /// output lands.
    /// </summary>
    public string? TargetPath { get; set; }
    public string? OutputPath { get; set; }
    /// <summary>The content the change will rewrite the target file to.</summary>
    public string? TargetFileContent { get; set; }
    /// <summary>
    /// Whether a whole-file change here is one the request is authorized to make.
    /// </summary>
    public bool WholeFileRewriteAuthorized { get; set; }

    /// <summary>
    /// Whether the named target path is a new file rather than one already present in the workspace.
    /// </summary>
    public bool IsNewFileCreation { get; set; }
    /// <summary>
    /// The editor action that triggered the request, if any; null for requests typed as plain text.
    /// </summary>
    public AgentIdeActionContext? IdeAction { get; init; }
    public IReadOnlyList<CodeContextSection> RelevantSections { get; set; } = Array.Empty<CodeContextSection>();
    public IReadOnlyList<string> DiscoveredFiles { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Root-cause sites and lines are filled in as an investigation proceeds. They start empty
    /// rather than null, so readers can enumerate them without a check.
    /// </summary>
    public IReadOnlyList<string> RootCauseSites { get; set; } = Array.Empty<string>();
    public IReadOnlyList<CauseLine> RootCauseLines { get; set; } = Array.Empty<CauseLine>();
    /// <summary>
    /// The established root cause of the investigation this intent carries; <c>null</c>
    /// when no cause was established.
    /// </summary>
    public string? EstablishedCause { get; set; }
    /// <summary>
    /// The test the fix pins the established defect down with; <c>null</c> when none is named.
    /// </summary>
    public string? EstablishedTestPath { get; set; }
    public IReadOnlyList<string> SubjectFiles { get; init; } = Array.Empty<string>();
    public DependencyImpactSet? DependencyImpact { get; init; }
    public ImpactAnalysisResult? ImpactAnalysis { get; init; }
    /// <summary>
    /// Starts empty, but its nullable type lets a caller still assign null, so readers must handle
    /// both.
    /// </summary>
    public IReadOnlyList<WorkspaceDiagnostic>? Diagnostics { get; init; } = Array.Empty<WorkspaceDiagnostic>();
    public bool UseLocal { get; init; }

    /// <summary>
    /// Authorizes an explicitly approval-gated capability to proceed.
    /// </summary>
    public bool HighRiskApprovalGranted { get; init; }
    /// <summary>
    /// Batch index and total are null when the work is not split into batches;
    /// CurrentOperationBatch lists the operations in the batch being run.
    /// </summary>
    public int? OperationBatchIndex { get; init; }
    public int? OperationBatchTotal { get; init; }
    public IReadOnlyList<string> CurrentOperationBatch { get; init; } = Array.Empty<string>();
    public int? PendingOperationCount { get; init; }
    /// <summary>
    /// A link back to the envelope that carries this intent. The envelope holds the intent too, so
    /// serialising both directions would loop.
    /// </summary>
    public CanonicalRequestEnvelope? CanonicalEnvelope { get; init; }
}

/// <summary>
/// A point in a change: a workspace file and a line within it.
/// </summary>
public sealed record CauseLine(string Path, int Line);
