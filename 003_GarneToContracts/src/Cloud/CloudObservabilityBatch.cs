namespace GarneTo.Contracts.Cloud;

/// <summary>
/// Versioned batch wrapper for observability events.
/// </summary>
public sealed record CloudObservabilityBatch(
    int SchemaVersion,
    IReadOnlyList<CloudObservabilityEvent> Events)
{
    /// <summary>
    /// Senders stamp batches with this; bump it when the event shape changes.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}
