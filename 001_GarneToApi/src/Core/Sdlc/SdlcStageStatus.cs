/*
 * Stage statuses from NotStarted to Approved; NotStarted is the zero default.
 */
namespace GarneTo.Api.Core.Sdlc;

public enum SdlcStageStatus
{
    NotStarted,
    InProgress,
    InReview,
    Approved
}
