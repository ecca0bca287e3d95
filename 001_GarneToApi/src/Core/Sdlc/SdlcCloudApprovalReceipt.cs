/*
 * Immutable record pairing a receipt id with a user id, name and timestamp.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcCloudApprovalReceipt(Guid Id, Guid UserId, string Name, DateTimeOffset At);
