namespace GarneTo.Api.Core.Agent.Recovery;

public sealed partial class IncrementalScaffoldRunner
{
}
