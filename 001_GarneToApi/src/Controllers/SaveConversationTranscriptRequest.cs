/*
 * Positional record holding a session's transcript messages and optional workspace root; Version
 * defaults to 1.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Controllers;

public sealed record SaveConversationTranscriptRequest(
    string SessionId,
    string? WorkspaceRoot,
    IReadOnlyList<SaveConversationTranscriptMessage> Messages,
    int Version = 1);
