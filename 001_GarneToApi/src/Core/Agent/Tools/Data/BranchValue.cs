/*
 * Holds a string value with an integer line number, as an immutable record compared by value.
 */
namespace GarneTo.Api.Core.Agent.Tools.Data;

public sealed record BranchValue(string Value, int Line);
