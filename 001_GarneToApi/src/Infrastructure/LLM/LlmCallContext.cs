/*
 * Carries the identity of one model call, tying a unique call id to its optional run and request
 * ids.
 */
using System;

namespace GarneTo.Api.Infrastructure.LLM
{
    public sealed record LlmCallContext(
        string CallId,
        string? RunId,
        string? RequestId,
        string Provider,
        string Model)
    {
        public static LlmCallContext Create(
            string provider,
            string model,
            string? runId,
            string? requestId)
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return new LlmCallContext(
                Guid.NewGuid().ToString("N"),
                runId,
                requestId,
                provider,
                model);
        }
    }
}
