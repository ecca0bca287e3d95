namespace GarneTo.Api.Core.Sdlc;

public sealed record SdlcAcceptanceItem(string Id, string Text, string? By = null, DateTimeOffset? At = null);

public sealed record SdlcChecklist(string Revision, IReadOnlyList<SdlcAcceptanceItem> Items, string? EnvironmentUrl = null)
{
    /// <summary>
    /// An empty checklist is never fully signed; every item needs both a non-blank signer and a
    /// timestamp.
    /// </summary>
    public bool AllSigned => Items.Count > 0 && Items.All(item => !string.IsNullOrWhiteSpace(item.By) && item.At is not null);
}

public sealed record SdlcVerifiedCriterion(string Id, string Evidence);
