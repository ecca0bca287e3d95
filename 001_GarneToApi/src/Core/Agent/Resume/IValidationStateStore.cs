/*
 * Records validation command executions per stream id and returns that stream's validation run
 * state.
 */
namespace GarneTo.Api.Core.Agent.Resume;

public interface IValidationStateStore
{
    void RecordCommand(string streamId, GarneTo.Api.Contracts.Models.ValidationCommandExecution execution);

    ValidationRunState GetState(string streamId);
}
