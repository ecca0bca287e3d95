/*
 * Request to check an edit against allowed line ranges, using the original and updated file lines
 * and a whole-file override flag.
 */
namespace GarneTo.Api.Core.Agent;

public sealed record EditScopeValidationRequest(
    string TargetPath,
    int FileBaseLine,
    IReadOnlyList<string> OriginalFileLines,
    IReadOnlyList<string> UpdatedFileLines,
    IReadOnlyList<EditScopeRange> AllowedScopes,
    bool AllowsWholeFileRewrite);

public sealed record EditScopeRange(int StartLine, int EndLine);
