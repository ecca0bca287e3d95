/*
 * Fixed snake_case string keys, one per kind of model work, held as compile-time constants.
 */
namespace GarneTo.Contracts.Cloud;

public static class ModelCapabilities
{
    public const string FastChat = "fast_chat";
    public const string IntentClassification = "intent_classification";
    public const string Planning = "planning";
    public const string CodeGeneration = "code_generation";
    public const string PatchGeneration = "patch_generation";
    public const string CodeRepair = "code_repair";
    public const string Investigation = "investigation";
    public const string Review = "review";
    public const string Summary = "summary";
    public const string JsonRepair = "json_repair";
    public const string Vision = "vision";
    /// <summary>
    /// Default is bound to FastChat, so both hold the same "fast_chat" string and compare equal.
    /// </summary>
    public const string Default = FastChat;
}
