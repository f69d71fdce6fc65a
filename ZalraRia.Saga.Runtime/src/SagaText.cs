/*
 * Loads Saga's translations and resolves text through them. Initialize reads one embedded JSON
 * file per supported language and registers the set; until then, Text and Format return the key
 * itself. Packet and Resolve carry a key with its arguments as one encoded string and turn it back
 * into localized text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Conversion;

namespace ZalraRia.Saga.Runtime;

public static class SagaText
{
	private static CyribexTranslations catalog;
	public static ProductTranslations Catalog { get; private set; }

	public static void Initialize(ManualLogSource log)
	{
		var languages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var assembly = typeof(SagaText).Assembly;

		foreach (var lang in CyribexLanguages.Supported)
		{
			// The resource is named Saga.localization.<lang>.json; a missing language stops
			// initialization with an exception.
			using var stream = assembly.GetManifestResourceStream("Saga.localization." + lang + ".json") ?? throw new InvalidOperationException("Missing Saga language " + lang);
			using var reader = new StreamReader(stream);
			languages.Add(lang, reader.ReadToEnd());
		}

		Catalog = new ProductTranslations("saga", languages);
		catalog = CyribexTranslations.Register(new BepInPlugin(Plugin.Guid, Plugin.Name, Plugin.Version), Catalog, null, log);
	}

	public static string Text(string key) => catalog?.Text(key) ?? key;
	public static string Language => catalog?.Language ?? "English";
	public static string Format(string key, params object[] args) => catalog?.Format(key, args) ?? key;

	public static string Packet(string key, params object[] args)
		=> CalloutText.Encode(key, args.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").ToArray());

	public static string Resolve(string text)
	{
		// Text that starts with the encoded prefix but fails to decode yields an empty string, and
		// any other text passes through unchanged. Decoded arguments are localized by the game
		// before formatting.
		if (!CalloutText.TryDecode(text, out var key, out var args))
			return text.StartsWith(CalloutText.Prefix, StringComparison.Ordinal) ? "" : text;
		return Format(key, args.Select(value => (object)(global::Localization.instance?.Localize(value) ?? value)).ToArray());
	}

	public static void Tick() => catalog?.Update();
	public static void Shutdown()
	{
		catalog?.Dispose();
		catalog = null;
	}
}
