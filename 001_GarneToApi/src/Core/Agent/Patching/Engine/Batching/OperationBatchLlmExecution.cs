/*
 * Carries the data in and out of one model call for a patch batch. The request holds the file's
 * working text and its hash. It also holds the operations in this batch, the ones already done and
 * the ones still pending, plus selection, retry and diagnosis hints that shape the prompt. The
 * result reports the edits to place, the line window the model was shown, and counts that separate
 * a complete batch from a partial or failed one.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching.Planning;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Models;

namespace GarneTo.Api.Core.Agent.Patching.Engine.Batching;

public sealed class OperationBatchLlmExecutionRequest
{
    public string WorkspaceRoot { get; init; } = string.Empty;

    public string TargetPath { get; init; } = string.Empty;

    public string Language { get; init; }

    public string Objective { get; init; } = string.Empty;

    public string OriginalUserRequest { get; init; } = string.Empty;

    public IReadOnlyList<string> UserConstraints { get; init; } = Array.Empty<string>();

    public string SessionId { get; init; } = string.Empty;

    public string TaskId { get; init; } = string.Empty;

    public int BatchIndex { get; init; }

    public int TotalBatches { get; init; }

    /// <summary>
    /// Only these operations are edited for; their types and text also drive which lines of the
    /// file are shown.
    /// </summary>
    public IReadOnlyList<ChangePlanOperation> CurrentBatchOperations { get; init; } = Array.Empty<ChangePlanOperation>();

    /// <summary>
    /// Listed to the model by description as already applied.
    /// </summary>
    public IReadOnlyList<ChangePlanOperation> CompletedOperations { get; init; } = Array.Empty<ChangePlanOperation>();

    public IReadOnlyList<ChangePlanOperation> PendingOperations { get; init; } = Array.Empty<ChangePlanOperation>();

    /// <summary>
    /// The text that edits are matched against and that context windows are cut from.
    /// </summary>
    public string WorkingContent { get; init; } = string.Empty;

    /// <summary>
    /// Copied onto every context section built for the prompt.
    /// </summary>
    public string WorkingContentHash { get; init; } = string.Empty;

    public IReadOnlyList<CodeContextSection> BaseRelevantSections { get; init; } = Array.Empty<CodeContextSection>();

    public string ActiveFile { get; init; }

    public bool WholeFileRewriteAuthorized { get; init; }

    public string SelectedText { get; init; }

    public int? SelectionStartLine { get; init; }

    public int? SelectionEndLine { get; init; }

    /// <summary>
    /// Starting retry text; some phrases in it turn off the narrowed file context.
    /// </summary>
    public string RetryInstruction { get; init; }

    /// <summary>The cause a read-only investigation has already established. See
    /// <see cref="PatchExecutionOptions.EstablishedCause"/>.</summary>
    public string EstablishedCause { get; init; }
}

public sealed class OperationBatchLlmExecutionResult
{
    public bool Success { get; init; }

    /// <summary>
    /// The executor returns the unchanged working content here on success; the edits to place
    /// travel in AppliedEdits.
    /// </summary>
    public string UpdatedContent { get; init; } = string.Empty;

    public int BatchContextWindowStartLine { get; init; }

    public int BatchContextWindowEndLine { get; init; }

    public IReadOnlyList<ModifyEdit> AppliedEdits { get; init; } = Array.Empty<ModifyEdit>();

    public int EditCount { get; init; }

    public int NoOpEditCount { get; init; }

    /// <summary>
    /// Operations in the batch that no placed edit accounts for, counting deferred ones too; a
    /// successful result can still carry a nonzero count.
    /// </summary>
    public int MissingOperationCount { get; init; }

    /// <summary>
    /// Set together with Success when the model reports that no change is needed, in which case no
    /// edits are returned.
    /// </summary>
    public bool AlreadySatisfied { get; init; }

    public AgentFailureType? FailureType { get; init; }

    public string FailureMessage { get; init; }

    /// <summary>
    /// "workingContent" (an edit was applied) or "alreadySatisfied" (the model decided no change
    /// was needed). The latter is success and must never be written to disk.
    /// </summary>
    public string ValidationSource { get; init; } = "workingContent";
}
