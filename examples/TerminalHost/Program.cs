using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LinuxUtils;
using Microsoft.Win32.SafeHandles;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;
using Proxy.Mono.Linux.DebugLogSettings;
using Proxy.Mono.Utility.EvvorioLog;

// The shortest host of the terminal frontend: this console is its client. Run it as root.
// Ctrl-] or the end of stdin ends the session.
const byte CtrlRightBracket = 0x1D;

string logSettings = Path.Combine(Dirs.LogConfigDirectory, "TerminalHost.config");
if (File.Exists(logSettings))
{
    new DebugLogSettings().LoadLogSettings(logSettings);
}
LinuxFileLogger.Setup(Dirs.LogsDirectory, "TerminalHost", LogManager.LogLevel);

// The console is used through its file descriptors and stty only: .NET's Console would edit
// lines itself and switch the arrow keys to application mode. `dotnet run` leaves them in it, so
// the cursor keys and keypad are put back in normal mode (ESC [ ? 1 l, ESC >).
bool isTerminal = !Console.IsInputRedirected && !Console.IsOutputRedirected;
string savedMode = isTerminal ? Stty("-g").Trim() : "";
string[] size = isTerminal ? Stty("size").Split(' ') : new[] { "24", "80" };
var stdout = new FileStream(new SafeFileHandle(1, false), FileAccess.Write, 1);
if (isTerminal)
{
    Stty("raw", "-echo");
    stdout.Write("\x1b[?1l\x1b>"u8);
    stdout.Flush();
}

var terminal = new DOTNETTerminalFrontend();
try
{
    terminal.Start(0, int.Parse(size[1]), int.Parse(size[0]), true);

    var output = Task.Run(() =>
    {
        var buffer = new byte[4096];
        int read;
        try
        {
            while ((read = terminal.Read(ref buffer, 0, buffer.Length)) > 0)
            {
                stdout.Write(buffer, 0, read);
                stdout.Flush();
            }
        }
        catch (COMException)
        {
            // The session was stopped between two reads.
        }
    });

    var stdin = new FileStream(new SafeFileHandle(0, false), FileAccess.Read, 1);
    var input = new byte[1024];
    int count;
    while ((count = stdin.Read(input, 0, input.Length)) > 0)
    {
        int end = Array.IndexOf(input, CtrlRightBracket, 0, count);
        terminal.Write(input, 0, end < 0 ? count : end);
        if (end >= 0)
        {
            break;
        }
    }

    terminal.Stop();
    output.Wait();
}
finally
{
    if (isTerminal)
    {
        Stty(savedMode);
    }
    LinuxFileLogger.Shutdown();
}

// Runs stty on this console and returns what it prints.
static string Stty(params string[] arguments)
{
    var startInfo = new ProcessStartInfo("stty", arguments) { RedirectStandardOutput = true };
    using var stty = Process.Start(startInfo)!;
    string printed = stty.StandardOutput.ReadToEnd();
    stty.WaitForExit();
    return printed;
}
