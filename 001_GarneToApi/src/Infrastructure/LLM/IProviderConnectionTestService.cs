/*
 * Tests a provider connection described by the request and returns a result; the token defaults to
 * none.
 */
using GarneTo.Api.Contracts;

namespace GarneTo.Api.Infrastructure.LLM;

public interface IProviderConnectionTestService
{
    Task<ProviderConnectionTestResult> TestAsync(
        ProviderConnectionTestRequest request,
        CancellationToken cancellationToken = default);
}
