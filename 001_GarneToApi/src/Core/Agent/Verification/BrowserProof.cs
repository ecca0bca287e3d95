using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Recovery;
using GarneTo.Api.Core.Artifacts;
using GarneTo.Api.Infrastructure.LLM;
using GarneTo.Api.Infrastructure.LLM.Cloud;
using GarneTo.Api.Infrastructure.LLM.Models;
namespace GarneTo.Api.Core.Agent.Verification;
/// <summary>
/// Scenario is kept off the serialized proof and only travels with the in-memory record.
/// </summary>
public sealed record BrowserScenarioProof(ProofStep Proof, IReadOnlyList<ProofStep> Steps) { [System.Text.Json.Serialization.JsonIgnore] public AppScenarioPlan? Scenario { get; init; } }
public sealed class BrowserScenarioRunner
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private IHarnessBrowserRuntime _runtime;
    private IBuildCommandRunner _commands;
    private IArtifactStore _artifacts;
    private IActionGate? _actions;
    public BrowserScenarioRunner(IHarnessBrowserRuntime runtime, IBuildCommandRunner commands, IArtifactStore artifacts, IActionGate? actions = null) { (_runtime, _commands, _artifacts, _actions) = (runtime, commands, artifacts, actions); }
    public async Task<string?> PrepareAsync(AgentRequest request, Func<AgentStreamEvent, Task> stream, CancellationToken token)
    {
        var runtime = await _runtime.EnsureAsync(request, stream, token).ConfigureAwait(false);
        // Returns null when a browser runtime is ready; otherwise the runtime's own reason, or
        // "browserRuntimeUnavailable" when it gives none.
        return runtime.Runtime is null ? runtime.Reason ?? "browserRuntimeUnavailable" : null;
    }
    /// <summary>
    /// Each proof gets its own folder under the system temp path, keyed by proofId, so concurrent
    /// proofs do not share screenshots.
    /// </summary>
    internal static string WorkFolder(string proofId) => Path.Combine(Path.GetTempPath(), "garneto-browser", proofId);
    private async Task<string> SaveImageAsync(string dataRoot, string candidate, string task, string name, CancellationToken token)
    {
        // The screenshot path is accepted only if it resolves inside dataRoot, exists and is at
        // most 4 MiB (4 * 1024 * 1024 = 4,194,304 bytes).
        if (!PromotionSnapshot.SafeTarget(dataRoot, Path.GetRelativePath(dataRoot, candidate), out var valid) ||
            !File.Exists(valid) || new FileInfo(valid).Length > 4 * 1024 * 1024) throw new InvalidDataException("Invalid browser screenshot.");
        await using var bytes = File.OpenRead(valid);
        // Only the first eight bytes are read, and a shorter read means the file is too small to
        // hold the PNG signature, so it is rejected rather than stored.
        var header = new byte[8]; var readCount = await bytes.ReadAsync(header, token);
        if (readCount != 8 || !header.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new InvalidDataException("Invalid PNG screenshot.");
        // The signature check advanced the stream, so it is rewound so the stored artifact starts
        // with the PNG header rather than at byte eight.
        bytes.Position = 0;
        var result = await _artifacts.SaveAsync(task, "screenshot", name, bytes, "image/png", token);
        return result.ArtifactId;
    }
}
