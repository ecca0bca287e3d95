/*
 * Runs an executable with arguments under a given root, returning an SdlcProcessResult.
 */
namespace GarneTo.Api.Core.Sdlc;

public interface ISdlcProcessRunner
{
    Task<SdlcProcessResult> RunAsync(
        string root,
        string executable,
        IReadOnlyList<string> args,
        CancellationToken token);
}
