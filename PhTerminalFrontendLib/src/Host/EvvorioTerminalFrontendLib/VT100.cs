namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    /// <summary>
    /// class encapsulates VT100 ANSI Excape Sequences (CSI) and relevant operations needed to process terminal input and output.
    /// see https://vt100.net/docs/vt100-ug for details.
    /// see https://man7.org/linux/man-pages/man7/charsets.7.html for details on character sets.
    /// </summary>
    class VT100
    {
        // Basic Control Characters
        public const char ESC_CHR = '\x1B';
        public const string ESC_STR = "\x1B";

        public const string CSI_PREFIX = "\x1B[";

        // Escape Sequences (standard)
        public const string CLEAR_SCREEN = "\x1B[2J";
        public const string CLEAR_LINE = "\x1B[2K";
        public const string CURSOR_UP = "\x1B[1A";
        public const string CURSOR_DOWN = "\x1B[1B";
        public const string CURSOR_FORWARD = "\x1B[1C";
        public const string CURSOR_BACKWARD = "\x1B[1D";
        public const string CURSOR_SAVE = "\x1B[s";
        public const string CURSOR_RESTORE = "\x1B[u";
        public const string CURSOR_HIDE = "\x1B[?25l";
        public const string CURSOR_SHOW = "\x1B[?25h";

        // Escape Sequences (operations)
        public static string CURSOR_POS(int row, int col) => $"\x1B[{row};{col}H";
        public static string CURSOR_POS((int row, int col) pos) => $"\x1B[{pos.row};{pos.col}H";
        public const string CURSOR_HOME = "\x1B[H";

        public const string RESET = "\u001Bc";

        // Index: moves the cursor down one line, scrolling the screen up at the bottom
        public const string MOVE_ONE_LINE_DOWN = "\u001BD";

        // Text Formatting / Attributes
        public const string BOLD_ON = "\x1B[1m";
        public const string FORMATTING_OFF = "\x1B[0m";

        // other
        public const string DEVICE_STATUS_REPORT = "\x1B[6n";

        public const string CURSOR_BLINKING_BAR = "\x1B[5 q";

    }

}
