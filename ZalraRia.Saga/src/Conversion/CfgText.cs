using System;
using System.Collections.Generic;

namespace ZalraRia.Saga.Conversion
{
    /// <summary>
    /// Reads a loader <c>.cfg</c> file: <c>[Section]</c> headers, <c>Key = Value</c> lines and
    /// <c>#</c> comments.
    /// </summary>
    public static class CfgText
    {
        /// <summary>
        /// The entries in file order, keyed "source.Section.Key", with their raw value text.
        /// Comments, blank lines and lines without '=' are skipped.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, string>> Read(string text, string source)
        {
            var entries = new List<KeyValuePair<string, string>>();
            string section = "";
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // The first '=' splits, so a value may itself hold '='.
                int split = line.IndexOf('=');
                if (split <= 0)
                    continue;
                entries.Add(new KeyValuePair<string, string>(
                    source + "." + section + "." + line.Substring(0, split).Trim(),
                    line.Substring(split + 1).Trim()));
            }
            return entries;
        }
    }
}
