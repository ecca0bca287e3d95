/*
 * Parses diagnostic errors from a list of command executions, with a maxDiagnostics limit passed
 * in.
 */
using System.Collections.Generic;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public interface IValidationDiagnosticParser
{
    IReadOnlyList<ValidationDiagnosticError> Parse(
        IReadOnlyList<ValidationCommandExecution> commandResults,
        int maxDiagnostics);
}
