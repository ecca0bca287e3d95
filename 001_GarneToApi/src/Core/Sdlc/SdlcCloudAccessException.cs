namespace GarneTo.Api.Core.Sdlc;

/// <summary>Refusal to use the shared control plane.</summary>
public sealed class SdlcCloudAccessException(int status, string message) : SdlcProjectException(message)
{
    /// <summary>
    /// HTTP-style status describing the refusal, such as 401, 409, 502 or 503.
    /// </summary>
    public int Status { get; } = status;
}
