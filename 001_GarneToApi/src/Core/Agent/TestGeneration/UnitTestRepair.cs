using GarneTo.Contracts;

namespace GarneTo.Api.Core.Agent.TestGeneration
{
    /// <summary>
    /// A proposed repair of a unit test: which side is at fault, the new content,
    /// why, and optionally the test framework setup it needs.
    /// </summary>
    public sealed record UnitTestRepair(
        UnitTestFaultSide Side,
        string Content,
        string Why,
        TestFrameworkSetup? Environment = null)
    {
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool ContractStated { get; init; }

        public string? Where { get; init; }

        public string? Question { get; init; }

        /// <summary>
        /// Defaults to an empty list, never null, so callers can enumerate it without a check.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> TestSideFailures { get; init; } =
            System.Array.Empty<string>();

        /// <summary>
        /// Defaults to an empty list, never null.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Contradictions { get; init; } =
            System.Array.Empty<string>();
    }
}
