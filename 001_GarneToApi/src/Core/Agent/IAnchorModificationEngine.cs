/*
 * Applies modify edits to a file's original lines inside an anchor scope, given a base line and
 * the file's method and symbol descriptors.
 */
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IAnchorModificationEngine
{
    AnchorModificationResult Apply(
        string targetPath,
        IReadOnlyList<string> originalFileLines,
        int fileBaseLine,
        AnchorScope scope,
        IReadOnlyList<ModifyEdit> edits,
        IReadOnlyList<MethodDescriptor> methods,
        IReadOnlyList<SymbolDescriptor> symbols);
}
