using Proxy.Mono.Utility.EvvorioLog;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal class LineEditor
    {
        public string CommandLine { get; private set; } = "";

        private string CurrentVT100Sequence { get; set; } = "";

        private (int Line, int Column) BeginningOfTheLinePos { get; set; } = WrongCursorPosition;

        public LineEditor(ITerminalServices termSrv,
                          bool isPasswordInput = false,
                          LineHistory? history = null)
        {
            TermSrv = termSrv;
            IsPasswordInput = isPasswordInput;
            History = history;
        }

        public async Task<string> GetLine()
        {
            await TermSrv.WriteOutput(VT100.DEVICE_STATUS_REPORT);
            while (true)
            {
                var c = await TermSrv.GetChar();
                var res = ProcessChar(c);
                if (res.Type != Result.ResultType.DoNothing && !string.IsNullOrEmpty(res.StringToSend))
                {
                    await TermSrv.WriteOutput(res.StringToSend);
                }
                if (res.Type == Result.ResultType.CommandLineReady)
                {
                    break;
                }
            }
            return CommandLine.Trim();
        }

        private Result ProcessChar(char ch)
        {
            if (ReadinVT100Sequence)
            {
                CurrentVT100Sequence += ch;
                var (res, cmd) = CsiParser.Parse(CurrentVT100Sequence);
                if (res == CsiResult.Success)
                {
                    ReadinVT100Sequence = false;
                    CurrentVT100Sequence = "";
                    if (CsiCommand.CursorPosPattern.Matches(cmd))
                    {
                        BeginningOfTheLinePos = (cmd.GetParamNum(0), cmd.GetParamNum(1));
                        return new Result(Result.ResultType.DoNothing, null);
                    }
                    if (IsPasswordInput)
                    {
                        // We do not support command line editing in password input mode
                        return new Result(Result.ResultType.DoNothing, null);
                    }
                    if (CsiCommand.CursorLeftPattern.Matches(cmd))
                    {
                        if (LineCursorPosition > 0)
                        {
                            LineCursorPosition--;
                            return new Result(Result.ResultType.SendToTerminal, VT100.CURSOR_POS(LineCursorPositionOnTerminal));
                        }
                    }
                    else if (CsiCommand.CursorRightPattern.Matches(cmd))
                    {
                        if (LineCursorPosition < CommandLine.Length)
                        {
                            LineCursorPosition++;
                            return new Result(Result.ResultType.SendToTerminal, VT100.CURSOR_POS(LineCursorPositionOnTerminal));
                        }
                    }
                    else if (CsiCommand.CtrlLeftPattern.Matches(cmd))
                    {
                        if (LineCursorPosition > 0)
                        {
                            var pos = LineCursorPosition - 1;
                            while (pos > 0 && char.IsWhiteSpace(CommandLine[pos]))
                            {
                                pos--;
                            }
                            while (pos > 0 && !char.IsWhiteSpace(CommandLine[pos]))
                            {
                                pos--;
                            }
                            if (CommandLine[pos] == ' ')
                            {
                                pos++;
                            }
                            LineCursorPosition = Math.Max(0, pos);
                            return new Result(Result.ResultType.SendToTerminal, VT100.CURSOR_POS(LineCursorPositionOnTerminal));
                        }
                    }
                    else if (CsiCommand.CtrlRightPattern.Matches(cmd))
                    {
                        if (LineCursorPosition < CommandLine.Length)
                        {
                            var pos = LineCursorPosition;
                            while (pos < CommandLine.Length && char.IsWhiteSpace(CommandLine[pos]))
                            {
                                pos++;
                            }
                            while (pos < CommandLine.Length && !char.IsWhiteSpace(CommandLine[pos]))
                            {
                                pos++;
                            }
                            LineCursorPosition = Math.Min(CommandLine.Length, pos);
                            return new Result(Result.ResultType.SendToTerminal, VT100.CURSOR_POS(LineCursorPositionOnTerminal));
                        }
                    }
                    else if (CsiCommand.CursorHomePattern.Matches(cmd))
                    {
                        LineCursorPosition = 0;
                        var str = VT100.CURSOR_POS(LineCursorPositionOnTerminal);
                        return new Result(Result.ResultType.SendToTerminal, str);
                    }
                    else if (CsiCommand.CursorEndPattern.Matches(cmd))
                    {
                        LineCursorPosition = CommandLine.Length;
                        var str = VT100.CURSOR_POS(LineCursorPositionOnTerminal);
                        return new Result(Result.ResultType.SendToTerminal, str);
                    }
                    else if (CsiCommand.CursorDelPattern.Matches(cmd))
                    {
                        if (LineCursorPosition < CommandLine.Length)
                        {
                            SetCommandLineAndAdjust(CommandLine.Substring(0, LineCursorPosition) + CommandLine.Substring(LineCursorPosition + 1));
                            var str = $"{VT100.CURSOR_HIDE}{VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted)}{CommandOrPasswordLine} {VT100.CURSOR_POS(LineCursorPositionOnTerminal)}{VT100.CURSOR_SHOW}";
                            return new Result(Result.ResultType.SendToTerminal, str);
                        }
                    }
                    else if (History != null
                          && (CsiCommand.CursorUpPattern.Matches(cmd) || CsiCommand.CursorDownPattern.Matches(cmd)))
                    {
                        var stringToSend = VT100.CURSOR_HIDE
                                         + VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted)
                                         + new string(' ', CommandLine.Length)
                                         + VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted);
                        SetCommandLineAndAdjust(CsiCommand.CursorUpPattern.Matches(cmd) ? History.GetPreviousLine() : History.GetNextLine());
                        LineCursorPosition = CommandLine.Length;
                        stringToSend += CommandOrPasswordLine + VT100.CURSOR_POS(LineCursorPositionOnTerminal) + VT100.CURSOR_SHOW;
                        return new Result(Result.ResultType.SendToTerminal, stringToSend);
                    }
                    if (CsiCommand.ClearWholeLine.Matches(cmd))
                    {
                        var stringToSend = VT100.CURSOR_HIDE
                                         + VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted)
                                         + new string(' ', CommandLine.Length)
                                         + VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted)
                                         + VT100.CURSOR_SHOW;
                        SetCommandLineAndAdjust("");
                        LineCursorPosition = 0;
                        return new Result(Result.ResultType.SendToTerminal, stringToSend);
                    }

                    Log.WriteDebug($"Ignoring VT100 sequence: {cmd.ToString()}");
                }
                else if (res == CsiResult.Invalid)
                {
                    ReadinVT100Sequence = false;
                    CurrentVT100Sequence = "";
                }
                return new Result(Result.ResultType.DoNothing, null);
            }
            switch (ch)
            {
                case '\r': // Windows
                case '\n': // Linux and macOS
                    AddToCommandLineAndAdjust("\n");
                    if (LineCursorPosition != CommandLine.Length)
                    {
                        LineCursorPosition = CommandLine.Length;
                        return new Result(Result.ResultType.CommandLineReady, VT100.CURSOR_POS(LineCursorPositionOnTerminal) + "\r\n");
                    }
                    else
                    {
                        return new Result(Result.ResultType.CommandLineReady, "\r\n");
                    }
                case (char)127:
                    // Backspace
                    if (LineCursorPosition > 0)
                    {
                        SetCommandLineAndAdjust(CommandLine.Substring(0, LineCursorPosition - 1) + CommandLine.Substring(LineCursorPosition));
                        LineCursorPosition--;
                        var str = VT100.CURSOR_HIDE
                                + VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted)
                                + CommandOrPasswordLine + " "
                                + VT100.CURSOR_POS(LineCursorPositionOnTerminal)
                                + VT100.CURSOR_SHOW;
                        return new Result(Result.ResultType.SendToTerminal, str);
                    }
                    break;
                case VT100.ESC_CHR:
                    CurrentVT100Sequence = VT100.ESC_STR;
                    ReadinVT100Sequence = true;
                    break;
                default:
                    {
                        var shiftCount = SetCommandLineAndAdjust(CommandLine.Substring(0, LineCursorPosition) + ch + CommandLine.Substring(LineCursorPosition));
                        LineCursorPosition++;
                        var str = VT100.CURSOR_HIDE
                                + string.Concat(Enumerable.Repeat(VT100.MOVE_ONE_LINE_DOWN, shiftCount))
                                + VT100.CURSOR_POS(BeginningOfTheLinePosAdjusted)
                                + CommandOrPasswordLine
                                + VT100.CURSOR_POS(LineCursorPositionOnTerminal)
                                + VT100.CURSOR_SHOW;
                        return new Result(Result.ResultType.SendToTerminal, str);
                    }
            }
            return new Result(Result.ResultType.DoNothing, null);
        }
        public void Reset()
        {
            CommandLine = "";
            LineCursorPosition = 0;
            BeginningOfTheLinePos = WrongCursorPosition;
        }
        (int Line, int Column) LineCursorPositionOnTerminal
        {
            get
            {
                var lineOffset = (BeginningOfTheLinePosAdjusted.Column + LineCursorPosition - 1) / TermSrv.TerminalWidth;
                var column = (BeginningOfTheLinePosAdjusted.Column + LineCursorPosition - 1) % TermSrv.TerminalWidth;

                return (BeginningOfTheLinePosAdjusted.Line + lineOffset, column + 1);
            }
        }
        string CommandOrPasswordLine
        {
            get
            {
                if (IsPasswordInput)
                {
                    return new string('*', CommandLine.Length);
                }
                else
                {
                    return CommandLine;
                }
            }
        }

        (int Line, int Column) BeginningOfTheLinePosAdjusted
        {
            get
            {
                AdjustBeginningOfTheLinePos();
                return BeginningOfTheLinePos;
            }
        }

        /// <summary>
        /// Sets the command line and adjusts the beginning of the line position.
        /// </summary>
        /// <param name="commandLine"></param>
        /// <returns>returns the number of lines we had to scroll the terminal up</returns>
        int SetCommandLineAndAdjust(string commandLine)
        {
            CommandLine = commandLine;
            return AdjustBeginningOfTheLinePos();
        }

        int AddToCommandLineAndAdjust(string str)
        {
            CommandLine += str;
            return AdjustBeginningOfTheLinePos();
        }

        int AdjustBeginningOfTheLinePos()
        {
            var numOfLines = ((BeginningOfTheLinePos.Column + CommandLine.Length) / TermSrv.TerminalWidth)
                           + (((BeginningOfTheLinePos.Column + CommandLine.Length) % TermSrv.TerminalWidth) > 0 ? 1 : 0);
            if (BeginningOfTheLinePos.Line + numOfLines - 1 > TermSrv.TerminalHeight)
            {
                var diff = BeginningOfTheLinePos.Line + numOfLines - 1 - TermSrv.TerminalHeight;
                BeginningOfTheLinePos = (BeginningOfTheLinePos.Line - diff, BeginningOfTheLinePos.Column);
                return diff;
            }
            else
            {
                return 0;
            }
        }

        private struct Result
        {
            public ResultType Type;
            public string? StringToSend;
            public Result(ResultType type, string? str)
            {
                Type = type;
                StringToSend = str;
            }
            public enum ResultType
            {
                CommandLineReady,
                SendToTerminal,
                DoNothing,
            }
        }

        private ITerminalServices TermSrv { get; set; }
        private static (int Line, int Column) WrongCursorPosition
        {
            get
            {
                return (-1, -1);
            }
        }

        private LineHistory History { get; set; }
        private int LineCursorPosition { get; set; } = 0;
        private bool ReadinVT100Sequence { get; set; } = false;
        private bool IsPasswordInput { get; set; }

        #region Log Class
        InstanceLogger? instanceLogger;
        InstanceLogger Log
        {
            get
            {
                instanceLogger ??= new(Debug.Log, this);
                return instanceLogger;
            }
        }
        #endregion
    }
}
