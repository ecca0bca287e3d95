/*
 * Three counts reporting an ingest outcome: accepted, duplicate and rejected events.
 */
namespace GarneTo.Contracts.Cloud;

public sealed record CloudObservabilityIngestResult(
    int Accepted,
    int Duplicates,
    int Rejected);
