// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. Logging, the headless check, and step-aside records.
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class CyribexLog
    {
        /// <summary>Crucible's own log, set when its plug-in wakes.</summary>
        internal static ManualLogSource Source;
        readonly ManualLogSource log;
        readonly string name;

        CyribexLog(ManualLogSource log, string name)
        {
            this.log = log;
            this.name = name;
        }

        public static CyribexLog For(ManualLogSource log, string name)
            => new CyribexLog(log ?? throw new ArgumentNullException(nameof(log)), name ?? "");

        string Line(string message) => name.Length == 0 ? message : "[" + name + "] " + message;
        public void Verbose(string message) => log.LogDebug(Line(message));
        public void Info(string message) => log.LogInfo(Line(message));
        public void Warning(string message) => log.LogWarning(Line(message));
        public void Error(string message) => log.LogError(Line(message));
    }

    public static class CyribexHeadless
    {
        /// <summary>A dedicated server has no screen to build UI on; a game in batch mode is one.</summary>
        public static bool AllowsUi => !UnityEngine.Application.isBatchMode;
    }

    public readonly struct SourceMod
    {
        public SourceMod(string id, string name)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>A product's module that stepped aside for another mod doing the same job.</summary>
    public sealed class SteppedAside
    {
        internal SteppedAside(string product, string module, SourceMod source)
        {
            Product = product;
            Module = module;
            Source = source;
        }

        public string Product { get; }
        public string Module { get; }
        public SourceMod Source { get; }
    }

    public static class CyribexStepAside
    {
        static readonly List<SteppedAside> modules = new List<SteppedAside>();

        /// <summary>The modules currently standing aside.</summary>
        public static IReadOnlyList<SteppedAside> Modules => modules;

        public static void ReportModule(string productId, string module, SourceMod source, string reason)
        {
            WithdrawModule(productId, module);
            modules.Add(new SteppedAside(productId, module, source));
        }

        public static void WithdrawModule(string productId, string module)
            => modules.RemoveAll(m => m.Product == productId && m.Module == module);
    }
}
