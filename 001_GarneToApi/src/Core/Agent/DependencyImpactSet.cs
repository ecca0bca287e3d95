namespace GarneTo.Api.Core.Agent;

/// <summary>
/// The files a change starts from and the files that depend on them, with why each dependent is affected.
/// </summary>
public sealed class DependencyImpactSet
{
    public IReadOnlyList<string> PrimaryFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> DependentFiles { get; init; } = Array.Empty<string>();

    public IReadOnlyList<DependencyImpactReason> Reasoning { get; init; } = Array.Empty<DependencyImpactReason>();
}

public sealed class DependencyImpactReason
{
    public string File { get; init; } = string.Empty;

    public string Reason { get; init; } = string.Empty;
}
