namespace GarneTo.Api.Core.Agent.Recovery;

/// <summary>
/// Thrown between scaffold stages when the person asked the run to stop. The resume state is
/// saved before it is thrown; the message is the acknowledgement to show them.
/// </summary>
public sealed class ScaffoldPausedException : OperationCanceledException
{
    public ScaffoldPausedException(string acknowledgement)
        : base(acknowledgement)
    {
        Acknowledgement = acknowledgement;
    }

    public string Acknowledgement { get; }
}
