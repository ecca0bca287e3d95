/*
 * Worker inference modes; CloudManaged is member zero and so the default.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public enum WorkerInferenceMode
{
    CloudManaged,
    DirectDevelopment
}
