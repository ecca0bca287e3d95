/*
 * Marker attributes for SDLC controllers: one carries a permission action name, the other flags
 * archive operations.
 */
namespace GarneTo.Api.Controllers.Worker.Sdlc;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class SdlcPermissionAttribute(string action) : Attribute { public string Action { get; } = action; }
[AttributeUsage(AttributeTargets.Method)]
public sealed class SdlcArchiveOperationAttribute : Attribute;
