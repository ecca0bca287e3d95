/*
 * Patch operations, from exact block and line range replacement to method, using, JSON and config
 * edits.
 */
namespace GarneTo.Api.Core.Agent.Patching;

public enum PatchOperationType
{
    ReplaceExactBlock,
    ReplaceLineRange,
    InsertBefore,
    InsertAfter,
    InsertInsideMethodStart,
    InsertInsideMethodEnd,
    AddUsing,
    ReplaceMethod,
    AddMethodToClass,
    ModifyJsonProperty,
    ModifyConfigValue,
}
