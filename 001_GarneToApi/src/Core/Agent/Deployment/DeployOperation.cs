namespace GarneTo.Api.Core.Agent.Deployment;

/// <summary>
/// Environment is null when the prompt names no environment.
/// </summary>
public sealed record DeployOperation(DeployOperationKind Kind, string? Environment = null);

/// <summary>A concrete command the platform will run.</summary>
public sealed record DeployCommand(string FileName, string Arguments, string Display, bool Outward);
