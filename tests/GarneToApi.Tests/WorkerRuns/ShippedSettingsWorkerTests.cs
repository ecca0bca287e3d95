/*
 * Starts the built worker with the appsettings.json shipped next to the test binaries and checks
 * the providers, models and release gate that configuration serves. The copy into the worker's
 * data folder comes before InitializeAsync, so the worker reads it when it starts.
 */
using Xunit;

namespace GarneToApi.Tests.WorkerRuns;

/// <summary>The built worker on the shipped appsettings.json, read from its content root as when the command line starts it.</summary>
public sealed class ShippedSettingsWorker : IAsyncLifetime
{
    /// <summary>
    /// The wrapper owns a WorkerFixture of its own rather than sharing the default one, so this
    /// configuration does not affect other test classes.
    /// </summary>
    public WorkerFixture Worker { get; } = new();

    public Task InitializeAsync()
    {
        // File.Copy throws if the target already exists, so this only works on a data folder that
        // does not yet hold appsettings.json.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(Worker.Data, "appsettings.json"));
        return Worker.InitializeAsync();
    }

    public Task DisposeAsync() => Worker.DisposeAsync();
}

public sealed class ShippedSettingsWorkerTests(ShippedSettingsWorker shipped) : IClassFixture<ShippedSettingsWorker>
{
    private WorkerFixture worker => shipped.Worker;

    [Fact]
    public async Task Each_provider_the_worker_serves_lists_its_models()
    {
        // Each pair names a provider and one model id it must list, and the list for each provider
        // comes from its own request.
        foreach (var (provider, model) in new[] { ("deepseek", "deepseek-reasoning"), ("gemini", "gemini-flash-lite"), ("local", "local-default") })
            Assert.Contains((await worker.Send(HttpMethod.Get, $"worker/v1/providers/models?providerId={provider}")).Body.EnumerateArray(),
                listed => listed.GetProperty("modelId").GetString() == model);
        // The list is keyed by model id, and ToDictionary would throw if the same id appeared
        // twice.
        var deepseek = (await worker.Send(HttpMethod.Get, "worker/v1/providers/models?providerId=deepseek")).Body.EnumerateArray()
            .ToDictionary(listed => listed.GetProperty("modelId").GetString()!, listed => listed.GetProperty("supportsReasoning").GetBoolean());
        Assert.True(deepseek["deepseek-reasoning"]);
        // The lookup also throws if deepseek-flash is not listed, so this line checks both that it
        // is present and that it has no reasoning.
        Assert.False(deepseek["deepseek-flash"]);
    }

    [Fact]
    public async Task The_release_gate_runs_its_corpus_in_the_workspace_it_names()
    {
        var corpus = Path.Combine(worker.Data, "corpus.json");
        // The corpus has one scenario, the calc.py subtraction edit, which expects both the build
        // and the tests to pass.
        File.WriteAllText(corpus, """{"scenarios":[{"id":"sub","category":"SingleFileEdit","prompt":"In calc.py make add subtract","scope":["calc.py"],"targetPath":"calc.py","expectedOutcome":{"buildPassed":true,"testsPassed":true}}]}""");

        var gate = (await worker.Send(HttpMethod.Post, "api/agent/evaluations/release-gate", new { corpusPath = corpus, workspaceRoot = worker.Workspace })).Body;
        // The gate's summary is the failure message when the gate is not ready.
        Assert.True(gate.GetProperty("ready").GetBoolean(), gate.GetProperty("summary").GetString());
    }
}
