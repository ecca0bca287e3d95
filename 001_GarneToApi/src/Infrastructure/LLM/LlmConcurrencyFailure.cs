/*
 * Separates a queue-wait timeout from a request timeout; QueueTimeout is the zero default.
 */
namespace GarneTo.Api.Infrastructure.LLM;

public enum LlmConcurrencyFailure
{
    QueueTimeout,
    RequestTimeout
}
