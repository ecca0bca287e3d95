/*
 * Immutable records for release data: the environments a target deploys to, a receipt for a
 * requested promotion, and a snapshot pairing raw run JSON with each environment's deployment
 * state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GarneTo.Api.Core.Sdlc
{
    public sealed record SdlcEnvironment(string Name, string Url);

    public sealed record SdlcReleaseSetup(
        string Target,
        IReadOnlyList<SdlcEnvironment> Environments
    );

    public sealed record SdlcPromotionReceipt(
        string Environment,
        string Version,
        string Status,
        string ActionsUrl,
        DateTimeOffset RequestedAt
    );

    /// <summary>
    /// Runs stays an untyped JsonElement, and ProductionApprovedSha is null unless a value is
    /// given.
    /// </summary>
    public sealed record SdlcReleaseSnapshot(
        DateTimeOffset CheckedAt,
        JsonElement Runs,
        IReadOnlyList<SdlcEnvironmentDeployment> Environments,
        string? ProductionApprovedSha = null
    );

    /// <summary>
    /// Version, Sha and At may be null, and At is held as text rather than a timestamp.
    /// </summary>
    public sealed record SdlcEnvironmentDeployment(
        string Name,
        string? Version,
        string? Sha,
        string Status,
        string Url,
        string LogUrl,
        string? At
    );
}
