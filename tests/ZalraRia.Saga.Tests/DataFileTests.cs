using System;
using System.IO;
using System.Threading;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Conversion;

namespace ZalraRia.Saga.Tests;

public class DataFileTests
{
    [Fact]
    public void NamesClassifyToTheirFamily()
    {
        Assert.Equal("Saga.PowerLevels.yml", SagaDataFiles.BaseName(DataFamily.PowerLevels));
        Assert.Equal(DataFamily.Powers, SagaDataFiles.Classify("/cfg/Saga.Powers.mine.yml"));
        Assert.Equal(DataFamily.MineFinds, SagaDataFiles.Classify("Saga.MineFinds.yml"));
        Assert.Null(SagaDataFiles.Classify("Saga.PowersOld.yml"));
        Assert.Null(SagaDataFiles.Classify("Saga.Powers.ymlx"));
        Assert.Null(SagaDataFiles.Classify("Saga.Powers..yml"));
        Assert.Null(SagaDataFiles.Classify("Other.Powers.yml"));
        Assert.Same(SagaSettings.Data.MineFinds, SagaDataFiles.Carrier(DataFamily.MineFinds));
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
        Assert.Equal(new[] { "/c/Saga.Powers.yml", "/c/Saga.Powers.B.yml", "/c/Saga.Powers.b.yml" }, layers);
    }

    [Fact]
    public void LayerPacketsRoundTripExactly()
    {
        var texts = new[] { "A:\n  1: 2\r\n", "", "é # = ;\t" };
        Assert.Equal(texts, YamlLayers.Decode(YamlLayers.Encode(texts)));
        Assert.Empty(YamlLayers.Decode(YamlLayers.Encode(new string[0])));
        Assert.Equal(new[] { "" }, YamlLayers.Decode(YamlLayers.Encode(new[] { "" })));
        Assert.DoesNotContain('\n', YamlLayers.Encode(texts));
        Assert.Throws<FormatException>(() => YamlLayers.Decode("abc"));
    }

    [Fact]
    public void WatchCountsChangesOfItsPatternsAndSettles()
    {
        var folder = Directory.CreateTempSubdirectory("saga-watch").FullName;
        try
        {
            using var watch = new SagaDataWatch(folder, new[] { (DataFamily.Powers, "Saga.Powers*.yml") });
            Assert.Equal(0, watch.Generation);
            watch.Start();
            Assert.Equal(1, watch.Generation);
            File.WriteAllText(Path.Combine(folder, "Other.yml"), "x");
            Thread.Sleep(300);
            Assert.Equal(1, watch.Generation);
            Assert.True(watch.Settled(Environment.TickCount));
            File.WriteAllText(Path.Combine(folder, "Saga.Powers.yml"), "Moder: {}");
            for (int i = 0; i < 500 && watch.Generation == 1; i++)
                Thread.Sleep(10);
            Assert.True(watch.Generation > 1);
            Assert.False(watch.Settled(Environment.TickCount));
            Assert.True(watch.Settled(Environment.TickCount + SagaDataWatch.QuietMilliseconds));
        }
        finally { Directory.Delete(folder, true); }
    }
}
