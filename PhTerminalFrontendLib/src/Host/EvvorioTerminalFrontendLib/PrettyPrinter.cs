using System;
using System.Text;

namespace Proxy.Mono.Host.EvvorioTerminalFrontendLib
{
    internal class PrettyPrinter
    {
        public PrettyPrinter(int width)
        {
            Width = width;
        }
        public int Width { get; private set; }
        public int MarginWidth { get; private set; } = 0;
        public void SetMargin(int marginWidth)
        {
            if (marginWidth < 0)
            {
                throw new ArgumentException("marginWidth cannot be negative");
            }
            if (marginWidth >= Width)
            {
                throw new ArgumentException("marginWidth cannot be greater than the row width");
            }
            MarginWidth = marginWidth;
        }
        public void AppendMargin(int amount)
        {
            if (amount < 0)
            {
                throw new ArgumentException("amount cannot be negative");
            }
            if (MarginWidth + amount >= Width)
            {
                throw new ArgumentException("MarginWidth cannot be greater than the row width");
            }
            MarginWidth += amount;
        }
        public void RemoveMargin(int amount)
        {
            if (amount < 0)
            {
                throw new ArgumentException("amount cannot be negative");
            }
            if (MarginWidth - amount < 0)
            {
                throw new ArgumentException("MarginWidth cannot be less than zero");
            }
            MarginWidth -= amount;
        }

        public void AppendEmptyLine()
        {
            Builder.Append("\r\n");
        }
        public void AppendLine(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentNullException("text");
            }
            if (text.Length + MarginWidth > Width)
            {
                StringBuilder sb = new StringBuilder();
                int sb_length = 0;
                var tokens = text.Split(' ');
                foreach (var token in tokens)
                {
                    if (MarginWidth + sb_length + token.Length + 1 > Width)
                    {
                        Builder.Append(GetMargin());
                        Builder.Append(sb.ToString());
                        Builder.Append("\r\n");
                        sb.Clear();
                        sb_length = 0;
                    }
                    sb.Append(token);
                    sb.Append(' ');
                    sb_length += token.Length + 1;
                }
                if (sb.Length > 0)
                {
                    Builder.Append(GetMargin());
                    Builder.Append(sb.ToString());
                    Builder.Append("\r\n");
                }
            }
            else
            {
                Builder.Append(GetMargin());
                Builder.Append(text);
                Builder.Append("\r\n");
            }
        }
        string GetMargin()
        {
            return new string(' ', MarginWidth);
        }
        public override string ToString()
        {
            return Builder.ToString();
        }

        StringBuilder Builder = new StringBuilder();
    }
}
