/*
 * Named ways of shrinking context content; None is the zero default.
 */
namespace GarneTo.Api.Core.Agent.Context;

public enum CompressionStrategy
{
    None,
    Summarize,
    Collapse,
    SemanticConvert,
}
