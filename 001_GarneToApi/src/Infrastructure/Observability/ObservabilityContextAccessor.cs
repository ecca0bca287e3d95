using GarneTo.Api.Core.Observability;

namespace GarneTo.Api.Infrastructure.Observability;

/// <summary>
/// Keeps the context per async flow, so concurrent requests never see each other's.
/// </summary>
public sealed class ObservabilityContextAccessor : IObservabilityContextAccessor
{
    private static readonly AsyncLocal<ObservabilityContext?> CurrentContext = new();

    public ObservabilityContext Current
    {
        get => CurrentContext.Value!;
        set => CurrentContext.Value = value;
    }
}
