/*
 * Keeps each session's running flag and current step in memory, keyed by session id without regard
 * to case. Start, Update and Complete all go through Upsert, which creates the entry on first use,
 * changes it under a lock on that entry and returns a copy. GetState also returns a copy, so
 * callers never hold the stored object. Blank ids are never stored; they get a new state that is
 * then discarded.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using GarneTo.Api.Contracts.Models;

namespace GarneTo.Api.Core.Agent;

public sealed class AgentExecutionStateService : IAgentExecutionStateService
{
    private readonly ConcurrentDictionary<string, AgentExecutionState> _states =
        new(StringComparer.OrdinalIgnoreCase);

    public AgentExecutionState GetState(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return new AgentExecutionState();
        }

        // Reading an unknown id adds a default entry, so a later Upsert for that id finds the same
        // object.
        return Clone(_states.GetOrAdd(sessionId, _ => new AgentExecutionState()));
    }

    public AgentExecutionState Start(string sessionId, int currentStep = 0)
    {
        return Upsert(sessionId, state =>
        {
            state.IsRunning = true;
            // Negative steps are clamped to zero, so a step of -3 is stored as 0.
            state.CurrentStep = Math.Max(0, currentStep);
        });
    }

    public AgentExecutionState Update(string sessionId, int currentStep, bool isRunning)
    {
        return Upsert(sessionId, state =>
        {
            state.IsRunning = isRunning;
            state.CurrentStep = Math.Max(0, currentStep);
        });
    }

    public AgentExecutionState Complete(string sessionId, int? currentStep = null)
    {
        return Upsert(sessionId, state =>
        {
            state.IsRunning = false;
            // A null step leaves the last recorded step as it was and only clears the running
            // flag.
            if (currentStep.HasValue)
            {
                state.CurrentStep = Math.Max(0, currentStep.Value);
            }
        });
    }

    private AgentExecutionState Upsert(string sessionId, Action<AgentExecutionState> apply)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            var transient = new AgentExecutionState();
            apply(transient);
            return transient;
        }

        var state = _states.GetOrAdd(sessionId, _ => new AgentExecutionState());
        // Locking the stored instance makes concurrent updates to one session run one at a time,
        // while other sessions are not blocked.
        lock (state)
        {
            apply(state);
            return Clone(state);
        }
    }

    /// <summary>
    /// ApprovedFiles is copied with ToArray, so the returned snapshot does not share that
    /// collection with the stored state.
    /// </summary>
    private static AgentExecutionState Clone(AgentExecutionState state)
    {
        return new AgentExecutionState
        {
            IsRunning = state.IsRunning,
            CurrentStep = state.CurrentStep,
            ApprovedFiles = state.ApprovedFiles.ToArray()
        };
    }
}
