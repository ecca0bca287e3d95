/*
 * Snake_case error code strings; being const, each value is compiled into the assemblies that use
 * it, so a changed value reaches them only when they are rebuilt.
 */
namespace GarneTo.Api.Core.Observability;

public static class ErrorCodeRegistry
{
    /// <summary>
    /// Here name and value differ: the code string is unexpected_error.
    /// </summary>
    public const string Unexpected = "unexpected_error";
    public const string AuthenticationFailed = "authentication_failed";
    public const string ValidationFailed = "validation_failed";
    public const string ProviderFailed = "provider_failed";
    public const string ProviderTimeout = "provider_timeout";
    public const string CreditUnavailable = "credit_unavailable";
    public const string WorkspaceUnavailable = "workspace_unavailable";
    public const string CommandFailed = "command_failed";
    public const string PatchFailed = "patch_failed";
}
