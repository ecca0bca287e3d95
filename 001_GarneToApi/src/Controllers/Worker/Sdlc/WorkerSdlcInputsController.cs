namespace GarneTo.Api.Controllers.Worker.Sdlc;

/// <summary>An uploaded input: run-folder name plus base64 file content.</summary>
public sealed record SdlcInputUpload(string Name, string Base64);
/// <summary>A URL input with an optional title.</summary>
public sealed record SdlcInputLink(string Url, string? Title);
