/*
 * Binds every Saga setting into a BepInEx ConfigFile, offers typed, scope-aware reads, and keeps
 * preset selector labels in line with the values they stand for. SagaConfig binds one entry per
 * setting in SagaSettings.All while saving is suspended, reconciles preset labels once, then
 * saves. Bind then registers the visible non-Local entries with CyribexBlockedOptions.
 * SagaPresetRuntime listens to the file's SettingChanged and ConfigReloaded events and queues
 * observed changes in a SagaPresetChanges. On each Tick it either resets after a reload or session
 * change, or flushes queued groups through Apply. Its writing flag marks its own writes so the
 * handlers ignore them, and acknowledged holds the last known-good label per group for rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;

namespace ZalraRia.Saga.Runtime
{
    /// <summary>
    /// Built only through Bind, which fills entries once in the constructor; Shutdown empties it.
    /// </summary>
    public sealed class SagaConfig
    {
        /// <summary>
        /// The product id passed to every CyribexBlockedOptions, CyribexConfig and CyribexAuthority
        /// call for Saga entries.
        /// </summary>
        internal const string Product = "com.cyribex.saga";
        private readonly ConfigFile file;
        /// <summary>
        /// Keyed by the setting object. BindSetting uses Add, so a setting listed twice in
        /// SagaSettings.All throws ArgumentException.
        /// </summary>
        private readonly Dictionary<SagaSetting, ConfigEntryBase> entries = new Dictionary<SagaSetting, ConfigEntryBase>();

        private SagaConfig(ConfigFile file)
        {
            this.file = file;
            // Saving is suspended so the many bind calls and label fixes don't each write the
            // file. The finally restores the caller's flag even if a bind throws, and the single
            // Save below then writes once.
            var previousSave = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var setting in SagaSettings.All)
                    BindSetting(setting);
                // Runs only after every setting is bound, because OnLoad reads other entries
                // through entries[setting].
                ReconcilePresetLabels();
            }
            finally { file.SaveOnConfigSet = previousSave; }
            file.Save();
        }

        public static SagaConfig Bind(ConfigFile file, CyribexLog log)
        {
            if (file is null) throw new ArgumentNullException("file");
            if (log is null) throw new ArgumentNullException("log");
            var config = new SagaConfig(file);
            // Only ServerAuthoritative and Cheat entries that are not Hidden are tracked. Local
            // and hidden entries are left out.
            foreach (var entry in config.entries
                .Where(p => p.Key.Scope != SettingScope.Local && !p.Key.Hidden))
                CyribexBlockedOptions.Track(Product, entry.Value, Map(entry.Key.Scope), true);
            // Count skips hidden settings of every scope, so the hidden total is reported
            // separately and no setting is counted twice.
            log.Verbose(
                "Configuration bound: " + Count(SettingScope.Local) + " Local, " +
                Count(SettingScope.ServerAuthoritative) + " ServerAuthoritative, " +
                Count(SettingScope.Cheat) + " Cheat, " +
                SagaSettings.All.Count(s => s.Hidden) + " hidden.");
            return config;
        }

        /// <summary>
        /// A one-to-one translation; any other SettingScope value throws.
        /// </summary>
        public static ConfigScope Map(SettingScope scope) => scope switch
        {
            SettingScope.Local => ConfigScope.Local,
            SettingScope.ServerAuthoritative => ConfigScope.ServerAuthoritative,
            SettingScope.Cheat => ConfigScope.Cheat,
            _ => throw new ArgumentException("Unknown scope.", "scope"),
        };

        /// <summary>
        /// A null setting throws ArgumentNullException. A setting this instance did not bind, or
        /// any setting after Shutdown cleared entries, throws ArgumentException.
        /// </summary>
        public ConfigEntryBase Entry(SagaSetting setting)
        {
            ConfigEntryBase entry;
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException("setting"), out entry))
                throw new ArgumentException("Not a Saga setting.", "setting");
            return entry;
        }

        /// <summary>
        /// Linear scan by reference, because SettingChanged hands back the entry object itself
        /// rather than a key.
        /// </summary>
        internal bool TryMatch(ConfigEntryBase entry, out SagaSetting setting)
        {
            foreach (var pair in entries)
            {
                if (ReferenceEquals(pair.Value, entry))
                {
                    setting = pair.Key;
                    return true;
                }
            }
            setting = null;
            return false;
        }

        /// <summary>
        /// Dispatches on the closed generic type so the matching Get&lt;T&gt; overload runs. A
        /// value type outside these nine throws.
        /// </summary>
        public object GetBoxed(SagaSetting setting)
        {
            if (setting is SagaSetting<bool> b) return Get(b);
            if (setting is SagaSetting<float> f) return Get(f);
            if (setting is SagaSetting<int> i) return Get(i);
            if (setting is SagaSetting<string> s) return Get(s);
            if (setting is SagaSetting<SkillGainNotices> g) return Get(g);
            if (setting is SagaSetting<PowerDisplayMode> d) return Get(d);
            if (setting is SagaSetting<PowerWheelPad> p) return Get(p);
            if (setting is SagaSetting<SagaPreset> preset) return Get(preset);
            if (setting is SagaSetting<Resistance> r) return Get(r);
            throw new ArgumentException("Unsupported Saga setting " + setting.Id);
        }

        /// <summary>
        /// The cast succeeds only if PowerWheelKey went through the shortcut branch of BindSetting;
        /// otherwise it throws InvalidCastException.
        /// </summary>
        public ConfigEntry<KeyboardShortcut> WheelKey =>
            (ConfigEntry<KeyboardShortcut>)Entry(SagaSettings.Powers.PowerWheelKey);

        public T Get<T>(SagaSetting<T> setting)
        {
            // Shortcut entries hold a KeyboardShortcut rather than T, so the value is read as text
            // and cast through object. In BindSetting only string settings take the shortcut
            // branch.
            if (setting.IsShortcut) return setting.Normalize((T)(object)ShortcutText(setting));
            var entry = (ConfigEntry<T>)Entry(setting);
            // ServerAuthoritative reads via CyribexConfig.Effective with the setting's Default,
            // and Cheat via SagaCheats.Effective with the lock state. Local uses the stored value.
            // The Cheat branch returns without Normalize.
            switch (setting.Scope)
            {
                case SettingScope.ServerAuthoritative:
                    return setting.Normalize(CyribexConfig.Effective(entry, Product,
                        ConfigScope.ServerAuthoritative, setting.Default, true));
                case SettingScope.Cheat:
                    return SagaCheats.Effective(setting, CheatLocked(), entry.Value);
                default:
                    return setting.Normalize(entry.Value);
            }
        }

        /// <summary>
        /// The enable flag is read straight from its entry, while the level goes through Get and
        /// its cheat handling.
        /// </summary>
        public int? MasteryOverride => SagaCheats.MasteryOverride(
            CheatLocked(),
            ((ConfigEntry<bool>)Entry(SagaSettings.Cheats.MasteryOverride)).Value,
            Get(SagaSettings.Cheats.MasteryOverrideLevel));

        /// <summary>
        /// A null or non-Cheat setting throws. Otherwise CyribexBlockedOptions decides by the
        /// cheat's Id whether it may be used.
        /// </summary>
        public bool TryUseCheat(SagaSetting cheat, string label = null)
        {
            if (cheat is null || cheat.Scope != SettingScope.Cheat)
                throw new ArgumentException("Expected a Saga cheat.", "cheat");
            return CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label, true);
        }

        /// <summary>
        /// After this, entries is empty, so Entry, Get and everything built on them throw for any
        /// setting.
        /// </summary>
        public void Shutdown()
        {
            foreach (var entry in entries.Values)
                CyribexBlockedOptions.Untrack(entry);
            entries.Clear();
        }

        /// <summary>
        /// Cheats count as locked when the authority decision for the Cheat scope comes from the
        /// server.
        /// </summary>
        private static bool CheatLocked() =>
            CyribexAuthority.Decide(Product, ConfigScope.Cheat, true).Source == ConfigValueSource.Server;

        /// <summary>
        /// Picks the bind call by value type. Only int and float get a range validator built from
        /// Minimum and Maximum.
        /// </summary>
        private void BindSetting(SagaSetting setting)
        {
            ConfigEntryBase entry;
            switch (setting)
            {
                case SagaSetting<bool> b: entry = Bind(b, null); break;
                // Minimum and Maximum hold the setting's own value type boxed, so the casts only
                // unbox them.
                case SagaSetting<int> n: entry = Bind(n, new AcceptableValueRange<int>((int)n.Minimum, (int)n.Maximum)); break;
                case SagaSetting<float> x: entry = Bind(x, new AcceptableValueRange<float>((float)x.Minimum, (float)x.Maximum)); break;
                // The when guard must stay ahead of the plain string case, or shortcut strings
                // would bind as plain strings. The entry defaults to KeyboardShortcut.Empty, not
                // the setting's Default.
                case SagaSetting<string> s when s.IsShortcut:
                    entry = CyribexConfig.Bind(file, s.Section, s.Key, KeyboardShortcut.Empty,
                        Describe(s, null), Map(s.Scope));
                    break;
                case SagaSetting<string> s: entry = Bind(s, null); break;
                case SagaSetting<SkillGainNotices> v: entry = Bind(v, null); break;
                case SagaSetting<PowerDisplayMode> d: entry = Bind(d, null); break;
                case SagaSetting<PowerWheelPad> p: entry = Bind(p, null); break;
                case SagaSetting<SagaPreset> m: entry = Bind(m, null); break;
                case SagaSetting<Resistance> r: entry = Bind(r, null); break;
                default: throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");
            }
            entries.Add(setting, entry);
        }

        /// <summary>
        /// Settings are matched by reference. The dependency lambdas call Get each time they run,
        /// so they reflect current values rather than values at bind time.
        /// </summary>
        private ConfigDescription Describe(SagaSetting setting, AcceptableValueBase acceptable)
        {
            ConfigDependency dependency = null;
            if (ReferenceEquals(setting, SagaSettings.Powers.MaxAttunedPowers) ||
                ReferenceEquals(setting, SagaSettings.Powers.KillCreditRange) ||
                ReferenceEquals(setting, SagaSettings.Powers.BlockPowerActivation) ||
                ReferenceEquals(setting, SagaSettings.Powers.ShowLockedFeatures) ||
                ReferenceEquals(setting, SagaSettings.Powers.ActivateAllAttuned) ||
                ReferenceEquals(setting, SagaSettings.Powers.PowerWheelKey) ||
                ReferenceEquals(setting, SagaSettings.Powers.PowerWheelGamepad) ||
                ReferenceEquals(setting, SagaSettings.Powers.PowerStrength))
                dependency = new ConfigDependency(
                    () => Get(SagaSettings.General.Enabled) && Get(SagaSettings.General.PowersEnabled),
                    () => "Requires General: Enabled and Powers Enabled.",
                    null);
            else if (ReferenceEquals(setting, SagaSettings.Sneak.SpeedAt100) ||
                     ReferenceEquals(setting, SagaSettings.Sneak.VisibilitySkillFactor))
                dependency = new ConfigDependency(
                    () => Get(SagaSettings.General.Enabled) && Get(SagaSettings.General.SneakEnabled),
                    () => "Requires General: Enabled and Sneak Enabled.",
                    null);
            // The tags array stays empty when no dependency applies.
            return new ConfigDescription(setting.Description, acceptable,
                dependency == null ? Array.Empty<object>() : new object[] { dependency });
        }

        /// <summary>
        /// Cheat wins over Hidden: cheat entries bind with Safe as the default and their plain
        /// description. Only the last path goes through Describe, so hidden and cheat entries carry
        /// no dependency.
        /// </summary>
        private ConfigEntry<T> Bind<T>(SagaSetting<T> setting, AcceptableValueBase acceptable)
        {
            if (setting.Scope == SettingScope.Cheat)
                return CyribexConfig.BindCheat(file, setting.Section, setting.Key, setting.Safe, setting.Description, acceptable);
            if (setting.Hidden)
                return CyribexConfig.BindHidden(file, setting.Section, setting.Key, setting.Default,
                    setting.Description, Map(setting.Scope), acceptable);
            return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default,
                Describe(setting, acceptable), Map(setting.Scope));
        }

        private string ShortcutText(SagaSetting setting)
        {
            var value = ((ConfigEntry<KeyboardShortcut>)Entry(setting)).Value;
            // A shortcut with no main key reads as an empty string instead of its serialized form.
            return value.MainKey == UnityEngine.KeyCode.None ? "" : value.Serialize();
        }

        /// <summary>
        /// Used only for the bind log.
        /// </summary>
        private static int Count(SettingScope scope) => SagaSettings.All.Count(s => s.Scope == scope && !s.Hidden);

        /// <summary>
        /// For each preset group, OnLoad gets the stored label and a reader of current values. A
        /// different result replaces the label in memory, and the constructor's Save persists it.
        /// </summary>
        private void ReconcilePresetLabels()
        {
            foreach (var group in SagaPresets.Groups)
            {
                var selector = (ConfigEntry<SagaPreset>)Entry(group.Selector);
                var reconciled = group.OnLoad(selector.Value, setting => entries[setting].BoxedValue);
                if (reconciled != selector.Value)
                    selector.Value = reconciled;
            }
        }
    }

    /// <summary>
    /// Remember runs before the event subscriptions so the first Tick doesn't mistake the starting
    /// session for a change.
    /// </summary>
    internal sealed class SagaPresetRuntime : IDisposable
    {
        private readonly ConfigFile file;
        private readonly SagaConfig config;
        private readonly CyribexLog log;
        /// <summary>
        /// True while this class sets entries itself, so Changed and Reloaded ignore the events its
        /// own writes raise.
        /// </summary>
        private bool writing;
        /// <summary>
        /// Set by Reloaded and consumed by the next Tick.
        /// </summary>
        private bool reloaded;
        /// <summary>
        /// -1, together with SessionRole.Starting, marks a plugin that isn't ready yet.
        /// </summary>
        private long generation;
        private SessionRole role;
        private readonly SagaPresetChanges pending = new SagaPresetChanges();
        /// <summary>
        /// The last label applied or reconciled per group; Restore falls back to it when a batch
        /// fails.
        /// </summary>
        private readonly Dictionary<SagaPresetGroup, SagaPreset> acknowledged = new Dictionary<SagaPresetGroup, SagaPreset>();

        internal SagaPresetRuntime(ConfigFile file, SagaConfig config, CyribexLog log)
        {
            this.file = file ?? throw new ArgumentNullException("file");
            this.config = config ?? throw new ArgumentNullException("config");
            this.log = log ?? throw new ArgumentNullException("log");
            Remember();
            if (SagaPresets.Retired.Length != 0)
                log.Info("Saga retains but ignores obsolete configuration keys: " +
                    string.Join(", ", SagaPresets.Retired) + ".");
            ReconcileLabels();
            file.SettingChanged += Changed;
            file.ConfigReloaded += Reloaded;
        }

        /// <summary>
        /// True only when the plugin is ready and this session is a Client. It steers Observe,
        /// Flush and CanWrite.
        /// </summary>
        private bool Remote => Cyribex.Crucible.Plugin.IsReady && Cyribex.Crucible.Plugin.Session.Role == SessionRole.Client;
        private object Read(SagaSetting setting) => config.Entry(setting).BoxedValue;

        private void Remember()
        {
            generation = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Generation : -1;
            role = Cyribex.Crucible.Plugin.IsReady ? Cyribex.Crucible.Plugin.Session.Role : SessionRole.Starting;
        }

        private void Changed(object sender, SettingChangedEventArgs args)
        {
            SagaSetting setting;
            // Skips its own writes, null args and entries that don't belong to this config.
            if (!writing && args?.ChangedSetting != null && config.TryMatch(args.ChangedSetting, out setting))
                pending.Observe(setting, Remote);
        }

        private void Reloaded(object sender, EventArgs args)
        {
            // Pending changes are dropped because reloaded values replace them; Tick then
            // reconciles labels.
            if (!writing) { pending.Clear(); reloaded = true; }
        }

        internal void Tick()
        {
            var previousGeneration = generation;
            var previousRole = role;
            Remember();
            // A reload, a new session generation or a role change (e.g. Starting to Client)
            // discards pending changes and re-reconciles labels instead of flushing. A flush waits
            // for a tick with no such change.
            if (reloaded || previousGeneration != generation || previousRole != role)
            {
                pending.Clear();
                reloaded = false;
                ReconcileLabels();
                return;
            }
            // Flush failures arrive as an AggregateException and each inner message is logged as a
            // warning. Other exception types propagate.
            try { pending.Flush(Remote, Read, Apply); } catch (AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions) log.Warning(inner.Message);
            }
        }

        private void Apply(SagaPresetGroup group, IReadOnlyDictionary<SagaSetting, object> values)
        {
            // object.Equals compares boxed values by value, so a group whose values already hold
            // is only acknowledged and nothing is written.
            if (values.All(pair => Equals(Read(pair.Key), pair.Value)))
            {
                acknowledged[group] = (SagaPreset)values[group.Selector];
                return;
            }

            var entries = values.Keys.Select(config.Entry).ToArray();
            ConfigAmendResult result;
            try
            {
                // AmendBatch receives Write as its callback. Whether the batch really applies is
                // read from result.Applied.
                result = CyribexConfig.AmendBatch(SagaConfig.Product, entries, () => Write(values), "Saga");
            }
            catch (Exception exception)
            {
                // Before rethrowing, the selector is rolled back to the last acknowledged label so
                // it doesn't claim a preset that wasn't applied.
                Restore(group);
                throw new InvalidOperationException(
                    "Preset was not applied: " + group.Selector.Id + ". " +
                    exception.Message, exception);
            }
            if (!result.Applied)
            {
                Restore(group);
                throw new InvalidOperationException("Preset was not applied: " + group.Selector.Id + ".");
            }
            // values must contain the group's Selector, whose value is cast to SagaPreset.
            acknowledged[group] = (SagaPreset)values[group.Selector];
        }

        private void ReconcileLabels()
        {
            foreach (var group in SagaPresets.Groups)
            {
                // Groups CanWrite refuses for the current role keep their label and their
                // acknowledged entry unchanged.
                if (!SagaPresets.CanWrite(group, Remote)) continue;
                var selector = (ConfigEntry<SagaPreset>)config.Entry(group.Selector);
                var reconciled = group.OnLoad(selector.Value, Read);
                if (reconciled != selector.Value)
                    Write(new Dictionary<SagaSetting, object> { [group.Selector] = reconciled });
                // Acknowledged even when no write was needed, so Restore has a baseline.
                acknowledged[group] = reconciled;
            }
        }

        private void Restore(SagaPresetGroup group)
        {
            // A group never acknowledged falls back to SagaPreset.CyriBexDefault. The result is then
            // passed through OnLoad so the label agrees with the current values.
            var restored = acknowledged.TryGetValue(group, out var value) ? value : SagaPreset.CyriBexDefault;
            var mapped = group.OnLoad(restored, Read);
            // Write already rolled back its own changes if it failed. The fallback sets only the
            // selector in memory, with saving off and writing set so Changed ignores it.
            try
            {
                Write(new Dictionary<SagaSetting, object> { [group.Selector] = mapped });
                acknowledged[group] = mapped;
            }
            catch (Exception exception)
            {
                var previous = file.SaveOnConfigSet;
                writing = true;
                file.SaveOnConfigSet = false;
                try
                {
                    config.Entry(group.Selector).BoxedValue = mapped;
                    acknowledged[group] = mapped;
                }
                finally { file.SaveOnConfigSet = previous; writing = false; }
                log.Warning("Preset selector restored in memory but could not be saved: " +
                    group.Selector.Id + ". " + exception.Message);
            }
        }

        /// <summary>
        /// Snapshots previous values, then sets every change with saving off and events ignored,
        /// and persists just these entries via PresetPersistence.Save.
        /// </summary>
        private void Write(IReadOnlyDictionary<SagaSetting, object> changes)
        {
            var entries = changes.Keys.Select(config.Entry).ToArray();
            var previous = entries.ToDictionary(entry => entry, entry => entry.BoxedValue);
            var previousSave = file.SaveOnConfigSet;
            writing = true;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var change in changes)
                    config.Entry(change.Key).BoxedValue = change.Value;
                PresetPersistence.Save(entries);
            }
            catch
            {
                // Any failure restores every snapshot before rethrowing. This runs while writing
                // is still true, so the rollback events are ignored too.
                foreach (var item in previous) item.Key.BoxedValue = item.Value;
                throw;
            }
            finally { file.SaveOnConfigSet = previousSave; writing = false; }
        }

        /// <summary>
        /// Detaches both handlers and drops pending changes. The SagaConfig entries stay bound.
        /// </summary>
        public void Dispose()
        {
            file.SettingChanged -= Changed;
            file.ConfigReloaded -= Reloaded;
            pending.Clear();
        }
    }
}
