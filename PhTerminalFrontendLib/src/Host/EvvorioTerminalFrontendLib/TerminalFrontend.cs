using Proxy.Mono.Host.EvvorioTerminalFrontendLib.Linux;
using Proxy.Mono.Utility.EvvorioLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{   /// <summary>
    /// Linux Terminal Frontend implementation
    /// </summary>
    class TerminalFrontend : ITerminalFrontend, ITerminalServices
    {
        private const string HelpLineEnd = "\r\n";      // standard new line for Linux PTY
        private const string HelpParagraphEnd = "\r\n\r\n"; // standard new line for Linux PTY

        // Task that runs the terminal loop
        Task ProcessingTask;

        // guards the start and stop of the terminal
        object Lock = new object();

        public Stream ClientStream { get; private set; }

        public StreamReader ClientStreamReader { get; private set; }

        private CancellationTokenSource CancellationCloseSignal = new CancellationTokenSource();

        InstanceLogger? instanceLogger;
        private InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                {
                    instanceLogger = new Utility.EvvorioLog.InstanceLogger(Debug.Log, this);
                }
                return instanceLogger;
            }
        }
        
        ProcessManager ProcMgr = new ProcessManager();

        private Version TerminalVersion = new Version(0, 1, 1);

        private LineHistory History = new LineHistory();

        public TerminalFrontend(Stream stream) 
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            ClientStream = stream;
            ClientStreamReader = new StreamReader(ClientStream, System.Text.Encoding.UTF8, false, 1024, true);

            // get the product version
            var ver = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            TerminalVersion = new Version(ver);
        }

        private TerminalConfiguration CurrentConfiguration { get; set; }

        public int TerminalWidth => CurrentConfiguration.TerminalWidth;

        public int TerminalHeight => CurrentConfiguration.TerminalHeight;

        private readonly TerminalLoopAction ActionContinue = new TerminalLoopAction(TerminalLoopAction.ActionType.Continue, null);

        public Task Start(TerminalConfiguration config)
        {
            lock (Lock)
            {   // check if the task is already running
                if (ProcessingTask != null)
                {   // the server is already running
                    throw new InvalidOperationException("Terminal is already running");
                }

                CurrentConfiguration = config;

                ProcMgr.Initialize();
                
                // start the task
                ProcessingTask = Task.Run(async () =>
                {   // we need to catch exceptions here, because this is a background task (and returning from this task indicates that the task is done processing)
                    try
                    {   // reset the screen
                        await ResetScreen();
                        // write the starting header
                        await WriteHeader(true);
                        // start the terminal loop
                        await TerminalLoop();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("Shell Start");
                        Log.WriteException(ex);
                    }
                    finally
                    {   // stop the Client stream
                        ClientStream.Close();
                    }
                });

                // return the task
                return ProcessingTask;
            }
        }

        public void Stop()
        {
            Task TaskToCancel = null;
            lock (Lock)
            {   // check if the task is running
                if (ProcessingTask == null)
                {   // the terminal is not running
                    throw new InvalidOperationException("Terminal is not running");
                }

                // cancel the task
                CancellationCloseSignal.Cancel();

                // store the task to cancel so we can wait for it to finish
                TaskToCancel = ProcessingTask;

                // clear the task reference
                ProcessingTask = null;

                ProcMgr.Shutdown();

                // dispose the current configuration
                CurrentConfiguration.Dispose();
                CurrentConfiguration = null;
            }

            // wait for the task to finish
            TaskToCancel.Wait();
        }

        private async Task TerminalLoop()
        {
            TerminalLoopAction loopAction = ActionContinue;
            do
            {
                // write the prompt
                await WritePrompt();

                // process the command
                string cmd = await ProcessInput();

                // execute the command
                loopAction = await ExecuteCommand(cmd);

            } while (loopAction.Action == TerminalLoopAction.ActionType.Continue);
        }

        /// <summary>
        /// writes the prompt line
        /// </summary>
        /// <returns></returns>
        private async Task WritePrompt()
        {
            await WriteOutput("\r>");
        }

        private async Task WriteHeader(bool firstHeaderInSession)
        {
            if (firstHeaderInSession)
            {
                // add a blank line between prompts
                await WriteBlankLine();

                // version
                await WriteVersion();

                // write the short Help info
                await WriteOutput("Use \"login\" to establish the identity to use to run programs." + HelpLineEnd);
                await WriteOutput("Use \"help\" to get list of available commands." + HelpLineEnd);

                // write who we are logged in as
                await WriteUsername();

                // add a blank line between prompts
                await WriteBlankLine();
            }

            else
            {
                // add a blank line between prompts
                await WriteBlankLine();

                // version
                await WriteVersion();

                // write who we are logged in as
                await WriteUsername();

                // add a blank line between prompts
                await WriteBlankLine();
            }
        }

        /// <summary>
        /// writes the long Help message
        /// </summary>
        /// <returns></returns>
        private async Task WriteHelp()
        {
            // create the pretty printer
            PrettyPrinter pp = new PrettyPrinter(CurrentConfiguration.TerminalWidth);

            // append the help message
            pp.AppendLine("Available commands:");
            pp.AppendEmptyLine();
            pp.AppendMargin(2);
            pp.AppendLine($"{VT100.BOLD_ON}help{VT100.FORMATTING_OFF} - Displays this help message.");
            pp.AppendEmptyLine();
            pp.AppendLine($"{VT100.BOLD_ON}cls{VT100.FORMATTING_OFF} - Reset Terminal screen.");
            pp.AppendEmptyLine();
            pp.AppendLine($"{VT100.BOLD_ON}login [username]{VT100.FORMATTING_OFF} – logs in as the specified username to establish the user that programs will be run as. Use 'system' or 'console' as username to adopt the System account identity (if you have permissions), or the console user identity (if there is a console user). Enter login with no username to see these choices.");
            pp.AppendEmptyLine();
            pp.RemoveMargin(2);
            pp.AppendLine("All other command lines are assumed to be the name of an executable file (either on the system PATH, or with an explicit path specified) and the remainder of the line are the arguments for the program.");

            await WriteOutput(pp.ToString());
        }

        /// <summary>
        /// writes the blank line
        /// </summary>
        /// <returns></returns>
        private async Task WriteBlankLine()
        {
            await WriteOutput(HelpLineEnd);
        }

        /// <summary>
        /// writes the version string
        /// </summary>
        /// <returns></returns>
        private async Task WriteVersion()
        {
            await WriteOutput("PROXY Pro Terminal Host [Version " + $"{TerminalVersion.Major}.{TerminalVersion.Minor}.{TerminalVersion.Revision}" + "]" + HelpLineEnd);
        }

        /// <summary>
        /// writes the _global_ user identity
        /// </summary>
        /// <returns></returns>
        private async Task WriteUsername()
        {
            if (CurrentConfiguration.UserType == TerminalConfiguration.ImpersonationUserType.Anonymous)
                await WriteOutput("Now logged in as = << No user established >>" + HelpLineEnd);
            else if (CurrentConfiguration.GetImpersonationUserRef().IsElevated)
                await WriteOutput("Now logged in as " + CurrentConfiguration.GetImpersonationUserRef().UserName + " (Administrator)" + HelpLineEnd);
            else
                await WriteOutput($"Now logged in as {CurrentConfiguration.GetImpersonationUserRef().UserName}. Default Shell is {CurrentConfiguration.GetImpersonationUserRef().UserShell}." + HelpLineEnd);
        }

        private async Task RunDefaultShellForUser()
        {
            if (CurrentConfiguration.UserType == TerminalConfiguration.ImpersonationUserType.Anonymous)
            {
                Log.WriteError("Cannot run default shell, no user established.");
                return; // nothing to do
            }

            var shell = CurrentConfiguration.GetImpersonationUserRef().UserShell;
            if (string.IsNullOrEmpty(shell))
            {
                Log.WriteError("Cannot determine default shell for the user: " + CurrentConfiguration.GetImpersonationUserRef().UserName);
                return; // nothing to do
            }

            try
            {
                List<string> cmdParsed = new List<string> { shell };

                await ExecuteCmdRun(cmdParsed);
                // there's no more to do here: if the called program
                // returns, then the terminal loop resumes
            }
            catch (Exception ex)
            {
                Log.WriteError("Shell RunDefaultShellForUser");
                Log.WriteException(ex);
                await WriteOutput($"Cannot run default shell '{shell}', error: {ex.Message}" + HelpLineEnd);
            }
        }

        #region Windows-specific code
        private async Task WriteConsoleUsername()
        {
            // check if we have a console user
            if (!CurrentConfiguration.HasConsoleUser)
            {
                await WriteOutput("Console user     = << Not Logged In >>" + HelpLineEnd);
            }
            else
            {
                // set the current thread impersonation state to the console user
                // in order to write the username
                await CurrentConfiguration.RunImpersonatedAsyncAsUser(
                    async () =>
                    {
                        if (CurrentConfiguration.ConsoleUser.IsElevated)
                            await WriteOutput($"Console user     = {Environment.UserDomainName}\\{Environment.UserName} (Administrator)" + HelpLineEnd);
                        else
                            await WriteOutput($"Console user     = {Environment.UserDomainName}\\{Environment.UserName}" + HelpLineEnd);
                    }, TerminalConfiguration.ImpersonationUserType.Console);
            }
        }

        #endregion
        private async Task ResetTerminal()
        {
            // write the reset sequence
            await WriteOutput(VT100.RESET);
        }

        private async Task ResetScreen()
        {
            // reset the screen

            // set blinking bar cursor
            await WriteOutput( VT100.CURSOR_BLINKING_BAR);
            // clear the screen
            await WriteOutput(VT100.CLEAR_SCREEN);
            // move the cursor to the home position
            await WriteOutput(VT100.CURSOR_HOME);
        }

        public async Task WriteOutput(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            await ClientStream.WriteAsync(data, 0, data.Length);
        }

        private async Task<TerminalLoopAction> ExecuteCommand(string cmdLine)
        {
            if (cmdLine == null)
            {
                throw new ArgumentNullException(nameof(cmdLine));
            }

            // trim the incoming string
            cmdLine = cmdLine.Trim();

            // check if trimmed string is empty
            if (string.IsNullOrEmpty(cmdLine))
            {
                // nothing to do
                return ActionContinue;
            }

            // add the command to the history
            History.Add(cmdLine);

            // try to parse the command
            try
            {
                if (Compare(cmdLine, "help"))
                {
                    // write the help message
                    await WriteHelp();

                    // add a blank line
                    await WriteBlankLine();

                    // continue the loop
                    return ActionContinue;
                }
                else if (Compare(cmdLine, "cls"))
                {
                    // reset the terminal
                    await ResetTerminal();

                    // continue the loop
                    return ActionContinue;
                }
                else
                {
                    List<string> cmdParsed = ParseCmdLine(cmdLine);

                    if (cmdParsed.Count > 0)
                    {
                        if (Compare("login", cmdParsed[0]))
                        {   // remove the first token, which is the command
                            cmdParsed.RemoveAt(0);
                            await ExecuteCmdLogin(cmdParsed);
                        }
                        else
                        {
                            if (await ExecuteCmdRun(cmdParsed))
                                // write the header before the prompt if the command was executed
                                await WriteHeader(false);
                            else
                                await WriteBlankLine();
                        }
                    }
                    else
                    {   // unknown command
                        await WriteOutput("Unknown command: " + cmdLine + HelpLineEnd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Shell ExecuteCommand");
                Log.WriteException(ex);
                await WriteOutput("Error: " + ex.Message + HelpLineEnd);
            }

            // continue the loop
            return ActionContinue;
        }

        #region CMD COMMANDS HANDLERS
        /// <summary>
        /// executes the login command
        /// </summary>
        /// <param name="cmdParsed"></param>
        /// <returns></returns>
        private async Task ExecuteCmdLogin(List<string> cmdParsed)
        {
            string user = null;

            if (cmdParsed.Count >= 1)
            {
                user = cmdParsed[0];
                Log.WriteInfo("Shell ExecuteCmdLogin " + user);
            }
            else
            {
                Log.WriteInfo("Shell ExecuteCmdLogin");

                // write the current username
                await WriteUsername();

                // print user options if login is called without arguments
                await WriteConsoleUsername();

                if (CurrentConfiguration.HasSystemUser)
                    await WriteOutput("Enter 'system' as the username to adopt the System account identity" + HelpLineEnd);

                if (CurrentConfiguration.HasConsoleUser)
                    await WriteOutput("Enter 'console' as the username to adopt the console user identity" + HelpLineEnd);

                await WriteBlankLine();

                user = await GetUsername();
            }

            // for the time being we need to impersonate the new user
            // we will have to do this by killing the shell and restarting it as the new user
            ProcMgr.Restart();

            if (Compare(user, "console"))
            {   // check if we have a console user
                if (CurrentConfiguration.ConsoleUser == null)
                {
                    await WriteOutput("Cannot login as console user, console user is not set." + HelpLineEnd);
                    return;
                }
                else
                {   // set the user to console user
                    CurrentConfiguration.SetImpersonationUserType(TerminalConfiguration.ImpersonationUserType.Console);

                    // always bootstrap as the console user and try to get administrative credentials
                    // non-administrative users will be rejected after establishing their identity
                    CurrentConfiguration.GetImpersonationUserRef().TryToElevate();
                }
            }

            else if (Compare(user, "system"))
            {   // reject the system user if it is not allowed
                if (!CurrentConfiguration.CanBeSystem)
                {
                    await WriteOutput("Cannot login as system user." + HelpLineEnd);
                    return;
                }
                // check if have System user set
                else if (CurrentConfiguration.SystemUser == null)
                {
                    await WriteOutput("Cannot login as system user, system user is not set." + HelpLineEnd);
                    return;
                }
                else
                {   // establish the System user as current terminal identity override
                    CurrentConfiguration.SetImpersonationUserType(TerminalConfiguration.ImpersonationUserType.System);
                }
            }
            else
            {   // parse the username
                (var domain, var accountName) = ParseUsername(user);

                // get the password
                string password = await GetPassword();

                // check if the password is empty
                if (string.IsNullOrEmpty(password))
                {
                    await WriteOutput("Password cannot be empty." + HelpLineEnd);
                    return;
                }

                // Linux needs to use unix identity

                try
                {   // impersonate the user
                    CurrentConfiguration.DisposeConcreteUser();

                    // impersonate the user
                    LinuxImpersonation unixImpersonation = new LinuxImpersonation(accountName, password);

                    // set the user to the new impersonation
                    CurrentConfiguration.SetConcreteUser(unixImpersonation);
                }
                catch (Exception ex)
                {
                    Log.WriteError("Shell ExecuteCmdLogin");
                    Log.WriteException(ex);

                    await WriteOutput("Cannot impersonate user, error: " + ex.Message + HelpLineEnd);
                    return;
                }
            }

            // write the new username
            await WriteUsername();

            // restart the shell/prompt as the new user
            await RunDefaultShellForUser();
        }

        /// <summary>
        /// executes the run command
        /// </summary>
        /// <param name="cmdParsed"></param>
        /// <returns></returns>
        private async Task<bool> ExecuteCmdRun(List<string> cmdParsed)
        {
            if (cmdParsed.Count < 1)
            {   // not enough parameters
                await WriteOutput("Not enough parameters: missing application name." + HelpLineEnd);
                return false;
            }

            // the first token is the application name
            string app_name = cmdParsed[0];
            
            // the remaining tokens are the arguments
            string args = "";
            for (int i = 1; i < cmdParsed.Count; i++)
            {
                args += cmdParsed[i];
                if (i < cmdParsed.Count - 1)
                {
                    args += " ";
                }
            }

            Log.WriteInfo("Shell ExecuteCmdRun " + app_name + " " + args);

            ITerminalImpersonation impersonation = CurrentConfiguration.GetImpersonationUser();
            try
            {
                if (CurrentConfiguration.UserType == TerminalConfiguration.ImpersonationUserType.Anonymous)
                    throw new Exception("An anonymous identity cannot perform an impersonation");

                var proc = new LinuxTerminal(ProcMgr);
                await proc.StartAsUser(
                    app_name + " " + args,
                    CurrentConfiguration.TerminalWidth,
                    CurrentConfiguration.TerminalHeight,
                    ClientStream,
                    impersonation,
                    CancellationCloseSignal.Token);
            }
            catch (FileNotFoundException fnfex)
            {
                Log.WriteError("Shell ExecuteCmdRun");
                Log.WriteException(fnfex);
                await WriteOutput( app_name + " is not recognized as an internal or external command,\r\noperable program or batch file." + HelpLineEnd);
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteError("Shell ExecuteCmdRun");
                Log.WriteException(ex);

                await WriteOutput("Cannot run a program, error: " + ex.Message + HelpLineEnd);
                return false;
            }
            finally
            {
                impersonation.Dispose();
            }
            return true;
        }
#endregion

        private (string domain, string accountName) ParseUsername(string username)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentException("Invalid username format");
            }

            // trim the username
            username = username.Trim();

            // split the username on \ if it exists
            if (username.Contains(@"\"))
            {
                // split the username
                string[] tokens = username.Split('\\');

                // check if the username is valid
                if (tokens.Length != 2 || string.IsNullOrEmpty(tokens[1]))
                {
                    throw new ArgumentException("Invalid username format");
                }

                // check if the domain is empty
                if (string.IsNullOrEmpty(tokens[0]))
                {
                    // use the local domain
                    return (".", tokens[1]);
                }
                else
                {
                    // return the domain and username
                    return (tokens[0], tokens[1]);
                }
            }
            // split the username on @ if it exists (assume this is a FQDN)
            else if (username.Contains(@"@"))
            {
                // return the domain and username
                return (null, username);
            }
            else
            {
                // assume this is a local user
                return ( ".", username );
            }
        }

        private async Task<string> GetUsername()
        {
            await WriteOutput("Username:");
            LineEditor le = new LineEditor(this);
            return await le.GetLine();
        }

        private async Task<string> GetPassword()
        {
            await WriteOutput("Password:");
            LineEditor le = new LineEditor(this, true);
            return await le.GetLine();
        }

        private async Task<string> ProcessInput()
        {
            LineEditor le = new LineEditor(this, false, History);
            return await le.GetLine();
        }

        public async Task<char> GetChar()
        {
            char[] buffer = new char[1];
            var bytesRead = await ClientStreamReader.ReadAsync(buffer, 0, 1);
            if (bytesRead == 0)
                throw new EndOfStreamException();
            return buffer[0];
            
        }

        private struct TerminalLoopAction
        {
            public TerminalLoopAction(ActionType action, object actionData)
            {
                Action = action;
                ActionData = actionData;
            }

            public enum ActionType
            {
                None,
                Continue,
                Stop
            }

            public ActionType Action { get; private set; }
            public object ActionData { get; private set; }
        
        }

        // compares input line to the equivalent command ignoring case
        private static bool Compare(string command, string input)
        {
            return string.Compare(command, input, true) == 0;
        }

        private static List<string> ParseCmdLine(string input)
        {
            List<string> tokens = new List<string>();
            StringBuilder currentToken = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                if (c == '\"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ' ' && !inQuotes)
                {
                    if (currentToken.Length > 0)
                    {
                        tokens.Add(currentToken.ToString());
                        currentToken.Clear();
                    }
                }
                else
                {
                    currentToken.Append(c);
                }
            }

            // Add the last token if necessary
            if (currentToken.Length > 0)
            {
                tokens.Add(currentToken.ToString());
            }

            return tokens;
        }

    }
}
