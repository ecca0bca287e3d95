/*
 * Pairs a suite with the outcome and captured output of running it.
 */
namespace GarneTo.Api.Core.Agent.TestGeneration;

public sealed record TestSuiteResult(TestSuiteOutcome Outcome, string Output, DeclaredTestSuite Suite);
