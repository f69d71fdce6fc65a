/*
 * Maps settings requested by section and key onto Saga's own settings, each wrapped in a
 * NativeSetting that reads the value again on every access rather than storing it. Five feature
 * "Enabled" keys are answered by NativeSaga.Active for their group. Other keys resolve to a
 * SagaSetting named "section.key". YAML file sets and embedded YAML text are passed on to
 * NativeSaga.Data.
 */
namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using System;
    using System.Globalization;
    using ZalraRia.Saga.Config;
    using BepInEx;
    using BepInEx.Configuration;

    /// <summary>A setting of the Defense, gathering and death code, read from Saga's settings.</summary>
    public sealed class NativeSetting<T> {
        private readonly Func<T> read;
        internal NativeSetting(Func<T> read) => this.read = read;
        /// <summary>
        /// Calls the delegate on each read, so a later change in Saga's settings shows up without
        /// binding again.
        /// </summary>
        public T Value => this.read();
    }

    /// <summary>Binds those settings by section and key to Saga's settings, and adds YAML families to NativeData.</summary>
    public sealed class NativeConfiguration {
        public NativeSetting<T> Bind<T>(string section, string key, T value, string description, bool synced = true, AcceptableValueBase acceptableValues = null) {
            string grouped = key == "Defense Enabled" ? "defense" : key == "Woodcutting Enabled" ? "woodcutting" : key == "Pickaxes Enabled" ? "mining" : key == "Foraging Enabled" ? "foraging" : key == "Fishing Enabled" ? "fishing" : null;
            // The cast through object only works when T is the exact type NativeSaga.Active
            // returns; any other T throws on read.
            if (grouped != null) return new NativeSetting<T>(() => (T)(object)NativeSaga.Active(grouped));
            if (section == "6 - Death") section = SagaSettings.Progression.Section;
            // A key with no matching Saga setting fails here, at bind time, not on first read.
            SagaSetting setting = SagaSettings.Find(section + "." + key) ?? throw new InvalidOperationException("Unmapped reference setting: " + section + " / " + key);
            // The boxed value is converted to T with the invariant culture, for example a stored
            // double read as a float.
            return new NativeSetting<T>(() => (T)Convert.ChangeType(Plugin.Settings.GetBoxed(setting), typeof(T), CultureInfo.InvariantCulture));
        }
        public void AddYaml(YamlFileSet set) => NativeSaga.Data.Add(set);
        public static string EmbeddedResource(System.Reflection.Assembly assembly, string name) { using (System.IO.Stream stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("Missing YAML resource " + name)) using (System.IO.StreamReader reader = new System.IO.StreamReader(stream)) return reader.ReadToEnd(); }
    }
    /// <summary>
    /// Gives an inclusive range from 0 to max.
    /// </summary>
    public static class Settings { public static AcceptableValueRange<float> UpTo(float max) => new AcceptableValueRange<float>(0, max); }
    public sealed class YamlFileSet {
        public readonly string Pattern, SyncKey;
        public readonly Func<YamlConfig.YamlModel> Create;
        public readonly Action<YamlConfig.YamlModel> Apply;
        public string DefaultContent = "";
        public YamlFileSet(string pattern, string key, Func<YamlConfig.YamlModel> create, Action<YamlConfig.YamlModel> apply) { Pattern = pattern; SyncKey = key; Create = create; Apply = apply; }
    }
}
