/*
 * Ways of placing a patch in source, from symbol-based C# AST edits to upsert.
 */
namespace GarneTo.Api.Core.Agent.Patching.Engine;

public enum PatchStrategy
{
    CSharpAstSymbolPatch,
    RangeHashPatch,
    ContextWindowAnchorPatch,
    TokenAwareFuzzyPatch,
    ExactSearchReplace,
    NormalizedSearchReplace,
    LlmReanchor,
    AstPatch,
    Upsert
}
