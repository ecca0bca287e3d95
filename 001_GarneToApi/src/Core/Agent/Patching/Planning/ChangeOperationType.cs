/*
 * Kinds of change a plan can hold, from statement inserts and symbol renames to markup, style and
 * config edits, whole-file rewrites and new files.
 */
namespace GarneTo.Api.Core.Agent.Patching.Planning;

public enum ChangeOperationType
{
    InsertStatement,
    ReplaceStatement,
    ModifyMethodBody,
    AddMethod,
    AddClass,
    AddProperty,
    AddImport,
    RenameSymbol,
    UpdateConfigValue,
    AddTest,
    ModifyMarkupElement,
    ModifyStyleRule,
    ReplaceSelectedRange,
    RemoveSymbol,
    FullFileRewrite,
    CreateFile,
    ModifyCode,
    ModifyLogic,
    FixBug,
    AddValidation,
    UpdateContent,
    UpdateMethodBody,
}
