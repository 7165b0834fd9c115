namespace Security.Tests.Client;

/// <summary>
/// The program as the README starts it: Program.Main on the Mac host stand-in, with the SoftHSM card
/// and the server stand-in.
/// </summary>
public class ProgramStartTests
{
    [Fact]
    public void MainPageShowsTheCardHolderAndQuitEnds()
    {
        using var program = new ProgramDriver();

        var main = program.WaitFor(screen =>
        {
            if (screen.StartsWith("==== ShowMessagesPage")) program.Send($"tap {ProgramDriver.Number(screen, "Stäng")}");
            if (screen.StartsWith("==== RegisterCardPage")) program.Send(screen.Contains("(entry) \n") ? "type 1 123456" : $"tap {ProgramDriver.Number(screen, "Legitimera")}");
            if (screen.StartsWith("==== AuthenticationPage")) program.Send($"tap {ProgramDriver.Number(screen, "Avbryt")}");
            return screen.StartsWith("==== Jalvetor eID ====") && screen.Contains("Anna Andersson");
        }, 60);

        Assert.Contains("197001011234", main);
        Assert.True(program.Quit());
    }
}
