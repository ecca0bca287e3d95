/*
 * Checks the context operating system's token budgets and text compression. Os builds an instance
 * with one configured budget, for Modify, and Allocate splits that budget across category
 * requests. ResolveTotalBudget reports a task type's total budget, and Compress trims text to a
 * token limit.
 */
using GarneTo.Api.Core.Agent.Context;
using GarneTo.Api.Core.Agent.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.State;

public class ContextBudgetTests
{
    private static ContextOperatingSystem Os(int budget) => new(
        Options.Create(new ContextOsOptions { Budgets = new() { ["Modify"] = budget } }),
        NullLogger<ContextOperatingSystem>.Instance);

    private static ContextBudget Request(ContextCategory category, int tokens, int priority, bool required = false) =>
        new() { Category = category, MaxTokens = tokens, Priority = priority, IsRequired = required };

    [Fact]
    public void Allocation_serves_priority_order_and_truncates_what_no_longer_fits()
    {
        // Worked case: budget 1000; ScopeFiles, priority 90, asks 700 and is served first; Memory,
        // priority 10, asks 500 and gets the remaining 300, truncated by 200.
        var result = Os(1000).Allocate(TaskType.Modify, new[]
        {
            Request(ContextCategory.Memory, 500, 10),
            Request(ContextCategory.ScopeFiles, 700, 90),
        });

        var scope = result.Allocations.Single(a => a.Category == ContextCategory.ScopeFiles);
        var memory = result.Allocations.Single(a => a.Category == ContextCategory.Memory);
        Assert.Equal(700, scope.AllocatedTokens);
        Assert.False(scope.Truncated);
        Assert.Equal(300, memory.AllocatedTokens);
        Assert.True(memory.Truncated);
        Assert.Equal(1000, result.TotalAllocatedTokens);
        Assert.Equal(200, result.TotalTruncatedTokens);
    }

    [Fact]
    public void A_required_category_takes_its_full_size_even_past_the_budget()
    {
        // Required SystemRules asks 600 against a 500 budget and still gets all 600, leaving
        // nothing for ScopeFiles.
        var result = Os(500).Allocate(TaskType.Modify, new[]
        {
            Request(ContextCategory.SystemRules, 600, 100, required: true),
            Request(ContextCategory.ScopeFiles, 100, 90),
        });

        // Allocations keep the order of the requests.
        Assert.Equal(600, result.Allocations[0].AllocatedTokens);
        Assert.True(result.Allocations[1].Truncated);
        Assert.True(result.Allocations[1].AllocatedTokens <= 0);
    }

    [Fact]
    public void Unconfigured_task_types_fall_back_to_the_default_budget()
    {
        // Review has no configured budget, so the default of 2000 applies.
        Assert.Equal(2000, Os(1000).ResolveTotalBudget(TaskType.Review));
    }

    [Fact]
    public void Compression_keeps_text_that_fits_and_cuts_text_that_does_not()
    {
        var os = Os(1000);
        // 200 lines are far more than the 50-token limit used below.
        var lines = string.Join('\n', Enumerable.Range(1, 200).Select(i => $"line number {i} of the build output"));

        // Text within the limit comes back unchanged.
        Assert.Equal("short", os.Compress("short", ContextCategory.Diagnostics, CompressionStrategy.None, 100));
        var cut = os.Compress(lines, ContextCategory.Diagnostics, CompressionStrategy.None, 50);
        Assert.True(cut.Length < lines.Length);
        // The cut keeps the start of the text.
        Assert.StartsWith("line number 1 ", cut);
        // A limit of zero yields an empty string.
        Assert.Equal(string.Empty, os.Compress(lines, ContextCategory.Diagnostics, CompressionStrategy.None, 0));
    }
}
