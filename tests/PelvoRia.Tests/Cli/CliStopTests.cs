/*
 * Checks that cancellation ends an approval prompt blocked on a console-style reader, and that
 * doctor reports an unreachable worker with exit code 2.
 */
using System.IO.Pipes;
using PelvoRia.Interaction;
using Garneto = PelvoRia.Tests.Cli.Cli;
using PelvoRia.Worker;
using Xunit;

namespace PelvoRia.Tests.Cli;

public sealed class CliStopTests
{
    public CliStopTests() => Garneto.UseFreshCliHome();

    [Fact]
    public async Task Ctrl_C_ends_an_approval_prompt_waiting_on_the_console()
    {
        // The console's reader is a synchronized one that blocks its caller until a line comes.
        var typist = new AnonymousPipeServerStream(PipeDirection.Out);
        // Nothing is ever written to the pipe, so a read blocks until the token cancels after 200
        // ms.
        var keyboard = TextReader.Synchronized(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, typist.ClientSafePipeHandle)));
        using var ctrlC = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        var prompt = Task.Run(() => new ApprovalPrompter(keyboard, new StringWriter()).PromptChangesAsync([new CliPendingPatch("a1", "calc.py", "-a\n+b")], ctrlC.Token));

        // The 10-second WaitAsync bounds the test if cancellation never reaches the blocked read.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => prompt.WaitAsync(TimeSpan.FromSeconds(10)));
        // Disposing the writing end closes the pipe once the test is done.
        typist.Dispose();
    }

    [Fact]
    public async Task Doctor_lists_a_worker_it_cannot_reach_as_unavailable()
    {
        // The worker URL points at a port from FindFreeLoopbackPort that the test leaves without a
        // listener; a 32-character secret and an API key are also supplied.
        var system = new FakeSystem(Garneto.TempFolder(), new() { ["GARNETO_WORKER_URL"] = "http://127.0.0.1:" + WorkerProcess.FindFreeLoopbackPort(), ["GARNETO_WORKER_SECRET"] = new string('s', 32), ["DeepSeek__ApiKey"] = "key" });

        var (code, output, _) = await Garneto.RunAsync(system, false, null, "doctor");

        Assert.Equal(2, code);
        Assert.Contains("✗ worker is unavailable — Lost contact with the local worker", output);
    }
}
