/*
 * Makes sure a pinned Playwright driver and its Chromium build exist in a cache directory, and
 * returns their paths or a short reason code when they cannot be had. EnsureAsync takes a
 * per-cache lock shared by every instance and checks any existing install with StatusAsync. Only
 * when none is found does it ask the action gate for approval, write a minimal package.json, run
 * npm and then the Playwright CLI, and check again with StatusAsync. StatusAsync checks the
 * installed package version, then runs a bundled node helper and accepts its JSON report only if
 * it confirms the same version and names an executable under the cache's browsers folder.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using GarneTo.Api.Contracts;
using GarneTo.Api.Contracts.Models;
using GarneTo.Api.Core.Agent.Approval;
using GarneTo.Api.Core.Agent.Recovery;

namespace GarneTo.Api.Core.Agent.Verification;

public sealed class HarnessBrowserRuntime(IBuildCommandRunner commands, IActionGate gate, string cacheRoot) : IHarnessBrowserRuntime
{
    public const string PlaywrightVersion = "1.62.1";
    /// <summary>
    /// Keyed case-insensitively by full cache path, so runtimes pointing at the same directory
    /// share one semaphore; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CacheLocks = new(StringComparer.OrdinalIgnoreCase);

    public async Task<HarnessBrowserAvailability> EnsureAsync(AgentRequest request, Func<AgentStreamEvent, Task> stream, CancellationToken token)
    {
        const string approvedPackageSpec = "playwright@" + PlaywrightVersion;
        var cache = Path.GetFullPath(cacheRoot);
        // The wait sits outside the try, so a wait cancelled before the slot is acquired never
        // reaches the finally that releases it.
        var gateway = CacheLocks.GetOrAdd(cache, _ => new(1));
        await gateway.WaitAsync(token);
        try
        {
            // A verified existing install is returned without asking the gate.
            var existing = await StatusAsync(cache, token);
            if (existing is not null) return new(existing);
            // An install must be approved on behalf of a task, so with no owner task nothing is
            // attempted.
            if (string.IsNullOrWhiteSpace(request.OwnerTaskId)) return new(null, "browserRuntimeOwnerRequired");
            var module = Path.Combine(cache, "node_modules", "playwright");
            var browsers = Path.Combine(cache, "browsers");
            // Serializing the path JSON-quotes it; backslashes become forward slashes first so the
            // quoted form carries no escape sequences.
            var installDriver = $"install --prefix {JsonSerializer.Serialize(cache.Replace('\\', '/'))} --global=false --ignore-scripts --no-audit --no-fund --save-exact {approvedPackageSpec}";
            var installChromium = $"{JsonSerializer.Serialize(Path.Combine(module, "cli.js"))} install chromium --no-shell";
            // The preview shows the user both commands that will run.
            var decision = await gate.RequestAsync(new()
            {
                ActionId = Guid.NewGuid().ToString("N"),
                TaskId = request.OwnerTaskId,
                ConversationId = request.SessionId,
                Tool = "install_runtime",
                Parts = [new(ActionCategory.RunCommand, ActionScope.OutsideWorkspace)],
                Targets = [cache],
                Sensitive = true,
                Risk = ActionRisk.High,
                Preview = new(JsonSerializer.Serialize(new { root = cache, browsers, playwright = PlaywrightVersion }), "npm " + installDriver + "\nnode " + installChromium, null),
                PayloadHash = PromotionSnapshot.Hash(JsonSerializer.Serialize(new { root = cache, browsers, installDriver, playwright = PlaywrightVersion }))
            }, request, stream, token);
            if (!decision.Approved) return new(null, "browserRuntimeInstallationDenied");
            Directory.CreateDirectory(cache);
            // If package.json cannot be resolved inside the cache, installation stops before any
            // command runs.
            if (!PromotionSnapshot.SafeTarget(cache, "package.json", out var package)) return new(null, "browserRuntimeCacheUnavailable");
            if (!File.Exists(package))
            {
                // CreateNew refuses to overwrite; a file that appears between the check and this
                // call throws IOException, which ends as browserRuntimeUnavailable.
                await using (var file = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await JsonSerializer.SerializeAsync(file, new { name = "garneto-harness-browser", @private = true }, cancellationToken: token);
                }
            }
            var driver = await commands.RunAsync(new("Browser driver runtime", "npm", installDriver, "", false, true, ScaffoldCheckComponent.Project, TimeSpan.FromMinutes(5)), cache, token);
            if (!driver.Executed || driver.ExitCode != 0) return new(null, "browserDriverInstallationUnavailable");
            // PLAYWRIGHT_BROWSERS_PATH sends the download into cache/browsers, the folder
            // StatusAsync later requires the executable to be in.
            var chromiumReport = await commands.RunAsync(new("Chromium runtime", "node", installChromium, "", false, true, ScaffoldCheckComponent.Project, TimeSpan.FromMinutes(20),
                Environment: new Dictionary<string, string> { ["PLAYWRIGHT_BROWSERS_PATH"] = browsers }), cache, token);
            if (!chromiumReport.Executed || chromiumReport.ExitCode != 0) return new(null, "browserDownloadUnavailable");
            // A zero exit code alone is not taken as proof, so the install is checked the same way
            // an existing one would be.
            var verified = await StatusAsync(cache, token);
            return verified is null ? new(null, "browserRuntimeVerificationFailed") : new(verified);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException or Win32Exception or OperationCanceledException)
        {
            return new(null, "browserRuntimeUnavailable");
        }
        finally { gateway.Release(); }
    }

    /// <summary>
    /// Returns null on any unmet requirement; parse or IO errors are not caught here and reach
    /// EnsureAsync's handler.
    /// </summary>
    private async Task<HarnessBrowserPaths?> StatusAsync(string cache, CancellationToken token)
    {
        if (!Directory.Exists(cache) || !PromotionSnapshot.SafeTarget(cache, "node_modules/playwright", out var module)) return null;
        var packagePath = Path.Combine(module, "package.json");
        // The 64 KB cap keeps an oversized file from being read and parsed.
        if (!File.Exists(packagePath) || new FileInfo(packagePath).Length > 65536) return null;
        using var package = JsonDocument.Parse(await File.ReadAllTextAsync(packagePath, token));
        if (package.RootElement.ValueKind != JsonValueKind.Object) return null;
        if (!package.RootElement.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String || version.GetString() != PlaywrightVersion) return null;
        var helper = Path.Combine(AppContext.BaseDirectory, "Runtime", "Harness", "browser-runtime.cjs");
        if (!File.Exists(helper)) return null;
        // Each argument is JSON-quoted so paths with spaces reach node intact.
        var command = string.Join(' ', new[] { helper, module, Path.Combine(cache, "browsers") }.Select(value => JsonSerializer.Serialize(value)));
        var report = await commands.RunAsync(new("Verify browser runtime", "node", command, "", false, false, ScaffoldCheckComponent.Project, TimeSpan.FromSeconds(15)), cache, token);
        // Output longer than 8192 characters is rejected before parsing.
        if (!report.Executed || report.ExitCode != 0 || report.Stdout.Length > 8192) return null;
        using var response = JsonDocument.Parse(report.Stdout);
        var root = response.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("available", out var available) || available.ValueKind != JsonValueKind.True ||
            !root.TryGetProperty("version", out var reported) || reported.ValueKind != JsonValueKind.String || reported.GetString() != PlaywrightVersion ||
            !root.TryGetProperty("executablePath", out var executable) || executable.ValueKind != JsonValueKind.String) return null;
        var relative = executable.GetString();
        // The reported path is made relative to the cache, re-resolved, and must then start with
        // cache/browsers plus a separator; with cache C:\c, C:\c\browsers\chrome.exe passes while
        // C:\c\node_modules\x.exe fails.
        if (relative is null || !PromotionSnapshot.SafeTarget(cache, Path.GetRelativePath(cache, relative), out var executablePath) || !File.Exists(executablePath) ||
            !executablePath.StartsWith(Path.Combine(cache, "browsers") + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return null;
        return new(module, executablePath);
    }
}
