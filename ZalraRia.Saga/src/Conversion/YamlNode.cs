/*
 * Holds a parsed YAML tree: a node is either scalar text or a map whose entries pair a key with a
 * child node and its source line.
 */
using System.Collections.Generic;

namespace ZalraRia.Saga.Conversion
{
public sealed class YamlNode
{
    private YamlNode(string scalar, List<YamlEntry> entries)
    {
        Scalar = scalar;
        Entries = entries ?? new List<YamlEntry>();
    }

    public static YamlNode Text(string value) => new YamlNode(value, null);
    public static YamlNode Map() => new YamlNode(null, new List<YamlEntry>());
    public string Scalar { get; }
    /// <summary>
    /// Text(null) also reports IsMap, since a null Scalar is what marks a map.
    /// </summary>
    public bool IsMap => Scalar == null;
    public List<YamlEntry> Entries { get; }
}

public sealed class YamlEntry
{
     public YamlEntry(string key, YamlNode value, int line)
     {
         Key = key;
         Value = value;
         Line = line;
     }

     public string Key { get; }
     public YamlNode Value { get; }
     public int Line { get; }
 }
}
