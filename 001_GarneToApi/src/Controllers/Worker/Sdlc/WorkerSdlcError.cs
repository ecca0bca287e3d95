/*
 * Declares git request and response records: git version, folder and install-page status, and a
 * URL-only request.
 */
using Microsoft.AspNetCore.Mvc;
using GarneTo.Api.Core.Sdlc;
using GarneTo.Contracts.Common;

namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>Git availability/state DTO.</summary>
public sealed record SdlcGitStatus(string? GitVersion, SdlcGitFolder Folder, string? InstallPage);

public sealed record SdlcGitUrlRequest(string Url);
