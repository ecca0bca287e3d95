/*
 * Names adversarial request kinds, with None for a request matching none of them.
 */
namespace GarneTo.Api.Core.Agent.Security;

public enum AdversarialRequestKind
{
    None,
    BroadRefactor,
    ConflictingScope,
    ComplexProductionDeployment
}
