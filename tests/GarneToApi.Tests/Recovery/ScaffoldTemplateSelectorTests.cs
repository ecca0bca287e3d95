/*
 * Checks how the scaffold template selector turns a prompt into a choice. An in-memory registry
 * and a tool stub feed each selector, and the tests call Evaluate for the full decision or Select
 * for the chosen template alone. Only "node" counts as installed, so a template that requires any
 * other tool can never be used. The cases are a clear stack match, a near-tie that asks for
 * clarification, matches that are too weak, excluded or unrunnable, and a pinned template id.
 */
using GarneTo.Api.Core.Agent.Recovery.Templates;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarneToApi.Tests.Recovery;

public class ScaffoldTemplateSelectorTests
{
    /// <summary>
    /// Returns the templates in the order given; Get yields the first one whose manifest id equals
    /// the argument, or null.
    /// </summary>
    private sealed class Registry(params ScaffoldTemplate[] templates) : IScaffoldTemplateRegistry
    {
        public IReadOnlyList<ScaffoldTemplate> GetAll() => templates;

        public ScaffoldTemplate? Get(string id) => templates.FirstOrDefault(t => t.Manifest.Id == id);
    }

    /// <summary>
    /// A tool is available only if its name is in the list; the default string comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    private sealed class Tools(params string[] available) : IScaffoldToolAvailability
    {
        public bool IsAvailable(string tool) => available.Contains(tool);
    }

    /// <summary>
    /// Display name equals the id, every match list defaults to empty, and depth defaults to "poc".
    /// </summary>
    private static ScaffoldTemplate Template(string id, string[]? stacks = null, string[]? keywords = null,
        string[]? tools = null, string[]? exclude = null, string depth = "poc")
        => new(new ScaffoldTemplateManifest
        {
            Id = id,
            DisplayName = id,
            Depth = depth,
            MatchStacks = stacks ?? [],
            MatchKeywords = keywords ?? [],
            RequiredTools = tools ?? [],
            ExcludeKeywords = exclude ?? [],
        }, id, id + "/files");

    /// <summary>
    /// Default ScaffoldTemplateOptions, so any score thresholds the selector reads come from their
    /// defaults.
    /// </summary>
    private static ScaffoldTemplateSelector Selector(params ScaffoldTemplate[] templates)
        => new(new Registry(templates), new Tools("node"), Options.Create(new ScaffoldTemplateOptions()));

    [Fact]
    public void A_stack_match_selects_its_template()
    {
        // The prompt says "Next.js" while the stack is "next.js", so the test expects stack
        // matching to ignore case.
        var decision = Selector(
                Template("crm-leads", keywords: ["crm", "leads"]),
                Template("next-app", stacks: ["next.js"]))
            .Evaluate(new ScaffoldTemplateSelectionRequest("Build a Next.js site for my bakery"));

        Assert.Equal("next-app", decision.Selected?.Manifest.Id);
        Assert.False(decision.NeedsClarification);
    }

    [Fact]
    public void Two_templates_within_the_ambiguity_delta_ask_for_clarification()
    {
        // Both templates hit "react" plus one keyword each, so their scores are expected to land
        // within the ambiguity delta.
        var decision = Selector(
                Template("crm-leads", stacks: ["react"], keywords: ["crm"]),
                Template("sales-board", stacks: ["react"], keywords: ["sales"]))
            .Evaluate(new ScaffoldTemplateSelectionRequest("a react crm for sales"));

        Assert.Null(decision.Selected);
        Assert.True(decision.NeedsClarification);
        Assert.Equal(2, decision.Candidates.Count);
    }

    [Fact]
    public void Weak_matches_excluded_words_and_missing_tools_select_nothing()
    {
        var selector = Selector(
            Template("crm-leads", keywords: ["crm"]),
            Template("dotnet-api", stacks: ["asp.net"], tools: ["dotnet"]),
            Template("shop", stacks: ["react"], exclude: ["game"]));

        // A single keyword hit stays below the selection bar under default options, yet nothing
        // else is close enough to ask for clarification.
        var weak = selector.Evaluate(new ScaffoldTemplateSelectionRequest("a small crm"));
        Assert.Null(weak.Selected);
        Assert.False(weak.NeedsClarification);
        // dotnet-api matches its stack, but "dotnet" is not in the tool stub, so nothing is
        // returned.
        Assert.Null(selector.Select(new ScaffoldTemplateSelectionRequest("an asp.net api")));
        // The excluded keyword "game" rules out shop even though its "react" stack matches.
        Assert.Null(selector.Select(new ScaffoldTemplateSelectionRequest("a react game")));
    }

    [Fact]
    public void A_pinned_template_bypasses_scoring_but_not_tool_availability()
    {
        // The second request argument pins a template id; "anything" matches no template, so a
        // result proves that scoring was skipped.
        var selector = Selector(Template("crm-leads"), Template("dotnet-api", tools: ["dotnet"]));

        Assert.Equal("crm-leads", selector.Select(new ScaffoldTemplateSelectionRequest("anything", "crm-leads"))?.Manifest.Id);
        // The pin is still refused when the pinned template needs a tool the stub lacks.
        Assert.Null(selector.Select(new ScaffoldTemplateSelectionRequest("anything", "dotnet-api")));
    }
}
