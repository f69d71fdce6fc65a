/*
 * Exercises the small YAML reader on block and flow maps, comments, quotes, mixed line endings and
 * the line number stored for each entry. It also checks that parsing keeps going after errors,
 * reporting each one with its line while keeping the good entries. Merge layers several texts,
 * where a later layer or a repeated key replaces a subtree at a chosen depth. Flat renders a node
 * tree as one compact string so that a whole parse can be compared at once.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalraRia.Saga.Conversion;

namespace ZalraRia.Saga.Tests;

public class MiniYamlTests
{
    /// <summary>
    /// Maps print as key{...} with their children inside and scalars as key=value, separated by
    /// spaces, so an empty map prints as key{}.
    /// </summary>
    private static string Flat(YamlNode node) => string.Join(" ", node.Entries.Select(e =>
        e.Key + (e.Value.IsMap ? "{" + Flat(e.Value) + "}" : "=" + e.Value.Scalar)));

    [Fact]
    public void ParsesBlockAndFlowMapsWithCommentsAndLines()
    {
        var errors = new List<string>();
        // The input mixes CRLF and LF and has a comment line, a trailing comment and a blank line.
        // Inside quotes, ',' and '#' stay literal, and a bare "3:" becomes an empty map.
        var root = MiniYaml.Parse("# head\r\nEikthyr:\r\n  1: { Eikthyr: 1, Deep: { A: 'x, y' } }  # note\n\n  2:\n    Moder: \"#2\"\n  3:\nKall: 7\n", errors);
        Assert.Empty(errors);
        Assert.Equal("Eikthyr{1{Eikthyr=1 Deep{A=x, y}} 2{Moder=#2} 3{}} Kall=7", Flat(root));
        Assert.Equal(new[] { 2, 8 }, root.Entries.Select(e => e.Line));
        Assert.Equal(6, root.Entries[0].Value.Entries[1].Value.Entries[0].Line);
        Assert.Empty(MiniYaml.Parse(null, errors).Entries);
    }

    [Fact]
    public void KeepsGoingAfterErrors()
    {
        var errors = new List<string>();
        var root = MiniYaml.Parse("A: 1\n    B: 2\nno colon here\n\tC: 3\nD: { E: 1, F }\nG: { H: 1\nI: {} x\nJ: 2\n", errors);
        Assert.Equal(new[]
        {
            "line 2: unexpected indentation", "line 3: expected 'key: value'", "line 4: indent with spaces, not tabs",
            "line 5: expected 'key: value' inside '{ }'", "line 6: missing '}'", "line 7: unexpected text after '}'"
        }, errors);
        Assert.Equal("A=1 D{E=1} G{H=1} I{} J=2", Flat(root));
    }

    [Fact]
    public void MergeGoesDownToTheUnitAndLaterLayersOrRepeatsReplaceIt()
    {
        // At depth 2 each numbered entry under a top key is replaced whole: Moder's level 1 loses
        // "Moder: 1", and level 2 becomes the scalar 5. The repeated key "Empty" in layer 2 merges
        // the same way, so the later "3" wins.
        var merged = MiniYaml.Merge(new[]
        {
            "Moder:\n  1: { Moder: 1 }\n  2: { Queen: 1 }\nKall: { A: 1 }\n",
            "Moder:\n  1: { Fader: 2 }\n  2: 5\nKall: '#x'\nEmpty: {}\nEmpty:\n  3: { B: 1 }\n  3: { C: 1 }\n",
            "bad line\n"
        }, 2, out var errors);
        // The faulty third layer is named in its message and adds nothing to the result.
        Assert.Equal(new[] { "layer 3: line 1: expected 'key: value'" }, errors);
        var again = new List<string>();
        // The merged text parses again with no errors, and the quoted '#x' comes back as the
        // literal #x.
        Assert.Equal("Moder{1{Fader=2} 2=5} Kall=#x Empty{3{C=1}}", Flat(MiniYaml.Parse(merged, again)));
        Assert.Empty(again);
        // At depth 1 the whole top-level Moder map is replaced, so level 1 disappears.
        var whole = MiniYaml.Merge(new[] { "Moder:\n  1: { Moder: 1 }\n  2: { Queen: 1 }\n", "Moder:\n  2: { Fader: 1 }\n" }, 1, out _);
        Assert.Equal("Moder{2{Fader=1}}", Flat(MiniYaml.Parse(whole, again)));
        Assert.Equal("", MiniYaml.Merge(new string[0], 2, out _));
    }
}
