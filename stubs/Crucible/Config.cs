// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. Config binding and amending on the loader's ConfigFile, authority decisions and
// blocked options, for one process whose local world's host is the server and an admin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Local, ServerAuthoritative, Cheat, Shared, World }

    /// <summary>Where the values in force come from: this machine, or the server it joined.</summary>
    public enum ConfigValueSource { Local, Server }

    public enum ConfigBlockReason { None, CrucibleNotReady, ProductNotRegistered }

    /// <summary>A description tag telling when the entry matters; nothing in this process reads it.</summary>
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> satisfied, Func<string> reason, IEnumerable<ConfigEntryBase> sources)
        {
        }
    }

    public sealed class AuthorityDecision
    {
        internal AuthorityDecision(bool active, bool allowed, bool amendment, ConfigValueSource source)
        {
            ProductActive = active;
            Allowed = allowed;
            RequiresServerAmendment = amendment;
            Source = source;
        }

        public bool ProductActive { get; }
        public bool Allowed { get; }
        /// <summary>True when a write has to go to the server instead of being made here.</summary>
        public bool RequiresServerAmendment { get; }
        public ConfigValueSource Source { get; }
    }

    public static class CyribexAuthority
    {
        public static bool ProductActive(string productId, out ConfigBlockReason reason)
        {
            reason = !Plugin.IsReady ? ConfigBlockReason.CrucibleNotReady
                : productId == null || !Plugin.Services.products.ContainsKey(productId) ? ConfigBlockReason.ProductNotRegistered
                : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }

        /// <summary>
        /// Local settings are this machine's. Every other scope belongs to the server: the host (or a
        /// process with no world yet) is that server and decides for itself; a client reads the
        /// server's values and can only ask the server to change them, as an admin.
        /// </summary>
        public static AuthorityDecision Decide(string productId, ConfigScope scope, bool write)
        {
            bool active = ProductActive(productId, out _);
            SessionSnapshot session = Plugin.Session;
            if (scope == ConfigScope.Local || session.Role != SessionRole.Client)
                return new AuthorityDecision(active, active, false, ConfigValueSource.Local);
            return new AuthorityDecision(active, active && (!write || session.IsAdmin), write, ConfigValueSource.Server);
        }
    }

    public readonly struct ConfigEntryMetadata
    {
        internal ConfigEntryMetadata(string productId, ConfigScope scope)
        {
            ProductId = productId;
            Scope = scope;
        }

        public string ProductId { get; }
        public ConfigScope Scope { get; }
        /// <summary>The authority decision for writing this entry now.</summary>
        public AuthorityDecision Decision => CyribexAuthority.Decide(ProductId, Scope, true);
    }

    public sealed class ConfigAmendResult
    {
        internal ConfigAmendResult(bool applied) { Applied = applied; }

        public bool Applied { get; }
    }

    public static class CyribexConfig
    {
        sealed class Bound
        {
            internal ConfigEntryMetadata Metadata;
            internal ConfigFile File;
        }

        static readonly ConditionalWeakTable<ConfigEntryBase, Bound> bound = new ConditionalWeakTable<ConfigEntryBase, Bound>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue,
            ConfigDescription description, ConfigScope scope)
            => Track(file, file.Bind(section, key, defaultValue, description), scope);

        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue,
            string description, ConfigScope scope, AcceptableValueBase acceptable)
            => Track(file, file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptable)), scope);

        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safeValue,
            string description, AcceptableValueBase acceptable)
            => Track(file, file.Bind(section, key, safeValue, new ConfigDescription(description, acceptable)), ConfigScope.Cheat);

        static ConfigEntry<T> Track<T>(ConfigFile file, ConfigEntry<T> entry, ConfigScope scope)
        {
            bound.AddOrUpdate(entry, new Bound { Metadata = new ConfigEntryMetadata(Owner(file), scope), File = file });
            return entry;
        }

        /// <summary>A plug-in's config file is named after its id, as the loader names it.</summary>
        static string Owner(ConfigFile file) => Path.GetFileNameWithoutExtension(file.ConfigFilePath);

        public static bool TryGetMetadata(ConfigEntryBase entry, out ConfigEntryMetadata metadata)
        {
            metadata = default;
            if (entry == null || !bound.TryGetValue(entry, out var item)) return false;
            metadata = item.Metadata;
            return true;
        }

        /// <summary>
        /// The value in force. The host is the server, so its local value is the server's value;
        /// while the product is not active the fallback stands in when asked for.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T fallback, bool fallbackWhileInactive)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            return fallbackWhileInactive && !CyribexAuthority.Decide(productId, scope, false).ProductActive ? fallback : entry.Value;
        }

        public static ConfigAmendResult Amend<T>(ConfigEntry<T> entry, string productId, ConfigScope scope, T value)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (!Writable(entry, productId, scope, out var file)) return new ConfigAmendResult(false);
            entry.Value = value;
            file.Save();
            return new ConfigAmendResult(true);
        }

        /// <summary>
        /// Runs the write for entries the product owns and may change here, then saves their files.
        /// Nothing is written when any entry is refused.
        /// </summary>
        public static ConfigAmendResult AmendBatch(string productId, ConfigEntryBase[] entries, Action write, string reason)
        {
            if (entries == null) throw new ArgumentNullException(nameof(entries));
            if (write == null) throw new ArgumentNullException(nameof(write));
            var files = new List<ConfigFile>();
            foreach (ConfigEntryBase entry in entries)
            {
                if (!bound.TryGetValue(entry, out var item) || !Writable(entry, productId, item.Metadata.Scope, out var file))
                    return new ConfigAmendResult(false);
                if (!files.Contains(file)) files.Add(file);
            }
            write();
            foreach (ConfigFile file in files) file.Save();
            return new ConfigAmendResult(true);
        }

        static bool Writable(ConfigEntryBase entry, string productId, ConfigScope scope, out ConfigFile file)
        {
            file = null;
            if (!bound.TryGetValue(entry, out var item) || item.Metadata.ProductId != productId) return false;
            file = item.File;
            var decision = CyribexAuthority.Decide(productId, scope, true);
            return decision.Allowed && !decision.RequiresServerAmendment;
        }
    }

    /// <summary>Options a product shows but the session may block, and the use of blocked ones.</summary>
    public static class CyribexBlockedOptions
    {
        sealed class Tracked
        {
            internal string Product;
            internal ConfigScope Scope;
        }

        static readonly Dictionary<ConfigEntryBase, Tracked> tracked = new Dictionary<ConfigEntryBase, Tracked>();

        public static void Track(string productId, ConfigEntryBase entry, ConfigScope scope, bool visible)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            tracked[entry] = new Tracked { Product = productId, Scope = scope };
        }

        public static void Untrack(ConfigEntryBase entry)
        {
            if (entry != null) tracked.Remove(entry);
        }

        /// <summary>
        /// Whether the option "Section.Key" may be used now. A refused use is logged when asked to
        /// announce it.
        /// </summary>
        public static bool TryUse(string productId, string optionId, ConfigScope scope, string label, bool announce)
        {
            var entry = tracked.FirstOrDefault(pair => pair.Value.Product == productId
                && pair.Key.Definition.Section + "." + pair.Key.Definition.Key == optionId);
            var decision = CyribexAuthority.Decide(productId, entry.Key != null ? entry.Value.Scope : scope, true);
            bool allowed = decision.Allowed && !decision.RequiresServerAmendment;
            if (!allowed && announce)
                CyribexLog.Source?.LogWarning((label ?? optionId) + " is blocked in this session.");
            return allowed;
        }
    }
}
