/*
 * Runs a batch of read calls concurrently, each in its own DI scope, and collects one result per
 * call. The semaphore size comes from configuration, capped at four, and drops to one when
 * parallel reads are disabled, so calls then run one at a time. A call that throws becomes a
 * failed result with a redacted message instead of failing the batch, but cancellation of the
 * caller's token still propagates.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GarneTo.Api.Contracts.Models;
using GarneTo.Contracts.Security;

namespace GarneTo.Api.Core.Agent;

/// <summary>
/// Error holds the redacted exception text when Succeeded is false.
/// </summary>
public sealed record InvestigationReadResult(
    int Index,
    bool Succeeded,
    string Observation,
    IReadOnlyList<string> Files,
    IReadOnlyList<CodeContextSection> Sections,
    string? Error = null);

public sealed class InvestigationReadBatchRunner(
    IServiceScopeFactory scopes,
    IConfiguration? configuration = null)
{
    /// <summary>
    /// Defaults to true when no configuration is given or the key is missing.
    /// </summary>
    public bool Enabled => configuration?.GetValue(
        "Investigation:ParallelReads:Enabled",
        true) ?? true;

    /// <summary>
    /// Clamped to 1–4, so a configured 10 gives 4 and 0 gives 1.
    /// </summary>
    public int Concurrency => Math.Clamp(configuration?.GetValue(
        "Investigation:ParallelReads:Concurrency",
        4) ?? 4, 1, 4);

    public async Task<IReadOnlyList<InvestigationReadResult>> RunAsync(
        IReadOnlyList<InvestigationReadCall> calls,
        LlmInvestigationRequest request,
        string root,
        CancellationToken token)
    {
        // Repeats the protocol limits here, so a list built without Split still cannot run writes
        // or exceed the batch size.
        if (calls.Count is < 1 or > InvestigationReadBatchProtocol.MaximumCalls ||
            calls.Any(call => !InvestigationReadBatchProtocol.IsIndependentRead(call.Tool)))
            throw new InvalidDataException("Only bounded independent read batches may execute concurrently.");

        using var slots = new SemaphoreSlim(Enabled ? Concurrency : 1);
        // Task.Run gets CancellationToken.None so every task starts; cancellation is observed
        // inside through WaitAsync and the explicit checks.
        var tasks = calls.Select(call => Task.Run(async () =>
        {
            await slots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                token.ThrowIfCancellationRequested();
                // A fresh scope per call keeps scoped services from being shared between
                // concurrent reads.
                using var scope = scopes.CreateScope();
                var result = await scope.ServiceProvider
                    .GetRequiredService<IInvestigationReadDispatcher>()
                    .ExecuteReadAsync(call, request, root, token)
                    .ConfigureAwait(false);
                // Stops a result from being returned after cancellation even when the dispatcher
                // finished normally.
                token.ThrowIfCancellationRequested();
                // Stamps the call's Index on the result whatever the dispatcher set.
                return result with { Index = call.Index };
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
#pragma warning disable CA1031 // Batch isolation must not hide cancellation.
            catch (Exception ex)
#pragma warning restore CA1031
            {
                // The exception message passes through SecretRedactor.Redact before it is stored
                // as Error.
                return new InvestigationReadResult(call.Index, false, "", [], [], SecretRedactor.Redact(ex.Message, 2000));
            }
            finally
            {
                // Runs only after WaitAsync succeeded, so each acquired slot is released exactly
                // once.
                slots.Release();
            }
        }, CancellationToken.None)).ToArray();
        // WhenAll returns results in the order of calls, not completion order, and throws if any
        // task was cancelled.
        return await Task.WhenAll(tasks).ConfigureAwait(false);
    }
}
