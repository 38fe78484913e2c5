using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Proxy.Mono.Host.EvvorioTerminalFrontendLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives DOTNETTerminalFrontend as a host does, answering the line editor's cursor-position
    /// requests itself. Needs root, as the frontend does; the user login needs the test user that
    /// .ci/run creates.
    /// </summary>
    public sealed class TerminalSession : IDisposable
    {
        public const string TestUser = "prxtest";
        public const string TestPassword = "Prx-Test-Pass1";
        const string CursorPositionRequest = "\u001b[6n";

        readonly DOTNETTerminalFrontend terminal = new DOTNETTerminalFrontend();
        readonly StringBuilder output = new StringBuilder();
        readonly Task reader;
        int answered;
        int prompts;

        public TerminalSession()
        {
            terminal.Start(0, 80, 24, true);
            reader = Task.Run(ReadLoop);
        }

        void ReadLoop()
        {
            var decoder = Encoding.UTF8.GetDecoder();
            var buffer = new byte[4096];
            var chars = new char[4096];
            try
            {
                int read;
                while ((read = terminal.Read(ref buffer, 0, buffer.Length)) > 0)
                {
                    string text = new string(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                    // Answered before the output shows the request, so keys typed after it come
                    // after the answer.
                    int requests = Regex.Matches(Output + text, Regex.Escape(CursorPositionRequest)).Count;
                    for (; answered < requests; answered++)
                    {
                        Send("\u001b[3;2R");
                    }
                    lock (output)
                    {
                        output.Append(text);
                    }
                }
            }
            catch (COMException)
            {
                // stopped between two reads
            }
        }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public void Send(string keys)
        {
            byte[] data = Encoding.UTF8.GetBytes(keys);
            terminal.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Waits until the output holds the text count times and returns the output.
        /// </summary>
        public string WaitFor(string text, int count = 1)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                string now = Output;
                if (Regex.Matches(now, Regex.Escape(text)).Count >= count)
                {
                    return now;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException($"'{text}' did not come; the output was:\n{Output}");
        }

        /// <summary>
        /// Types a command line at the next prompt and waits for the expected text.
        /// </summary>
        public string Run(string line, string expected, int count = 1)
        {
            WaitFor("\r>" + CursorPositionRequest, ++prompts);
            Send(line + "\r");
            return WaitFor(expected, count);
        }

        public void Dispose()
        {
            terminal.Stop();
            reader.Wait();
        }
    }

    public class TerminalSessionTests
    {
        [Fact]
        public void HeaderAndPrompt()
        {
            using var session = new TerminalSession();
            string output = session.WaitFor("\r>\u001b[6n");
            Assert.Contains("Use \"login\" to establish the identity to use to run programs.\r\n", output);
            Assert.Contains("Now logged in as = << No user established >>\r\n", output);
        }

        [Fact]
        public void HelpIsWrappedToTheTerminalWidth()
        {
            using var session = new TerminalSession();
            string output = session.Run("help", "the arguments for the");
            string help = output.Substring(output.IndexOf("Available commands:"));
            string plain = Regex.Replace(help, @"\u001b\[[0-9;]*m", "");
            Assert.All(plain.Split("\r\n"), line => Assert.True(line.Length <= 80, line));
            Assert.Contains("\r\n  login [username] – logs in as the specified username", plain);
        }

        [Fact]
        public void ClsResetsTheTerminal()
        {
            using var session = new TerminalSession();
            string output = session.Run("cls", "\u001bc");
            Assert.DoesNotContain("\u01bc", output);
        }

        [Fact]
        public void AnonymousRunIsRefused()
        {
            using var session = new TerminalSession();
            session.Run("ls /", "Cannot run a program, error: An anonymous identity cannot perform an impersonation");
        }

        [Fact]
        public void SystemLoginRunsTheShellAndItsOutputComesBack()
        {
            var session = new TerminalSession();
            session.Run("login system", "Now logged in as root. Default Shell is");
            session.Send("echo pid=$$ on $(tty) shell-$((6*7)) $(id -u)\r");
            var match = Regex.Match(session.WaitFor("shell-42 0"), @"pid=(\d+) on (\S+) shell-42 0");
            var shell = System.Diagnostics.Process.GetProcessById(int.Parse(match.Groups[1].Value));

            // Stopping the session ends the shell that runs in it and closes its terminal here.
            session.Dispose();
            Assert.True(shell.WaitForExit(5000));
            Assert.True(SpinWait.SpinUntil(() => !Directory.GetFiles("/proc/self/fd").Any(fd => new FileInfo(fd).LinkTarget == match.Groups[2].Value), 5000));
        }

        [Fact]
        public void UserLoginChecksThePasswordWithPam()
        {
            using var session = new TerminalSession();
            session.Run("login " + TerminalSession.TestUser, "Password:\u001b[6n");
            session.Send("wrong\r");
            session.WaitFor("Cannot impersonate user, error: pam_authenticate returned error code");

            session.Run("login " + TerminalSession.TestUser, "Password:\u001b[6n", 2);
            session.Send(TerminalSession.TestPassword + "\r");
            string output = session.WaitFor($"Now logged in as {TerminalSession.TestUser}.");
            Assert.Contains(new string('*', TerminalSession.TestPassword.Length), output);
            Assert.DoesNotContain(TerminalSession.TestPassword, output);

            session.Send("whoami | tr a-z A-Z; pwd\r");
            session.WaitFor(TerminalSession.TestUser.ToUpperInvariant() + "\r\n/home/" + TerminalSession.TestUser);
            // Leaving the shell comes back to the prompt.
            session.Send("exit\r");
            session.Run("cls", "\u001bc");
        }

        [Fact]
        public void LoginWithoutANameShowsTheChoicesAndConsoleIsRefused()
        {
            using var session = new TerminalSession();
            string output = session.Run("login", "Username:\u001b[6n");
            Assert.Contains("Enter 'system' as the username to adopt the System account identity", output);
            session.Send("console\r");
            session.WaitFor("Cannot login as console user, console user is not set.");
        }

        [Fact]
        public void LineEditing()
        {
            using var session = new TerminalSession();
            // "hlx", backspace, "p", two lefts, "e": the line is "help".
            session.Run("hlx\u007fp\u001b[D\u001b[De", "Available commands:");
            // Up brings "help" back from the history.
            session.Run("\u001b[A", "Available commands:", 2);
            // Home, then delete at the start of "xcls", gives "cls".
            session.Run("xcls\u001b[H\u001b[3~", "\u001bc");
        }
    }
}
