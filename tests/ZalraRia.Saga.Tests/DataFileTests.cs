/*
 * Tests the helpers that sort Saga YAML files into families and order each family's files into
 * layers. They also pack layer texts into a single-line packet and watch a folder for changes.
 * Only names of the form Saga.Family.yml, or with one non-empty suffix before .yml, belong to a
 * family. The watch counts change generations and reports when a quiet period has passed since the
 * last change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using ZalraRia.Saga.Conversion;

namespace ZalraRia.Saga.Tests;

public class DataFileTests
{
    [Fact]
    public void NamesClassifyToTheirFamily()
    {
        // The directory part is ignored, and a suffix between family and .yml marks an overlay of
        // that family.
        Assert.Equal(DataFamily.Powers, SagaDataFiles.Classify("/cfg/Saga.Powers.mine.yml"));
        Assert.Equal(DataFamily.MineFinds, SagaDataFiles.Classify("Saga.MineFinds.yml"));
        // Extra letters on the family name, an empty suffix or a prefix other than Saga all give
        // null.
        Assert.Null(SagaDataFiles.Classify("Saga.PowersOld.yml"));
        Assert.Null(SagaDataFiles.Classify("Saga.Powers..yml"));
        Assert.Null(SagaDataFiles.Classify("Other.Powers.yml"));
        Assert.Throws<ArgumentException>(() => SagaDataFiles.Carrier(DataFamily.Icons));
    }

    [Fact]
    public void LayersPutTheBaseFirstThenOverlaysInOrdinalOrder()
    {
        var layers = SagaDataFiles.Layers(DataFamily.Powers, new[]
        {
            "/c/Saga.Powers.b.yml", "/c/Saga.PowerLevels.yml", "/c/Saga.Powers.B.yml", "/c/Saga.Powers.yml",
            "/c/Saga.Powers.a.ymlx", "/c/Saga.PowersX.yml"
        });
        // The plain base file comes first; B precedes b because ordinal order compares character
        // codes; .ymlx, PowerLevels and PowersX are left out.
        Assert.Equal(new[] { "/c/Saga.Powers.yml", "/c/Saga.Powers.B.yml", "/c/Saga.Powers.b.yml" }, layers);
    }

    [Fact]
    public void LayerPacketsRoundTripExactly()
    {
        // CRLF, an empty text, non-ASCII, tab and separator-like characters must all come back
        // unchanged.
        var texts = new[] { "A:\n  1: 2\r\n", "", "é # = ;\t" };
        Assert.Equal(texts, YamlLayers.Decode(YamlLayers.Encode(texts)));
        // Zero texts and one empty text decode differently, so the packet tells the two apart.
        Assert.Empty(YamlLayers.Decode(YamlLayers.Encode(new string[0])));
        Assert.Equal(new[] { "" }, YamlLayers.Decode(YamlLayers.Encode(new[] { "" })));
        // The packet holds no newline even though the input texts do.
        Assert.DoesNotContain('\n', YamlLayers.Encode(texts));
        Assert.Throws<FormatException>(() => YamlLayers.Decode("abc"));
    }

    [Fact]
    public void WatchCountsChangesOfItsPatternsAndSettles()
    {
        var folder = Directory.CreateTempSubdirectory("saga-watch").FullName;
        // The temp folder is deleted even when an assertion fails; the using declaration disposes
        // the watch first.
        try
        {
            using var watch = new SagaDataWatch(folder, new[] { (DataFamily.Powers, "Saga.Powers*.yml") });
            Assert.Equal(0, watch.Generation);
            watch.Start();
            // Start itself counts as generation 1, before any file changes.
            Assert.Equal(1, watch.Generation);
            File.WriteAllText(Path.Combine(folder, "Other.yml"), "x");
            Thread.Sleep(300);
            // A file that does not match Saga.Powers*.yml leaves the generation at 1 after a 300
            // ms wait.
            Assert.Equal(1, watch.Generation);
            // Settled takes a tick count as the current time; with no change since Start it is
            // settled now.
            Assert.True(watch.Settled(Environment.TickCount));
            int written = Environment.TickCount;
            File.WriteAllText(Path.Combine(folder, "Saga.Powers.yml"), "Moder: {}");
            // Polls for up to 30 seconds because file change notices arrive asynchronously.
            for (var clock = Stopwatch.StartNew(); watch.Generation == 1 && clock.ElapsedMilliseconds < 30000;)
                Thread.Sleep(10);
            Assert.True(watch.Generation > 1);
            // Right after the write it is not settled; at QuietMilliseconds later it is.
            Assert.False(watch.Settled(written));
            Assert.True(watch.Settled(Environment.TickCount + SagaDataWatch.QuietMilliseconds));
        }
        finally { Directory.Delete(folder, true); }
    }
}
