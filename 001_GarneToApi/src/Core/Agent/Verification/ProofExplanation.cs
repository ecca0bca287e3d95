using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent.Verification;

// PURA: the trust-structure record. An answer is data -- claims each bound
// to an anchor id -- not prose. PURA: framework- and HTTP-free.
public sealed record ProofExplanation(string Answer, IReadOnlyList<ProofMetricClaim> Claims);

// PURA: one reviewed probe. A probe whose ranking cannot distinguish its
// contenders is undecidable BY CONSTRUCTION, and the type forces the review
// to travel with the probe.
public sealed record ProbeInputReview(bool CouldDistinguish, string Reason);
