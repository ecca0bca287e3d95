/*
 * Covers the ways BehaviourProofService ends in couldNotRun, and its evidence reader. The fake
 * author never returns a plan, gives a fixed explanation and counts both calls, so the test can
 * tell which paths consult it. The service is rebuilt for each run with a different
 * Harness:MaxProofsPerRun value from in-memory configuration.
 */
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Agent.Verification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class BehaviourProofServiceTests
{
    [Fact]
    public async Task An_unusable_probe_is_couldNotRun_with_the_authors_explanation_while_no_runtime_or_a_spent_budget_ask_no_author()
    {
        var root = Directory.CreateTempSubdirectory("garneto-proof-").FullName;
        File.WriteAllText(Path.Combine(root, "total.js"), "total = price * 2");
        var author = new FakeAuthor();
        // Uses the real runtime catalog and runner; only the proof limit read from configuration
        // changes between runs.
        BehaviourProofService Service(int maximum) => new(author, new BehaviourProbeRuntimeCatalog(),
            new BehaviourProbeRunner(new ProcessBuildCommandRunner(), new BehaviourProbeRuntimeCatalog()),
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Harness:MaxProofsPerRun"] = maximum.ToString() }).Build(),
            NullLogger<BehaviourProofService>.Instance);
        var request = new AgentRequest { OwnerTaskId = "task-1", Context = new AgentRequestContext { WorkspaceRoot = root } };
        var input = new BehaviourProbeInput("answerBehaviour", "total doubles the price", "", Array.Empty<string>());

        Task<BehaviourProofResult> Exercise(int maximum) => Service(maximum).ExerciseAsync(
            input, request, ["total.js"], new BehaviourProbeBudget(), _ => Task.CompletedTask, CancellationToken.None);

        // No package.json exists yet, so this ends as runtimeNotDeclared without asking the
        // author.
        var unrunnable = await Exercise(3);
        // A limit of 0 ends as probeBudgetExhausted, also before the author is asked.
        var spent = await Exercise(0);
        // With package.json present, the third run gets as far as the author. Its null plan gives
        // invalidProbeAuthorResponse, and its explanation becomes the answer.
        File.WriteAllText(Path.Combine(root, "package.json"), "{}");
        var unusable = await Exercise(3);

        Assert.Equal(("couldNotRun", "runtimeNotDeclared"), (unrunnable.Proof.Verdict, unrunnable.Proof.Reason));
        Assert.Equal(("couldNotRun", "probeBudgetExhausted"), (spent.Proof.Verdict, spent.Proof.Reason));
        Assert.Equal(("couldNotRun", "invalidProbeAuthorResponse"), (unusable.Proof.Verdict, unusable.Proof.Reason));
        Assert.Equal("nothing here can run it", unusable.Answer);
        // One call to each author method, both from the third run, confirms the first two runs
        // never reached the author.
        Assert.Equal((1, 1), (author.Creates, author.Explains));
        Directory.Delete(root, true);
    }

    [Fact]
    public void Evidence_is_read_only_from_files_inside_the_root_not_through_links_and_long_files_are_cut()
    {
        var parent = Directory.CreateTempSubdirectory("garneto-evidence-").FullName;
        var root = Directory.CreateDirectory(Path.Combine(parent, "root")).FullName;
        File.WriteAllText(Path.Combine(parent, "outside.txt"), "secret plan");
        // 7000 characters, which is over the 6000 the excerpt keeps before the truncation marker.
        File.WriteAllText(Path.Combine(root, "big.cs"), new string('x', 7000));
        File.CreateSymbolicLink(Path.Combine(root, "linked.txt"), Path.Combine(parent, "outside.txt"));

        // Lists a path that climbs out of root, a link to a file outside it, an oversized file and
        // a missing file. Only big.cs is expected to yield evidence.
        var evidence = BehaviourProofService.ReadEvidence(root, ["../outside.txt", "linked.txt", "big.cs", "missing.cs"]).ToArray();

        var only = Assert.Single(evidence);
        Assert.Equal("big.cs", only.Reference.File);
        // The excerpt starts with the relative path and a newline, then the first 6000 characters,
        // then the marker.
        Assert.StartsWith("big.cs\n" + new string('x', 6000) + "\n[excerpt truncated]", only.Text);
        Directory.Delete(parent, true);
    }

    private sealed class FakeAuthor : IBehaviourProbeAuthor
    {
        public int Creates { get; private set; }
        public int Explains { get; private set; }

        public Task<BehaviourProbePlan?> CreateAsync(BehaviourProbeInput input, AgentRequest request, IReadOnlyList<ProbeRuntime> runtimes, CancellationToken token)
        {
            Creates++;
            return Task.FromResult<BehaviourProbePlan?>(null);
        }

        public Task<string?> ExplainAsync(BehaviourProbeInput input, AgentRequest request, ProofStep proof, CancellationToken token)
        {
            Explains++;
            return Task.FromResult<string?>("nothing here can run it");
        }
    }
}
