/*
 * Describes a test automation request: its levels and targets, and whether coverage and CI are
 * wanted.
 */
namespace GarneTo.Api.Core.Agent.Models;

public sealed record TestAutomationScope(
    IReadOnlyList<string> Levels,
    IReadOnlyList<string> Targets,
    bool Coverage,
    bool Ci);
