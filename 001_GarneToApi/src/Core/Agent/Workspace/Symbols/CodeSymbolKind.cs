/*
 * Kinds of code symbol, from namespaces and type kinds down to methods, properties and
 * constructors.
 */
namespace GarneTo.Api.Core.Agent.Workspace.Symbols;

public enum CodeSymbolKind
{
    Namespace,
    Class,
    Interface,
    Struct,
    Enum,
    Record,
    Method,
    Property,
    Constructor
}
