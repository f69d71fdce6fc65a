using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalraRia.Saga.Conversion
{
    /// <summary>
    /// The small YAML subset Saga's data files use: block maps by indentation, flow maps such as
    /// <c>1: { Eikthyr: 1 }</c>, plain or quoted scalars and <c>#</c> comments. Errors name their
    /// 1-based line; parsing goes on after one and returns what it read.
    /// </summary>
    public static class MiniYaml
    {
        private sealed class Frame
        {
            public int Indent;      // indentation of this map's keys; -1 until its first key is seen
            public int OwnerIndent; // indentation of the key that opened the map
            public YamlNode Map;
        }

        public static YamlNode Parse(string text, List<string> errors)
        {
            var root = YamlNode.Map();
            if (string.IsNullOrEmpty(text))
                return root;
            var stack = new List<Frame> { new Frame { Indent = -1, OwnerIndent = -1, Map = root } };
            var lines = text.Replace("\r\n", "\n").Split('\n', '\r');
            for (int i = 0; i < lines.Length; i++)
            {
                int line = i + 1;
                var content = StripComment(lines[i]).TrimEnd();
                if (content.Trim().Length == 0)
                    continue;
                int indent = content.Length - content.TrimStart(' ').Length;
                if (content[indent] == '\t')
                {
                    errors.Add($"line {line}: indent with spaces, not tabs");
                    continue;
                }
                var top = stack[stack.Count - 1];
                // A map opened by "key:" takes the first deeper line as its indentation; a line
                // that is not deeper leaves it empty.
                if (top.Indent < 0)
                {
                    if (indent > top.OwnerIndent)
                        top.Indent = indent;
                    else
                        stack.RemoveAt(stack.Count - 1);
                }
                while (stack.Count > 1 && stack[stack.Count - 1].Indent > indent)
                    stack.RemoveAt(stack.Count - 1);
                top = stack[stack.Count - 1];
                if (top.Indent != indent)
                {
                    errors.Add($"line {line}: unexpected indentation");
                    continue;
                }
                var body = content.Substring(indent);
                int colon = KeyEnd(body);
                if (colon < 0)
                {
                    errors.Add($"line {line}: expected 'key: value'");
                    continue;
                }
                var key = Unquote(body.Substring(0, colon).Trim());
                var value = body.Substring(colon + 1).Trim();
                if (key.Length == 0)
                {
                    errors.Add($"line {line}: missing key");
                    continue;
                }
                if (value.Length == 0)
                {
                    var child = YamlNode.Map();
                    top.Map.Entries.Add(new YamlEntry(key, child, line));
                    stack.Add(new Frame { Indent = -1, OwnerIndent = indent, Map = child });
                }
                else if (value[0] == '{')
                {
                    int at = 0;
                    var map = Flow(value, ref at, line, errors);
                    if (at < value.Length && value.Substring(at).Trim().Length > 0)
                        errors.Add($"line {line}: unexpected text after '}}'");
                    top.Map.Entries.Add(new YamlEntry(key, map, line));
                }
                else
                    top.Map.Entries.Add(new YamlEntry(key, YamlNode.Text(Unquote(value)), line));
            }
            return root;
        }

        /// <summary>
        /// Merges the layers in order, later layers winning: maps merge key by key down to depth
        /// levels, the unit the family's parser reads as one; a later layer's unit, or one whose key
        /// is given again, replaces the earlier one whole. The result is text Parse reads; errors
        /// name the layer (1-based).
        /// </summary>
        public static string Merge(IEnumerable<string> layers, int depth, out List<string> errors)
        {
            errors = new List<string>();
            var result = YamlNode.Map();
            int number = 0;
            foreach (var layer in layers ?? Enumerable.Empty<string>())
            {
                number++;
                var layerErrors = new List<string>();
                var parsed = Parse(layer, layerErrors);
                errors.AddRange(layerErrors.Select(error => "layer " + number + ": " + error));
                Into(result, parsed, depth);
            }
            var text = new StringBuilder();
            Write(text, result, 0);
            return text.ToString();
        }

        private static void Into(YamlNode target, YamlNode source, int depth)
        {
            foreach (var entry in source.Entries)
            {
                int at = target.Entries.FindLastIndex(e => e.Key == entry.Key);
                if (depth > 1 && entry.Value.IsMap && (at < 0 || target.Entries[at].Value.IsMap))
                {
                    if (at < 0)
                    {
                        target.Entries.Add(new YamlEntry(entry.Key, YamlNode.Map(), entry.Line));
                        at = target.Entries.Count - 1;
                    }
                    Into(target.Entries[at].Value, entry.Value, depth - 1);
                }
                else if (at < 0)
                    target.Entries.Add(entry);
                else
                    target.Entries[at] = entry;
            }
        }

        private static void Write(StringBuilder text, YamlNode map, int depth)
        {
            foreach (var entry in map.Entries)
            {
                text.Append(' ', depth * 2).Append(Quote(entry.Key)).Append(':');
                if (!entry.Value.IsMap)
                    text.Append(' ').Append(Quote(entry.Value.Scalar)).Append('\n');
                else if (entry.Value.Entries.Count == 0)
                    text.Append(" {}\n");
                else
                {
                    text.Append('\n');
                    Write(text, entry.Value, depth + 1);
                }
            }
        }

        /// <summary>Reads "{ key: value, key: { ... } }" from at, leaving at after the closing brace.</summary>
        private static YamlNode Flow(string text, ref int at, int line, List<string> errors)
        {
            var map = YamlNode.Map();
            at++; // the opening brace
            while (true)
            {
                Skip(text, ref at);
                if (at >= text.Length)
                {
                    errors.Add($"line {line}: missing '}}'");
                    return map;
                }
                if (text[at] == '}')
                {
                    at++;
                    return map;
                }
                int start = at;
                int colon = -1;
                at = Find(text, at, (c, _) => c == ':' || c == ',' || c == '}' || c == '{');
                if (at < text.Length && text[at] == ':')
                    colon = at;
                var key = Unquote(text.Substring(start, at - start).Trim());
                if (colon < 0 || key.Length == 0)
                {
                    errors.Add($"line {line}: expected 'key: value' inside '{{ }}'");
                    // Resynchronise at the next item or the end of this map.
                    while (at < text.Length && text[at] != ',' && text[at] != '}')
                        at++;
                    if (at < text.Length && text[at] == ',')
                        at++;
                    continue;
                }
                at++;
                Skip(text, ref at);
                if (at < text.Length && text[at] == '{')
                    map.Entries.Add(new YamlEntry(key, Flow(text, ref at, line, errors), line));
                else
                {
                    start = at;
                    at = Find(text, at, (c, _) => c == ',' || c == '}');
                    map.Entries.Add(new YamlEntry(key, YamlNode.Text(Unquote(text.Substring(start, at - start).Trim())), line));
                }
                Skip(text, ref at);
                if (at < text.Length && text[at] == ',')
                    at++;
            }
        }

        private static void Skip(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at]))
                at++;
        }

        /// <summary>
        /// The first index from at, outside quotes, whose character ends the scan (stop is given the
        /// character and its index); the text's length when none does.
        /// </summary>
        private static int Find(string text, int at, Func<char, int, bool> stop)
        {
            for (char quote = '\0'; at < text.Length; at++)
            {
                char c = text[at];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '"' || c == '\'') quote = c;
                else if (stop(c, at)) break;
            }
            return at;
        }

        /// <summary>The colon that ends a block key: outside quotes and followed by a space or the end.</summary>
        private static int KeyEnd(string body)
        {
            int at = Find(body, 0, (c, i) => c == ':' && (i + 1 == body.Length || body[i + 1] == ' '));
            return at < body.Length ? at : -1;
        }

        /// <summary>A '#' outside quotes, at the start or after a space, starts a comment.</summary>
        private static string StripComment(string line) =>
            line.Substring(0, Find(line, 0, (c, i) => c == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1]))));

        private static string Unquote(string text) =>
            text.Length >= 2 && (text[0] == '"' || text[0] == '\'') && text[text.Length - 1] == text[0]
                ? text.Substring(1, text.Length - 2)
                : text;

        /// <summary>Quotes a scalar that would not read back as itself.</summary>
        private static string Quote(string text)
        {
            bool plain = text.Length > 0 && text.Trim() == text && text.IndexOfAny(new[] { '#', ':', '{', '}', ',', '"', '\'' }) < 0;
            return plain ? text : text.Contains('"') ? "'" + text + "'" : "\"" + text + "\"";
        }
    }
}
