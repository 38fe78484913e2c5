/*
 * Parses command-line arguments into a name-to-value map that callers read through a string
 * indexer. An argument starting with one or two dashes opens a name, and the next plain argument
 * becomes its value with any surrounding quotes removed. A name with no value is stored as "true",
 * and the first value given for a name wins.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Proxy.Mono.Utility
{
    public class CommandLine
    {
        /// <summary>
        /// StringDictionary keys are case-insensitive, so "-Port" and "-port" name the same
        /// parameter.
        /// </summary>
        StringDictionary Parameters;

        public CommandLine(String[] Args)
        {
            string curr;
            string[] parts;

            Parameters = new StringDictionary();
            // Anchored at the start, this splits "--name" into an empty string and "name", giving
            // two parts; an argument without leading dashes stays as one part.
            Regex Spliter = new Regex(@"^-{1,2}",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips one optional leading and one optional trailing quote of either kind: 'abc' or
            // "abc" both become abc.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // curr holds a name that is still waiting for its value across arguments.
            curr = null;

            foreach (string a in Args)
            {
                parts = Spliter.Split(a, 3);

                switch (parts.Length)
                {
                    // A plain argument is the value of the pending name. With no pending name it
                    // is dropped, and a name already set keeps its first value.
                    case 1:
                        if (curr != null)
                        {
                            if (!Parameters.ContainsKey(curr))
                            {
                                parts[0] = Remover.Replace(parts[0], "$1");
                                Parameters.Add(curr, parts[0]);
                            }
                            curr = null;
                        }
                        continue;
                    // A new name arrives, so any pending name had no value and becomes "true".
                    case 2:
                        if (curr != null)
                            if (!Parameters.ContainsKey(curr))
                                Parameters.Add(curr, "true");

                        curr = parts[1];
                        break;
                    case 3:
                        if (curr != null)
                            if (!Parameters.ContainsKey(curr))
                                Parameters.Add(curr, "true");

                        curr = parts[1];

                        if (!Parameters.ContainsKey(curr))
                        {
                            parts[2] = Remover.Replace(parts[2], "$1");
                            Parameters.Add(curr, parts[2]);
                        }

                        curr = null;
                        break;
                }
            }

            if (curr != null) // in case last item was a bool
                if (!Parameters.ContainsKey(curr))
                    Parameters.Add(curr, "true");

        }

        /// <summary>
        /// Returns null for a name that was never given.
        /// </summary>
        public string this[string Param]
        {
            get
            {
                return Parameters[Param];
            }
        }
    }
}
