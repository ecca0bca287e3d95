using System.Diagnostics.CodeAnalysis;

namespace GarneTo.Api.Core.Agent.Requests;

/// <summary>
/// The kind of a <see cref="CapturedRequest"/>. See the type's own note for
/// what each kind does with the text behind it.
/// </summary>
public enum CapturedRequestKind
{
    /// <summary>Something the user said is being worked on. The note's whole content.</summary>
    Note,

    /// <summary>
    /// A change of direction from the user — wording or behaviour a running turn
    /// must honour. Unlike a note, the ledger says so of the text itself, not of its
    /// position in a queue: a later change supersedes an earlier one by being later,
    /// which is the semantics the user's own words already carry.
    /// </summary>
    Steer
}

/// <summary>The disposition a captured request has reached.</summary>
public enum CapturedRequestState
{
    /// <summary>Still carried: the agent must work it into the plan or report back.</summary>
    Open,

    /// <summary>Worked in this session. <see cref="CapturedRequest.Note"/> says how.</summary>
    Done,

    /// <summary>Out of scope now, in favour of something else. Stays visible.</summary>
    Deferred,

    /// <summary>Superseded by a later steer, or withdrawn outright. Stays visible.</summary>
    Dropped
}

/// <summary>
/// Keeps user requests per workspace so a turn must resolve or report each one.
/// </summary>
public interface ICapturedRequestLedger
{
    /// <summary>
    /// Records the text with its kind; the returned request carries the id that resolving needs
    /// later.
    /// </summary>
    CapturedRequest Capture(string workspaceRoot, string sessionId, string text, CapturedRequestKind kind);

    /// <summary>All requests not yet resolved, oldest capturing first — all of the kinds.</summary>
    IReadOnlyList<CapturedRequest> Open(string workspaceRoot, string? sessionId = null);
    /// <summary>
    /// Every request in the workspace across sessions, resolved ones included.
    /// </summary>
    IReadOnlyList<CapturedRequest> All(string workspaceRoot);

    /// <remarks>
    /// Throws <see cref="KeyNotFoundException"/> for an unknown id — resolution is
    /// the model's word about work it believes it finished, and a request it never
    /// captured is the gap the carry-through rule exists to close.
    /// </remarks>
    void Resolve(string workspaceRoot, string id, CapturedRequestState state, string? note);
}
