namespace GarneTo.Api.Core.Agent.TestGeneration;

/// <summary>
/// The test-framework family a project belongs to, recognised from its own manifest
/// files rather than configured anywhere, because where one project's tests live and
/// what runs them is visible in the tree.
/// </summary>
public enum TestEcosystem
{
    /// <summary>A Node project, tested under <c>__tests__/</c> by jest or vitest.</summary>
    Node,

    /// <summary>A .NET project, tested under a <c>tests</c> sibling of the working directory by xunit.</summary>
    Dotnet,

    /// <summary>A Python project, tested under a <c>tests/</c> directory by pytest.</summary>
    Python
}

/// <summary>
/// How a suite that says where its tests are and how to run them finished.
/// Not a success flag and not an exit code: each of these is a different statement about
/// the workspace and about what the verdict may say, so a failure of its writing or its
/// run must never be able to read as a failure of the behaviour under change.
/// </summary>
public enum TestSuiteOutcome
{
    /// <summary>The suite's own command exited zero — what a diff is approved on.</summary>
    Passed,

    /// <summary>
    /// The command ran and exited non-zero. The suite-repair judgement answers this one: a failure the
    /// behaviour explains is not a failure at all, and that is the judgement
    /// (<see cref="SuiteRepairAdvice"/>), not this record.
    /// </summary>
    Failed,

    /// <summary>
    /// The suite was named and the tests were never run — no runner configured for the
    /// project shape, the command was declined, or the test could not be written in its
    /// place. The verdict must say "not proven", never "the suite fails".
    /// </summary>
    DidNotRun,

    /// <summary>
    /// The project's own build failed before an answer about behaviour could be asked of
    /// it. The compiler's own metadata says whether a failure is a code error,
    /// which is why this is reported rather than guessed.
    /// </summary>
    DidNotCompile
}
