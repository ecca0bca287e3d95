/*
 * Launches node through ProbeProcessHost.RunInstanceAsync with a base64 JSON envelope built from
 * an AppInstanceWorkspace. It checks that the child sees the instance's port and a HOME under the
 * instance's data root. The inline script exits 0 when both hold and 3 otherwise, so an exit of 2
 * can only come from the host refusing the envelope.
 */
using System.Text.Json;
using GarneTo.Api.Core.Agent.Verification;
using Xunit;

namespace GarneToApi.Tests.Verification;

public class InstanceHostTests
{
    [Fact]
    public async Task Instance_host_runs_the_launcher_envelope_with_the_instance_port_and_home_and_refuses_a_data_root_outside()
    {
        var source = Directory.CreateTempSubdirectory("garneto-instance-").FullName;
        using var workspace = AppInstanceWorkspace.Create(source);
        // Written the way AppInstanceLauncher writes it for the --internal-instance-host start.
        string Envelope(string dataRoot, params string[] arguments) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(
            new AppInstanceHostCommand("node", arguments, workspace.WorkspaceRoot, workspace.WorkspaceRoot, dataRoot, workspace.Port)));
        // Serializing the data root yields a quoted JavaScript string literal, with backslashes in
        // Windows paths escaped.
        var check = $"process.exit(process.env.PORT === '{workspace.Port}' && process.env.HOME.startsWith({JsonSerializer.Serialize(workspace.DataRoot)}) ? 0 : 3)";

        Assert.Equal(0, await ProbeProcessHost.RunInstanceAsync(Envelope(workspace.DataRoot, "-e", check)));
        // The source folder lies outside the instance's data root, so the host returns 2 and node
        // never runs the check.
        Assert.Equal(2, await ProbeProcessHost.RunInstanceAsync(Envelope(source, "-e", check)));
        Directory.Delete(source, true);
    }
}
