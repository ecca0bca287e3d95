using GarneTo.Api.Contracts;

namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// The BYOK credential a task start resolved, carried to every provider resolution inside that run.
///
/// <para>
/// <see cref="LLMProviderFactory"/> is a DI singleton with no request context, so the API key the
/// client sends once at <c>POST /tasks/start</c> must ride the ambient async context instead.
/// Transport on <c>AgentRequest</c> is unchanged.
/// </para>
/// </summary>
public static class RunProviderBinding
{
    // AsyncLocal, not a static: each loop task and each test gets its own flow, so one user's key can
    // never be observed by a concurrent run.
    private static readonly AsyncLocal<Binding?> Slot = new();

    internal static Binding? Current => Slot.Value;

    /// <summary>
    /// Binds the credential for the lifetime of the returned scope.
    ///
    /// Resolution goes through <see cref="LlmProviderSelectionResolver"/>; a request with nothing
    /// configured binds nothing.
    /// </summary>
    public static IDisposable Begin(AgentRequest? request)
    {
        // The previous value is saved so that nested scopes restore the outer run's binding on
        // dispose instead of clearing it.
        var previous = Slot.Value;
        var selection = LlmProviderSelectionResolver.Resolve(
            request?.UseLocal ?? false,
            LlmExecutionProfile.Fast,
            request?.ProviderSelection,
            null,
            null);

        // A selection without a key clears the slot for this scope, even if an outer scope had
        // bound one.
        Slot.Value = string.IsNullOrWhiteSpace(selection.ApiKey) ? null : new Binding(selection.ProviderId, selection.ApiKey);
        return new Scope(previous);
    }

    internal sealed record Binding(string ProviderId, string ApiKey);

    private sealed class Scope(Binding? previous) : IDisposable
    {
        /// <summary>
        /// Restores whatever value was current before Begin.
        /// </summary>
        public void Dispose() => Slot.Value = previous;
    }
}
