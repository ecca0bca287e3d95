/*
 * Tests the edit-scope validator, which compares a ten-line original with an updated copy and
 * decides whether the changes stay inside the given line ranges, stay under a changed-line cap,
 * and avoid a whole-file rewrite unless one is allowed. Each test builds the updated lines with
 * Replace or list edits, runs them through Validate, and checks IsValid, the counts and the issue
 * texts. The last test turns to the live patch gate, which refuses an edit on a path that only
 * shares a suffix with the approved file.
 */
using GarneTo.Api.Core.Agent;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent.Patching;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.CoreAgent;

public class EditScopeValidatorTests
{
    private static readonly string[] File10 = Enumerable.Range(1, 10).Select(i => $"line {i}").ToArray();

    /// <summary>
    /// A new validator is built on each call with only MaxChangedLines set; the scopes come last as
    /// params, so tests pass them by name.
    /// </summary>
    private static EditScopeValidationResult Validate(string[] updated, bool wholeFile = false, int maxChanged = 20, params EditScopeRange[] scopes)
        => new EditScopeValidator(Options.Create(new EditScopeValidationOptions { MaxChangedLines = maxChanged }))
            .Validate(new EditScopeValidationRequest("a.cs", 1, File10, updated, scopes, wholeFile));

    /// <summary>
    /// Copies File10 and overwrites the given 1-based lines, so the result always has ten lines:
    /// substitutions only, never inserts or deletions.
    /// </summary>
    private static string[] Replace(params (int Line, string Text)[] changes)
    {
        var copy = File10.ToArray();
        foreach (var (line, text) in changes) copy[line - 1] = text;
        return copy;
    }

    [Fact]
    public void Edit_inside_the_anchor_scope_is_valid()
    {
        var result = Validate(Replace((4, "changed")), scopes: new EditScopeRange(3, 5));

        Assert.True(result.IsValid);
        Assert.Equal(1, result.ChangedLineCount);
        Assert.Equal(1, result.ValidatedScopeCount);
    }

    [Fact]
    public void Edit_outside_every_scope_is_refused()
    {
        var result = Validate(Replace((4, "changed"), (8, "also")), scopes: new EditScopeRange(3, 5));

        Assert.False(result.IsValid);
        Assert.Contains("Edit modifies lines outside anchor scope.", result.Issues);
    }

    [Fact]
    public void A_second_edit_after_a_replacement_is_placed_on_its_own_line()
    {
        var updated = Replace((5, "changed")).ToList();
        updated.Insert(9, "added");

        var result = Validate(updated.ToArray(), scopes: new EditScopeRange(5, 5));

        Assert.Contains("Edit modifies lines outside anchor scope.", result.Issues);
    }

    [Fact]
    public void Trailing_whitespace_is_not_an_edit()
    {
        var result = Validate(Replace((4, "line 4  \t")), scopes: new EditScopeRange(9, 9));

        Assert.True(result.IsValid);
        Assert.Equal(0, result.ChangedLineCount);
    }

    [Fact]
    public void Line_cap_applies_to_changes_but_not_to_pure_deletions()
    {
        var scope = new EditScopeRange(1, 10);
        var tooMany = Validate(Replace((2, "a"), (3, "b"), (4, "c")), maxChanged: 2, scopes: scope);
        var deletion = Validate(File10.Take(2).Concat(File10.Skip(5)).ToArray(), maxChanged: 2, scopes: scope);

        Assert.Contains(tooMany.Issues, issue => issue.StartsWith("Edit changes too many lines"));
        Assert.True(deletion.IsValid);
    }

    [Fact]
    public void Whole_file_rewrite_needs_permission()
    {
        var rewritten = File10.Select(line => line + " rewritten").ToArray();

        // All ten lines change; a cap of 100 rules out the line limit as the cause, so the refusal
        // comes from the whole-file rule.
        var refused = Validate(rewritten, maxChanged: 100, scopes: new EditScopeRange(1, 10));
        var allowed = Validate(rewritten, wholeFile: true);

        Assert.Contains("Full-file rewrite is not allowed.", refused.Issues);
        Assert.True(allowed.IsValid);
    }

    [Fact]
    public void Live_patch_on_a_file_whose_name_only_ends_with_the_approved_name_is_outside_scope()
    {
        // "MyFoo.cs" ends with the approved "Foo.cs" but is a different file, so a plain suffix
        // match would wrongly accept it.
        var result = new LiveModifyPatchValidationGate().Validate(
            new AgentIntent { Objective = "fix the greeting", DiscoveredFiles = ["Foo.cs"] },
            new ModifyResult([new ModifyEdit { TargetPath = "MyFoo.cs", Search = "Hello", Replace = "Hi" }]));

        Assert.False(result.IsValid);
        Assert.Equal(ScopeRefusal.OutsideApprovedScope, result.Refusal);
    }
}
