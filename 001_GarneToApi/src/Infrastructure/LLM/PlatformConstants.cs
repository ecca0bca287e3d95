namespace GarneTo.Api.Infrastructure.LLM;

/// <summary>
/// Line break used in generated code text: "\n" on every platform, as in the canned replies'
/// JSON, so a reply does not change with the machine that wrote it.
/// </summary>
internal static class PlatformConstants
{
    public const string NewLine = "\n";
}
