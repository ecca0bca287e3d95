/*
 * Carries the result of an edit-scope check: validity, issue messages and two counts.
 */
using System.Collections.Generic;

namespace GarneTo.Api.Core.Agent;

public sealed record EditScopeValidationResult(
    bool IsValid,
    IReadOnlyList<string> Issues,
    int ChangedLineCount,
    int ValidatedScopeCount);
