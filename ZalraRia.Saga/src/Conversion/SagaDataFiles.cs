using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ZalraRia.Saga.Config;

namespace ZalraRia.Saga.Conversion
{
    /// <summary>
    /// A kind of Saga data file. The name is the file's: "Saga.&lt;Family&gt;.yml" is the base file
    /// and "Saga.&lt;Family&gt;.&lt;name&gt;.yml" an overlay on it.
    /// </summary>
    public enum DataFamily
    {
        PowerLevels,
        Powers,
        Finds,
        MineFinds,
        Forage,
        Snags,
        Icons,
        Language,
        Walkthrough,
        LearningPoints
    }

    public static class SagaDataFiles
    {
        private const string Prefix = "Saga.";
        private const string Extension = ".yml";

        /// <summary>The hidden setting that carries the family's files to clients.</summary>
        public static SagaSetting<string> Carrier(DataFamily family) => family switch
        {
            DataFamily.PowerLevels => SagaSettings.Data.PowerLevels,
            DataFamily.Powers => SagaSettings.Data.Powers,
            DataFamily.Finds => SagaSettings.Data.Finds,
            DataFamily.MineFinds => SagaSettings.Data.MineFinds,
            DataFamily.Forage => SagaSettings.Data.Forage,
            DataFamily.Snags => SagaSettings.Data.Snags,
            _ => throw new ArgumentException("No carrier for " + family + ".", nameof(family))
        };

        public static string BaseName(DataFamily family) => Prefix + family + Extension;

        /// <summary>
        /// The family a file name (or path) belongs to, or null when it is no Saga data file:
        /// "Saga.Powers.yml" and "Saga.Powers.mine.yml" are Powers, "Saga.PowersOld.yml" is nothing.
        /// </summary>
        public static DataFamily? Classify(string fileName)
        {
            var name = Path.GetFileName(fileName ?? "");
            if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ||
                name.Length <= Prefix.Length + Extension.Length)
                return null;
            var middle = name.Substring(Prefix.Length, name.Length - Prefix.Length - Extension.Length);
            int dot = middle.IndexOf('.');
            // An overlay needs a name after its dot: "Saga.Powers..yml" is refused.
            if (dot == middle.Length - 1)
                return null;
            var familyName = dot < 0 ? middle : middle.Substring(0, dot);
            foreach (DataFamily family in Enum.GetValues(typeof(DataFamily)))
                if (string.Equals(familyName, family.ToString(), StringComparison.OrdinalIgnoreCase))
                    return family;
            return null;
        }

        /// <summary>
        /// The family's files in the order they layer: the base file first, then its overlays in
        /// ordinal name order. Other families' files, and names a "*.yml" pattern over-matches,
        /// are dropped.
        /// </summary>
        public static IReadOnlyList<string> Layers(DataFamily family, IEnumerable<string> paths)
        {
            var baseName = BaseName(family);
            return (paths ?? Enumerable.Empty<string>()).Where(path => Classify(path) == family)
                .OrderBy(path => !string.Equals(Path.GetFileName(path), baseName, StringComparison.OrdinalIgnoreCase))
                .ThenBy(path => Path.GetFileName(path), StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// Several YAML texts as one single-line config value: each text in Base64, each followed by
    /// '.', so no layers give "" and one empty layer gives ".".
    /// </summary>
    public static class YamlLayers
    {
        public static string Encode(IEnumerable<string> layers) =>
            string.Concat((layers ?? Enumerable.Empty<string>())
                .Select(layer => Convert.ToBase64String(Encoding.UTF8.GetBytes(layer ?? "")) + "."));

        public static IEnumerable<string> Decode(string packet)
        {
            var texts = new List<string>();
            if (string.IsNullOrEmpty(packet))
                return texts;
            if (packet[packet.Length - 1] != '.')
                throw new FormatException("YAML layers must end with '.'.");
            foreach (var part in packet.Substring(0, packet.Length - 1).Split('.'))
                texts.Add(Encoding.UTF8.GetString(Convert.FromBase64String(part)));
            return texts;
        }
    }

    /// <summary>
    /// Watches the config folder for the families' file patterns. Generation is 1 once started and
    /// rises with each change; Settled tells when no change came for a quiet spell.
    /// </summary>
    public sealed class SagaDataWatch : IDisposable
    {
        /// <summary>Milliseconds without a change before the files count as settled.</summary>
        public const int QuietMilliseconds = 500;

        private readonly string folder;
        private readonly string[] patterns;
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private int generation;
        private int lastChange;
        private bool changed;

        public SagaDataWatch(string folder, IEnumerable<(DataFamily Family, string Pattern)> patterns)
        {
            this.folder = folder ?? throw new ArgumentNullException(nameof(folder));
            this.patterns = (patterns ?? throw new ArgumentNullException(nameof(patterns)))
                .Select(p => p.Pattern).Distinct(StringComparer.Ordinal).ToArray();
        }

        public int Generation => Volatile.Read(ref generation);

        public void Start()
        {
            if (watchers.Count > 0 || Generation > 0)
                return;
            foreach (var pattern in patterns)
            {
                var watcher = new FileSystemWatcher(folder, pattern)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                watcher.Changed += (_, _) => Touch();
                watcher.Created += (_, _) => Touch();
                watcher.Deleted += (_, _) => Touch();
                watcher.Renamed += (_, _) => Touch();
                // An overflow means changes were missed, which is a change too.
                watcher.Error += (_, _) => Touch();
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            Interlocked.Increment(ref generation);
        }

        /// <summary>True when no change came in the last QuietMilliseconds before tickCount.</summary>
        public bool Settled(int tickCount) =>
            !Volatile.Read(ref changed) || unchecked(tickCount - Volatile.Read(ref lastChange)) >= QuietMilliseconds;

        private void Touch()
        {
            Volatile.Write(ref lastChange, Environment.TickCount);
            Volatile.Write(ref changed, true);
            Interlocked.Increment(ref generation);
        }

        public void Dispose()
        {
            foreach (var watcher in watchers)
                watcher.Dispose();
            watchers.Clear();
        }
    }
}
