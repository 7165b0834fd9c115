using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Security.Tests.Client;

/// <summary>
/// The program started as the README starts it (Program.Main on the Mac host stand-in), driven
/// through its screen: the pages it prints and the commands it reads.
/// </summary>
public sealed class ProgramDriver : IDisposable
{
    private readonly Process program;
    private readonly List<string> screens = new();
    private string current = string.Empty;

    public ProgramDriver()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AuthenticationClient.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        start.Environment["MACHOST_DATA"] = Directory.CreateTempSubdirectory().FullName;
        program = Process.Start(start)!;
        program.OutputDataReceived += (_, line) =>
        {
            lock (screens)
            {
                if (line.Data == null) return;
                if (line.Data.StartsWith("==== ")) current = string.Empty;
                current += line.Data + "\n";
                if (line.Data.StartsWith("menu: ") || line.Data.Length == 0) screens.Add(current);
            }
        };
        program.BeginOutputReadLine();
    }

    public string Output { get { lock (screens) return string.Join("\n", screens); } }

    /// <summary>The first page printed from now on (or the last one printed) that fits.</summary>
    public string WaitFor(Func<string, bool> fits, int seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        int seen;
        lock (screens) seen = Math.Max(0, screens.Count - 1);
        while (DateTime.Now < deadline)
        {
            lock (screens)
            {
                for (; seen < screens.Count; seen++)
                {
                    if (fits(screens[seen])) return screens[seen];
                }
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("No such page was shown:\n" + Output);
    }

    public string WaitForPage(string title, int seconds = 30) => WaitFor(screen => screen.StartsWith($"==== {title} ===="), seconds);

    /// <summary>The number the screen gives the item whose description contains the text.</summary>
    public static int Number(string screen, string text) =>
        int.Parse(Regex.Match(screen, @"\[(\d+)\] [^\n]*" + Regex.Escape(text)).Groups[1].Value);

    public void Send(string command) => program.StandardInput.WriteLine(command);

    public bool Quit()
    {
        Send("quit");
        return program.WaitForExit(20000);
    }

    public void Dispose()
    {
        if (!program.HasExited) program.Kill(true);
        program.Dispose();
    }
}
