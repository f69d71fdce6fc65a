// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. A product's texts per language, read from the JSON texts it ships.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        /// <summary>The languages every product must ship a catalog for.</summary>
        public static IReadOnlyList<string> Supported { get; } = Array.AsReadOnly(new[] { "English" });
    }

    /// <summary>A product's catalog: for each language a JSON object of key to text.</summary>
    public sealed class ProductTranslations
    {
        static long revisions;
        readonly Dictionary<string, Dictionary<string, string>> languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ProductTranslations(string product, IReadOnlyDictionary<string, string> json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            foreach (var language in json)
            {
                var texts = new Dictionary<string, string>(StringComparer.Ordinal);
                using (JsonDocument document = JsonDocument.Parse(language.Value))
                {
                    if (document.RootElement.ValueKind != JsonValueKind.Object)
                        throw new FormatException(product + " " + language.Key + ": the catalog must be a JSON object.");
                    foreach (JsonProperty text in document.RootElement.EnumerateObject())
                    {
                        if (text.Value.ValueKind != JsonValueKind.String)
                            throw new FormatException(product + " " + language.Key + ": " + text.Name + " is not a text.");
                        texts[text.Name] = text.Value.GetString();
                    }
                }
                languages[language.Key] = texts;
            }
            if (!languages.ContainsKey(Fallback)) throw new ArgumentException(product + ": the " + Fallback + " catalog is missing.");
            Revision = Interlocked.Increment(ref revisions);
        }

        internal const string Fallback = "English";
        /// <summary>Different for every catalog made, so a new catalog is seen as a change.</summary>
        public long Revision { get; }

        public bool ContainsKey(string key) => key != null && languages[Fallback].ContainsKey(key);

        internal bool TryGet(string language, string key, out string text)
        {
            text = null;
            if (key == null) return false;
            return languages.TryGetValue(language ?? Fallback, out var texts) && texts.TryGetValue(key, out text)
                || languages[Fallback].TryGetValue(key, out text);
        }
    }

    /// <summary>A product's registered catalog, read in the player's language.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        static readonly Dictionary<string, CyribexTranslations> registered = new Dictionary<string, CyribexTranslations>(StringComparer.Ordinal);
        readonly Func<string> language;
        readonly ManualLogSource log;
        readonly HashSet<string> missing = new HashSet<string>(StringComparer.Ordinal);

        CyribexTranslations(BepInPlugin plugin, ProductTranslations catalog, Func<string> language, ManualLogSource log)
        {
            Plugin = plugin;
            Catalog = catalog;
            this.language = language ?? (() => ProductTranslations.Fallback);
            this.log = log;
            Language = this.language() ?? ProductTranslations.Fallback;
        }

        public BepInPlugin Plugin { get; }
        public ProductTranslations Catalog { get; }
        public string Language { get; private set; }

        /// <summary>
        /// One catalog per plug-in. Without a language source the catalog is read in the fallback
        /// language.
        /// </summary>
        public static CyribexTranslations Register(BepInPlugin plugin, ProductTranslations catalog, Func<string> language, ManualLogSource log)
        {
            if (plugin == null) throw new ArgumentNullException(nameof(plugin));
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            if (registered.ContainsKey(plugin.GUID)) throw new InvalidOperationException("Translations already registered: " + plugin.GUID);
            var translations = new CyribexTranslations(plugin, catalog, language, log);
            registered.Add(plugin.GUID, translations);
            return translations;
        }

        /// <summary>A key the catalog lacks reads as the key itself and is logged once.</summary>
        public string Text(string key)
        {
            if (Catalog.TryGet(Language, key, out string text)) return text;
            if (key != null && missing.Add(key)) log?.LogWarning(Plugin.GUID + ": no text for " + key);
            return key;
        }

        public string Format(string key, params object[] args)
        {
            string text = Text(key);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, args ?? Array.Empty<object>());
            }
            catch (FormatException)
            {
                log?.LogWarning(Plugin.GUID + ": text " + key + " does not take its arguments.");
                return text;
            }
        }

        /// <summary>Follows a change of the player's language.</summary>
        public void Update() => Language = language() ?? ProductTranslations.Fallback;

        public void Dispose()
        {
            if (registered.TryGetValue(Plugin.GUID, out var current) && current == this) registered.Remove(Plugin.GUID);
        }
    }
}
