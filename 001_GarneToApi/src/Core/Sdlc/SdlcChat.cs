using System.Text.Json;

namespace GarneTo.Api.Core.Sdlc;

/// <summary>Optimistically versioned provider transcript for one SDLC product stage.</summary>
public sealed record SdlcChatOverlayWrite(long ExpectedVersion, JsonElement Messages);

/// <summary>
/// Read-only projection of a stage's brief together with its design documents and progress.
/// </summary>
public sealed record SdlcStageBriefView(string Brief, IReadOnlyList<string> DesignDocuments,
    bool DocumentWritten, SdlcDesignProgress DesignProgress);
