using System.Diagnostics;
using System.Text;

namespace Security.Tests.Client;

/// <summary>
/// The program as the README starts it: Program.Main on the Mac host stand-in, with the SoftHSM card.
/// </summary>
public class ProgramStartTests
{
    [Fact]
    public void MainPageShowsTheCardHolderAndQuitEnds()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AuthenticationClient.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        start.Environment["MACHOST_DATA"] = Directory.CreateTempSubdirectory().FullName;
        using var program = Process.Start(start)!;
        var output = new StringBuilder();
        var holderShown = new ManualResetEventSlim();
        program.OutputDataReceived += (_, line) =>
        {
            lock (output) output.AppendLine(line.Data);
            if (line.Data?.Contains("Anna Andersson") == true) holderShown.Set();
        };
        program.BeginOutputReadLine();

        var shown = holderShown.Wait(TimeSpan.FromSeconds(60));
        program.StandardInput.WriteLine("quit");
        var ended = program.WaitForExit(20000);
        if (!ended) program.Kill(true);

        lock (output)
        {
            Assert.True(shown, output.ToString());
            Assert.Contains("==== Jalvetor eID ====", output.ToString());
        }
        Assert.True(ended);
    }
}
