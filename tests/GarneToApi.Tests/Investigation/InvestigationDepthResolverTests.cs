/*
 * Checks how InvestigationDepthResolver turns an objective, workspace metadata and an optional
 * intent kind into an InvestigationContract. A RunCommand intent gets a Targeted depth with one
 * pass. An objective naming a file path gets Contextual depth with no minimum of coverage areas.
 * An empty workspace gets no investigation even for an audit request. The same audit against an
 * indexed workspace becomes an ArchitecturalAudit that needs representative coverage and at least
 * 20 visited files.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Core.Agent.Models;
using GarneTo.Api.Core.Agent;
using Xunit;

namespace GarneToApi.Tests.Investigation;

public class InvestigationDepthResolverTests
{
    /// <summary>
    /// Indexed metadata differs from WorkspaceMetadata.Empty by listing a directory and a language
    /// and by having indexed symbols, which is what separates the None and ArchitecturalAudit
    /// outcomes below.
    /// </summary>
    private static readonly WorkspaceMetadata Indexed = new()
    {
        ImportantDirectories = ["src"],
        LanguageFrameworkInfo = ["C#"],
        HasIndexedSymbols = true,
    };

    /// <summary>
    /// The objective is used as the request input and as the intent's objective and original input,
    /// so only the text, metadata and intent kind vary between cases.
    /// </summary>
    private static InvestigationContract Resolve(string objective, WorkspaceMetadata metadata, string? intentKind = null)
        => new InvestigationDepthResolver().Resolve(
            new AgentRequest { Input = objective },
            new AgentIntent { Objective = objective, OriginalInput = objective },
            metadata,
            intentKind: intentKind);

    [Fact]
    public void Commands_named_files_and_empty_workspaces_never_get_a_repository_scan()
    {
        var command = Resolve("run the tests and show me the output", Indexed, intentKind: "RunCommand");
        Assert.Equal((InvestigationDepth.Targeted, 1), (command.Depth, command.MaxPasses));

        var namedFile = Resolve("why does src/Pricing/PriceRule.cs double the price?", Indexed);
        Assert.Equal((InvestigationDepth.Contextual, 0), (namedFile.Depth, namedFile.MinCoverageAreas));

        // This is the same objective as the audit test, so only the empty metadata causes the None
        // depth.
        var empty = Resolve("audit the whole architecture of this repository", WorkspaceMetadata.Empty);
        Assert.Equal(InvestigationDepth.None, empty.Depth);
    }

    [Fact]
    public void An_architecture_audit_of_an_indexed_workspace_requires_broad_coverage()
    {
        var audit = Resolve("audit the whole architecture of this repository", Indexed);

        Assert.Equal(InvestigationIntent.ArchitecturalAudit, audit.Intent);
        Assert.True(audit.RequireRepresentativeCoverage);
        Assert.True(audit.MinFilesVisited >= 20);
    }
}
