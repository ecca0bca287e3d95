/*
 * Records describing a scaffold's entities, API endpoints and login setup, each made of plain
 * name, type, method and path strings.
 */
using System.Collections.Generic;

namespace GarneTo.Api.Core.Agent.Recovery;
public sealed record ScaffoldEntityField(string Name, string Type);

public sealed record ScaffoldEntity(string Name, IReadOnlyList<ScaffoldEntityField> Fields);

public sealed record ScaffoldApiEndpoint(string Method, string Path, string Description, string? VerificationJson = null);

/// <summary>
/// When not supplied, the demo login credentials fall back to the fixed defaults.
/// </summary>
public sealed record ScaffoldAuthenticationContract(
    string UserEntity,
    string LoginField,
    string PasswordHashField,
    string DemoUsername = "demo@scaffold.example",
    string DemoPassword = "Demo@12345");
