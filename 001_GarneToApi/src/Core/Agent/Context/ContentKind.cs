/*
 * Kinds of text content: English prose, code, or structured data.
 */
namespace GarneTo.Api.Core.Agent.Context;

public enum ContentKind
{
    English,
    Code,
    Structured,
}
