using System.Collections.Generic;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal class LineHistory
    {
        public void Add(string line)
        {
            Lines.Add(line);
            CurrentLine = Lines.Count;
        }
        public string GetPreviousLine()
        {
            if (Lines.Count == 0)
            {
                return "";
            }
            if (CurrentLine > 0)
            {
                CurrentLine--;
            }
            return Lines[CurrentLine];
        }
        public string GetNextLine()
        {
            if (Lines.Count == 0)
            {
                return "";
            }
            if (CurrentLine < Lines.Count)
            {
                CurrentLine++;
            }
            if (CurrentLine == Lines.Count)
            {
                return "";
            }
            return Lines[CurrentLine];
        }
        public void Clear()
        {
            Lines.Clear();
            CurrentLine = 0;
        }

        private List<string> Lines = new();
        private int CurrentLine = 0;
    }
}
