using GarneTo.Api.Contracts;

namespace GarneTo.Api.Core.Agent.Interjection;

/// <summary>
/// NoteForLater is zero, so an unset interjection is the one that persists and keeps working.
/// </summary>
public enum InterjectionKind
{
    /// <summary>Persist and keep working.</summary>
    NoteForLater,

    Stop,

    /// <summary>Answer from settled results, no destructive action.</summary>
    AnswerNow,

    /// <summary>Plan edit.</summary>
    SteerNow,

    NextTask,

    /// <summary>Within the queue only; never of the running task.</summary>
    Reorder,
}
