/*
 * Lists the roles a source file can take; Source is the zero value.
 */
namespace GarneTo.Api.Core.Agent;

public enum SourceFileRole
{
    Source,
    Tests,
    Generated,
    Docs
}
