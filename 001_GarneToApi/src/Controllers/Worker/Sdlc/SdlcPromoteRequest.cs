/*
 * Request body naming a target environment and an optional, nullable version string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

public sealed record SdlcPromoteRequest(string Environment, string? Version);
