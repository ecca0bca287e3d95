/*
 * Kinds of action subject to rate limiting; ApiRequest is the zero default.
 */
namespace GarneTo.Api.Enterprise.RateLimiting;

public enum RateLimitKind
{
    ApiRequest,
    TaskCreation,
    ModelCall,
    CommandExecution,
    ArtifactDownload
}
