/*
 * Requested response format; JsonObject is member zero and so the default value.
 */
namespace GarneTo.Api.Infrastructure.LLM.Models;

public enum LlmResponseFormat
{
    JsonObject,
    PlainText
}
