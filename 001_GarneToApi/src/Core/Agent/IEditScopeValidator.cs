/*
 * Checks one edit scope request and returns a single EditScopeValidationResult.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Models;

namespace GarneTo.Api.Core.Agent;

public interface IEditScopeValidator
{
    EditScopeValidationResult Validate(EditScopeValidationRequest request);
}
