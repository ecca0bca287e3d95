namespace GarneTo.Contracts.Common;

/// <summary>
/// Both protocols start at version 1 and are numbered independently.
/// </summary>
public static class ProtocolVersions
{
    public const int Cloud = 1;
    public const int Worker = 1;
}

public static class EndpointOwners
{
    public const string Cloud = "cloud";
    public const string Worker = "worker";
}
