/*
 * How far a change reaches, from a selection up to the whole repository.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public enum ChangeScope
{
    Selection,
    Method,
    Type,
    File,
    MultiFile,
    Repository,
    Symbol,
    Block,
}
