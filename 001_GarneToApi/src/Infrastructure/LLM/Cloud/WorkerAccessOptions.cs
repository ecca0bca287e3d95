/*
 * Options deciding whether worker calls require a signed-in account.
 */
namespace GarneTo.Api.Infrastructure.LLM.Cloud;

public sealed class WorkerAccessOptions
{
    public const string SectionName = "WorkerAccess";
    public bool RequireAccount { get; set; } = true;
}
