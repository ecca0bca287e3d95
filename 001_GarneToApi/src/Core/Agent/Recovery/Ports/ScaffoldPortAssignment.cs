namespace GarneTo.Api.Core.Agent.Recovery.Ports;

/// <summary>The frontend and backend ports a workspace's app runs on.</summary>
public sealed record ScaffoldPortAssignment(int FrontendPort, int BackendPort);
