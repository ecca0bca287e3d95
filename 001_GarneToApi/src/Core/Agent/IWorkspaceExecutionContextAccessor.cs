/*
 * Exposes the current workspace root and starts a disposable scope for a given root.
 */
using System;
using Microsoft.Extensions.Options;

namespace GarneTo.Api.Core.Agent;

public interface IWorkspaceExecutionContextAccessor
{
    string CurrentWorkspaceRoot { get; }

    IDisposable BeginScope(string workspaceRoot);
}
