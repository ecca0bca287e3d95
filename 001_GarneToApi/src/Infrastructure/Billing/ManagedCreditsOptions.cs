/*
 * Credit settings under the ManagedCredits section, and each value defaults to 1,000.
 */
namespace GarneTo.Api.Infrastructure.Billing;

public sealed class ManagedCreditsOptions
{
    public const string SectionName = "ManagedCredits";

    public int AnonymousCreditsTotal { get; init; } = 1_000;

    public int TokensPerCredit { get; init; } = 1_000;
}
