/*
 * Exposes four source configurations as Cyribex conversion sources, and carries imported
 * per-character discovery keys across when a character loads. Initialize registers one converter
 * per entry in identities. Each Preview call reads the source cfg and its YAML, maps known
 * settings through SagaImportRules, and pairs the result with an ImportSnapshot in a weak table.
 * Apply looks that snapshot up, stages YAML beside its destinations, writes config through
 * ImportTarget inside a Cyribex amend batch, then swaps the YAML in and records the source as
 * imported. Before each write, Admission rechecks thread, session, lifecycle and SHA-256
 * fingerprints of source and target files, and partial writes are rolled back on failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Conversion;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Integration;
using HarmonyLib;

namespace ZalraRia.Saga.Runtime
{
    /// <summary>
    /// Registers Saga Friction as a self-describing Cyribex converter and preserves
    /// character-owned knowledge when an imported profile loads.
    /// </summary>
    public static class SagaConverter
    {
        /// <summary>
        /// Set by Initialize and cleared by Shutdown; CheckOwner refuses all work while it is
        /// false.
        /// </summary>
        private static bool active;
        /// <summary>
        /// Managed thread id of the Initialize caller; CheckOwner rejects previews, applies and
        /// admissions from any other thread.
        /// </summary>
        private static int thread;
        private static ConfigFile config;
        /// <summary>
        /// Registration handles returned by CyribexConversion.Register; Shutdown disposes and
        /// clears them.
        /// </summary>
        private static readonly List<IDisposable> leases = new List<IDisposable>();
        /// <summary>
        /// Maps each source name to its SourceOverlap identity, which is also the base name of that
        /// source's cfg file in the config folder.
        /// </summary>
        private static readonly Dictionary<string, string> identities = new Dictionary<string, string>
        {
            { "ProgressivePowers", SourceOverlap.Powers },
            { "SNEAKer", SourceOverlap.Sneaker },
            { "SecondaryAttacks", SourceOverlap.Secondary },
            { "GrindstoneSkills", SourceOverlap.Grindstone }
        };
        /// <summary>
        /// Ties each preview to its admission snapshot without keeping the preview alive; Apply
        /// rejects any preview object missing here, so only previews built by Preview can be
        /// applied.
        /// </summary>
        private static readonly ConditionalWeakTable<SagaImportPreview, ImportSnapshot> snapshots =
            new ConditionalWeakTable<SagaImportPreview, ImportSnapshot>();
        /// <summary>
        /// Incremented by both Initialize and Shutdown; a snapshot records the value at creation
        /// and Admission rejects it once the value moves, so a restart voids every outstanding
        /// preview.
        /// </summary>
        private static long lifecycle;

        /// <summary>
        /// Admission state captured when a preview is built. Field initializers run before the
        /// constructor body, so owner config, session generation, lifecycle and role are read from
        /// static and session state at that moment.
        /// </summary>
        private sealed class ImportSnapshot
        {
            internal readonly string Source;
            internal readonly string SourceHash;
            /// <summary>
            /// Not readonly because every write this code makes to target files or config refreshes
            /// it, so later Unchanged checks treat only outside edits as changes.
            /// </summary>
            internal string TargetHash;
            /// <summary>
            /// Set once an import finishes or leaves writes behind; Admission then refuses the
            /// snapshot, making each preview single-use.
            /// </summary>
            internal bool Consumed;
            internal readonly ConfigFile Owner = config;
            internal readonly long Generation = Cyribex.Crucible.Plugin.Session.Generation;
            internal readonly long Lifecycle = SagaConverter.lifecycle;
            internal readonly SessionRole Role = Cyribex.Crucible.Plugin.Session.Role;

            internal ImportSnapshot(string source)
            {
                Source = source;
                // Covers every possible source path, absent ones included, so a companion file
                // appearing later also counts as a change.
                SourceHash = FilesHash(SourcePaths(source));
                // Source is assigned first because TargetHash reads it to choose the destination
                // files.
                TargetHash = TargetHash(this);
            }
        }

        /// <summary>Registers one converter per supported source.</summary>
        public static void Initialize(ConfigFile target)
        {
            // Starts a new lifecycle and pins CheckOwner to the calling thread; previews created
            // before this call stop being admissible.
            config = target;
            active = true;
            lifecycle++;
            thread = Thread.CurrentThread.ManagedThreadId;
            foreach (string source in identities.Keys)
            {
                // Each id is saga. plus the lowercased source, e.g. saga.sneaker; availability is
                // whether the source cfg exists. foreach binds source afresh per iteration, so
                // each lambda sees its own source.
                leases.Add(CyribexConversion.Register(new ConversionRegistration(
                    "saga." + source.ToLowerInvariant(), "com.cyribex.saga", identities[source], source,
                    () => File.Exists(Path.Combine(Paths.ConfigPath, identities[source] + ".cfg")),
                    () => Preview(source),
                    (raw, choices, confirmed) => Apply(source, raw, choices, confirmed))));
            }
        }

        /// <summary>
        /// Loads one source file and records its full path and text in preview.Sources, so
        /// Unchanged can later compare disk contents verbatim. A missing file yields an empty
        /// string and is not recorded; a file over 1 MiB (1048576 bytes) is refused before reading.
        /// </summary>
        private static string Read(SagaImportPreview preview, string path)
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists) return "";
            if (file.Length > 1048576L) throw new InvalidDataException(SagaText.Text("import_source_large"));
            string text = File.ReadAllText(file.FullName);
            preview.Sources.Add(file.FullName, text);
            return text;
        }

        private static SagaImportPreview Preview(string source)
        {
            CheckOwner();
            // Taken before any reading, so the hashes reflect disk state at the start and the
            // final Unchanged call catches edits made while this method ran.
            ImportSnapshot admission = new ImportSnapshot(source);
            SagaImportPreview preview = new SagaImportPreview { Source = source };
            string path = Path.Combine(Paths.ConfigPath, identities[source] + ".cfg");
            IReadOnlyList<KeyValuePair<string, string>> entries = CfgText.Read(Read(preview, path), source);
            List<ConversionRule> rules = new List<ConversionRule>();
            List<KeyValuePair<string, string>> current = new List<KeyValuePair<string, string>>();
            List<string> warnings = new List<string>();
            Dictionary<string, string> yaml = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> entry in entries)
            {
                // Keys carry the source name and a dot as prefix; stripping it and splitting at
                // the last dot gives section and setting, e.g. SNEAKer.General.Walk Speed becomes
                // General and Walk Speed, while A.B.C gives section A.B. A remainder without any
                // dot is dropped entirely.
                string key = entry.Key.Substring(source.Length + 1);
                int split = key.LastIndexOf('.');
                if (split < 0) continue;
                string section = key.Substring(0, split);
                string setting = key.Substring(split + 1);
                SagaSetting translation = SagaImportRules.Target(source, section, setting);
                // Settings without a translation rule pass through unchanged and get no
                // ConversionRule.
                if (translation == null) { current.Add(entry); continue; }
                // Numeric rules show their bounds through the import_range text in invariant
                // culture; otherwise the allowed choices are listed comma-joined.
                string range = translation.Minimum != null
                    ? SagaText.Format("import_range",
                        Convert.ToString(translation.Minimum, CultureInfo.InvariantCulture),
                        Convert.ToString(translation.Maximum, CultureInfo.InvariantCulture))
                    : String.Join(",", translation.Choices);
                rules.Add(new ConversionRule(entry.Key, translation.Id,
                    translation.ValueType.Name,
                    range, false, false));
                // The converter receives normalized values; the local player's crouch speed is
                // supplied when a player exists, with 2 as the fallback before one is loaded.
                current.Add(new KeyValuePair<string, string>(entry.Key,
                    SagaImportRules.Normalize(source, translation, entry.Value,
                        Player.m_localPlayer?.m_crouchSpeed ?? 2f)));
            }

            // Grindstone data sits in sibling GrindstoneSkills.<family>.yml files; each one
            // present is read and keyed by the Saga data file name for that family.
            if (source == "GrindstoneSkills")
                foreach (DataFamily family in new[] { DataFamily.Icons, DataFamily.Language, DataFamily.Walkthrough,
                    DataFamily.LearningPoints })
                {
                    string file = Path.Combine(Paths.ConfigPath, "GrindstoneSkills."
                        + family.ToString() + ".yml");
                    if (File.Exists(file)) yaml.Add(SagaDataFiles.BaseName(family), Read(preview, file));
                }
            if (source == "ProgressivePowers")
            {
                Tuple<string, DataFamily, string>[] definitions =
                {
                    Tuple.Create("Levels.yaml", DataFamily.PowerLevels, "Level Requirements"),
                    Tuple.Create("Powers.yaml", DataFamily.Powers, "Advanced Powers")
                };
                for (int i = 0; i < definitions.Length; i++)
                {
                    // Companion YAML files win; otherwise the definition embedded in the config is used.
                    Tuple<string, DataFamily, string> pair = definitions[i];
                    string companion = Path.Combine(Paths.ConfigPath, "ProgressivePowers", pair.Item1);
                    // The embedded fallback is the entry at <source>.General.<label>;
                    // FirstOrDefault yields a null Value when absent, which the next check skips.
                    string definition = File.Exists(companion) ? Read(preview, companion) :
                        entries.FirstOrDefault(p => p.Key == source + ".General." + pair.Item3).Value;
                    // Embedded text stores line breaks as literal backslash sequences; the
                    // backslash-r-backslash-n pair is replaced before backslash-n so it becomes
                    // one newline instead of leaving a stray backslash-r.
                    if (!String.IsNullOrEmpty(definition))
                        yaml.Add(SagaDataFiles.BaseName(pair.Item2),
                            definition.Replace("\\r\\n", "\n").Replace("\\n", "\n"));
                }
                // Added for this source whether or not any definition was found.
                warnings.Add(SagaText.Text("import_unsupported_powers"));
            }
            // Raised only when some entry ending in .Enable Exp Multiplier has exactly the value
            // On.
            if (source == "SNEAKer" && entries.Any(p => p.Key.EndsWith(".Enable Exp Multiplier") && p.Value == "On"))
                warnings.Add(SagaText.Text("import_sneak_larder"));

            // Every collected YAML text is validated against its data family before the preview is
            // returned; Classify returning null makes .Value throw, and any errors are joined with
            // semicolons into one exception.
            foreach (KeyValuePair<string, string> value in yaml)
            {
                DataFamily? family = SagaDataFiles.Classify(value.Key);
                IReadOnlyList<string> dataErrors = Adopted.Grindstone.NativeSaga.Data.ValidateImport(family.Value, value.Value);
                if (dataErrors.Count > 0) throw new InvalidDataException(String.Join("; ", dataErrors));
            }
            preview.Converter = new ConfigConverter(new ConversionMapping(1, source, 0, rules));
            // The converter's preview of current becomes the config change set that Apply later
            // commits.
            preview.Config = preview.Converter.Preview(current);
            preview.Yaml = new ReadOnlyDictionary<string, string>(yaml);
            preview.Warnings = warnings.AsReadOnly();
            // Fails the preview if any source, target or recorded text changed since the snapshot
            // was taken.
            Unchanged(preview, admission);
            snapshots.Add(preview, admission);
            return preview;
        }

        /// <summary>
        /// Wraps the Cyribex target for the Saga config so every validate, backup and write first
        /// passes Admission and per-entry ownership checks, and keeps the old values of written
        /// entries for Rollback.
        /// </summary>
        private sealed class ImportTarget : IValidatedConversionTarget
        {
            private readonly SagaImportPreview preview;
            private readonly ImportSnapshot snapshot;
            private readonly IConversionTarget target;
            /// <summary>
            /// Keyed Section.Key, holding boxed values captured just before writing; Rollback
            /// writes these back.
            /// </summary>
            private readonly Dictionary<string, object> previous = new Dictionary<string, object>(StringComparer.Ordinal);
            /// <summary>
            /// Backup only records intent; the real backup runs inside the amend batch right before
            /// the write.
            /// </summary>
            private bool backupRequested;
            /// <summary>
            /// SavedLocally means the inner write completed; PublicationFailed means it completed
            /// but the batch then failed, so Apply must not roll back.
            /// </summary>
            internal bool SavedLocally { get; private set; }
            internal bool PublicationFailed { get; private set; }

            internal ImportTarget(SagaImportPreview preview, ImportSnapshot snapshot)
            {
                this.preview = preview;
                this.snapshot = snapshot;
                target = CyribexConversion.Target(config);
            }

            public int SchemaVersion { get { return target.SchemaVersion; } }

            /// <summary>
            /// Resolves each Section.Key name to exactly one config entry, rejecting zero or
            /// ambiguous matches (Take(2) stops at a second hit). Each entry needs Saga metadata
            /// whose decision allows the change without server amendment, and the value, converted
            /// to the setting type through its TOML string form when needed, must satisfy the
            /// entry's acceptable values. Duplicate entries are removed.
            /// </summary>
            private ConfigEntryBase[] Entries(IReadOnlyDictionary<string, object> values)
            {
                List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
                foreach (KeyValuePair<string, object> value in values)
                {
                    ConfigDefinition[] keys = config.Keys.Where(key =>
                        key.Section + "." + key.Key == value.Key).Take(2).ToArray();
                    if (keys.Length != 1) throw new ArgumentException(SagaText.Text("import_wrong_source"));
                    ConfigEntryBase entry = config[keys[0]];
                    ConfigEntryMetadata metadata = default;
                    if (!CyribexConfig.TryGetMetadata(entry, out metadata) || metadata.ProductId != "com.cyribex.saga" || !metadata.Decision.Allowed
                        || metadata.Decision.RequiresServerAmendment)
                        throw new InvalidOperationException(SagaText.Text("import_authority"));
                    object converted = entry.SettingType.IsInstanceOfType(value.Value)
                        ? value.Value
                        : TomlTypeConverter.ConvertToValue(
                            Convert.ToString(value.Value, CultureInfo.InvariantCulture), entry.SettingType);
                    if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(converted))
                        throw new ArgumentException(SagaText.Text("import_wrong_source"));
                    entries.Add(entry);
                }
                return entries.Distinct().ToArray();
            }

            public void Validate(IReadOnlyDictionary<string, object> values)
            {
                // After a local save this target refuses further validation, so it cannot write
                // twice.
                if (SavedLocally) throw new InvalidOperationException(SagaText.Text("import_changed"));
                // Order: session and fingerprints first, then the inner target's own checks, then
                // per-entry ownership and range checks.
                Admission(preview, snapshot);
                ((IValidatedConversionTarget)target).Validate(values);
                Entries(values);
            }

            public void Backup()
            {
                Admission(preview, snapshot);
                // Refuses when the Saga config file is absent on disk.
                if (!File.Exists(config.ConfigFilePath)) throw new IOException(SagaText.Text("import_confirm"));
                backupRequested = true;
            }

            public void WriteAtomic(IReadOnlyDictionary<string, object> values)
            {
                Validate(values);
                // Refused unless Backup was called earlier on this instance.
                if (!backupRequested) throw new InvalidOperationException(SagaText.Text("import_confirm"));
                ConfigEntryBase[] protectedEntries = Entries(values);
                // An empty value set writes nothing and leaves SavedLocally false.
                if (protectedEntries.Length == 0) return;
                foreach (ConfigEntryBase entry in protectedEntries)
                    previous.Add(entry.Definition.Section + "." + entry.Definition.Key, entry.BoxedValue);
                try
                {
                    // AmendBatch runs the delegate for the protected entries; a result that is not
                    // Applied, or a delegate that never set SavedLocally, is treated as refused
                    // authority.
                    if (!CyribexConfig.AmendBatch("com.cyribex.saga", protectedEntries, delegate
                    {
                        // Revalidate ownership immediately before committing the raw entries.
                        Admission(preview, snapshot);
                        Entries(values);
                        target.Backup();
                        target.WriteAtomic(values);
                        SavedLocally = true;
                        // Refreshing the hash after this write keeps the next Admission from
                        // mistaking it for an outside change.
                        snapshot.TargetHash = TargetHash(snapshot);
                    }, "Saga import").Applied || !SavedLocally)
                        throw new InvalidOperationException(SagaText.Text("import_authority"));
                }
                catch (Exception error) when (SavedLocally)
                {
                    // Reached only when the write itself succeeded and something afterwards threw,
                    // including the not-Applied check; the change stays on disk and is reported as
                    // saved locally.
                    PublicationFailed = true;
                    throw new IOException(SagaText.Text("import_saved_local"), error);
                }
            }

            /// <summary>
            /// Restores the captured values through a second amend batch with the same admission
            /// and ownership checks; any failure, refused authority included, surfaces as an
            /// incomplete-recovery IOException.
            /// </summary>
            internal void Rollback()
            {
                Admission(preview, snapshot);
                ConfigEntryBase[] protectedEntries = Entries(previous);
                if (protectedEntries.Length == 0) return;
                try
                {
                    if (!CyribexConfig.AmendBatch("com.cyribex.saga", protectedEntries,
                        delegate { Admission(preview, snapshot); Entries(previous); target.WriteAtomic(previous); snapshot.TargetHash = TargetHash(snapshot); },
                        "Saga import recovery").Applied)
                        throw new InvalidOperationException(SagaText.Text("import_authority"));
                }
                catch (Exception error)
                {
                    throw new IOException(SagaText.Text("import_recovery_incomplete"), error);
                }
            }
        }

        /// <summary>
        /// Commits a preview: rechecks it, stages YAML beside each destination, writes config
        /// through ImportTarget, swaps staged files in, then records the source in ImportedSources.
        /// </summary>
        private static object Apply(string source, object raw, IReadOnlyDictionary<string, string> choices, bool confirmed)
        {
            // Refuses unless confirmed, the raw object is a preview for this same source, and
            // Preview produced it.
            if (!confirmed) throw new InvalidOperationException(SagaText.Text("import_confirm"));
            SagaImportPreview preview = raw as SagaImportPreview;
            if (preview == null || preview.Source != source) throw new ArgumentException(SagaText.Text("import_wrong_source"));
            ImportSnapshot snapshot;
            if (!snapshots.TryGetValue(preview, out snapshot)) throw new ArgumentException(SagaText.Text("import_wrong_source"));
            Admission(preview, snapshot);
            // YAML and the config change set are validated again before anything touches disk.
            foreach (KeyValuePair<string, string> value in preview.Yaml)
            {
                IReadOnlyList<string> dataErrors = Adopted.Grindstone.NativeSaga.Data.ValidateImport(
                    SagaDataFiles.Classify(value.Key).Value, value.Value);
                if (dataErrors.Count > 0) throw new InvalidDataException(String.Join("; ", dataErrors));
            }
            if (preview.Config.Errors.Count > 0) throw new InvalidDataException(String.Join("; ", preview.Config.Errors));
            ImportTarget target = new ImportTarget(preview, snapshot);
            Dictionary<string, string> previous = new Dictionary<string, string>();
            Dictionary<string, string> staged = new Dictionary<string, string>();
            HashSet<string> committed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Staging first means a write failure here leaves destinations untouched; previous
                // keeps each destination's old text, null when absent, for recovery.
                foreach (KeyValuePair<string, string> value in preview.Yaml)
                {
                    string path = Path.GetFullPath(Path.Combine(Paths.ConfigPath, value.Key));
                    previous[path] = File.Exists(path) ? File.ReadAllText(path) : null;
                    string stagedPath = path + ".import-" + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllText(stagedPath, value.Value);
                    staged.Add(path, stagedPath);
                }
                // Config values are written before any YAML is swapped in, so a failure here
                // leaves committed empty.
                ConversionResult result = preview.Converter.Apply(preview.Config, target, choices, null);
                foreach (KeyValuePair<string, string> commit in staged)
                {
                    // Revalidate before every committed destination.
                    Admission(preview, snapshot);
                    // An existing destination is first copied to a timestamped .bak, failing
                    // rather than overwriting an existing backup, then replaced by the staged
                    // file; a new destination gets the staged file by move.
                    if (File.Exists(commit.Key))
                    {
                        string backup = commit.Key + ".import-" + DateTime.UtcNow.Ticks.ToString() + ".bak";
                        File.Copy(commit.Key, backup, false);
                        File.Replace(commit.Value, commit.Key, null);
                    }
                    else File.Move(commit.Value, commit.Key);
                    // Compared case-insensitively; lists the destinations recovery must restore.
                    committed.Add(commit.Key);
                    snapshot.TargetHash = TargetHash(snapshot);
                }
                Admission(preview, snapshot);
                ConfigEntry<string> imported = (ConfigEntry<string>)Plugin.Settings.Entry(SagaSettings.Import.ImportedSources);
                // Appends this source to the comma-separated list, dropping empty parts and
                // duplicates, e.g. ",SNEAKer" plus GrindstoneSkills becomes
                // SNEAKer,GrindstoneSkills, and SNEAKer again stays SNEAKer.
                imported.Value = String.Join(",", imported.Value.Split(',').Where(v => v.Length > 0).Concat(new[] { source }).Distinct().ToArray());
                snapshot.Consumed = true;
                return result;
            }
            catch (Exception error)
            {
                // A config change saved but not published is left in place, and the preview is
                // spent.
                if (target.PublicationFailed)
                {
                    snapshot.Consumed = true;
                    throw;
                }
                try
                {
                    // Recovery restores config first, then each committed file: files that did not
                    // exist are deleted, others get their old text back. Each step passes
                    // Admission and refreshes the target hash.
                    if (target.SavedLocally) target.Rollback();
                    foreach (KeyValuePair<string, string> entry in previous.Where(item => committed.Contains(item.Key)))
                    {
                        Admission(preview, snapshot);
                        if (entry.Value == null) { if (File.Exists(entry.Key)) File.Delete(entry.Key); }
                        else File.WriteAllText(entry.Key, entry.Value);
                        snapshot.TargetHash = TargetHash(snapshot);
                    }
                }
                catch (Exception recovery)
                {
                    // If recovery itself fails, the preview is spent and both exceptions are
                    // reported together.
                    snapshot.Consumed = true;
                    throw new IOException(SagaText.Text("import_recovery_incomplete"), new AggregateException(error, recovery));
                }
                // A recovered attempt that wrote something still spends the preview; one that
                // wrote nothing leaves it usable for another try.
                if (target.SavedLocally || committed.Count > 0) snapshot.Consumed = true;
                throw;
            }
            finally
            {
                // Staged files already moved or replaced no longer exist; any left by a failure
                // are removed.
                foreach (string path in staged.Values) if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Harmony postfix on Player.Load, so imported keys are merged after the character's data
        /// has loaded, for the local player only.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Load")]
        private static class CharacterImport
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    ImportCharacter(__instance);
            }
        }


        /// <summary>Copies an imported character's discovery data once, keeping values that already exist.</summary>
        public static void ImportCharacter(Player player)
        {
            if (player != Player.m_localPlayer) return;
            // The saga.imported.discoveries marker makes this run once per character.
            if (player.m_customData.ContainsKey("saga.imported.discoveries")) return;
            // Each CharacterKeys pair copies from its key to its value name only when the
            // destination is missing and the source exists, so existing values are kept.
            foreach (KeyValuePair<string, string> key in SagaImportRules.CharacterKeys)
            {
                string value;
                if (!player.m_customData.ContainsKey(key.Value) && player.m_customData.TryGetValue(key.Key, out value))
                    player.m_customData[key.Value] = value;
            }
            // The marker is set even when nothing was copied.
            player.m_customData["saga.imported.discoveries"] = "1";
        }

        /// <summary>Closes the current session's converter leases.</summary>
        public static void Shutdown()
        {
            active = false;
            // Bumping lifecycle voids every snapshot created before, even if Initialize runs
            // again.
            lifecycle++;
            foreach (IDisposable lease in leases) lease.Dispose();
            leases.Clear();
        }

        private static void CheckOwner()
        {
            if (!active || !Plugin.Ready || !Cyribex.Crucible.Plugin.IsReady || Thread.CurrentThread.ManagedThreadId != thread)
                throw new InvalidOperationException(SagaText.Text("import_authority"));
        }

        /// <summary>
        /// Files a preview depends on: the source cfg plus, per source, the Grindstone YAML
        /// siblings or the ProgressivePowers companion files.
        /// </summary>
        private static IEnumerable<string> SourcePaths(string source)
        {
            yield return Path.Combine(Paths.ConfigPath, identities[source] + ".cfg");
            if (source == "GrindstoneSkills")
                foreach (DataFamily family in new[] { DataFamily.Icons, DataFamily.Language, DataFamily.Walkthrough, DataFamily.LearningPoints })
                    yield return Path.Combine(Paths.ConfigPath, "GrindstoneSkills." + family.ToString() + ".yml");
            if (source == "ProgressivePowers")
                foreach (string name in new[] { "Levels.yaml", "Powers.yaml" })
                    yield return Path.Combine(Paths.ConfigPath, "ProgressivePowers", name);
        }

        /// <summary>
        /// Saga data files Apply may overwrite; other sources have none, leaving only the config
        /// file that TargetHash appends.
        /// </summary>
        private static IEnumerable<string> TargetPaths(string source)
        {
            if (source == "GrindstoneSkills")
                foreach (DataFamily family in new[] { DataFamily.Icons, DataFamily.Language, DataFamily.Walkthrough, DataFamily.LearningPoints })
                    yield return Path.Combine(Paths.ConfigPath, SagaDataFiles.BaseName(family));
            if (source == "ProgressivePowers")
                foreach (DataFamily family in new[] { DataFamily.PowerLevels, DataFamily.Powers })
                    yield return Path.Combine(Paths.ConfigPath, SagaDataFiles.BaseName(family));
        }

        private static string Hash(byte[] bytes)
        {
            // BitConverter renders the digest as uppercase hex pairs separated by dashes.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes));
        }

        private static string FileHash(string path)
        {
            // Absent files hash to the marker missing, so a file appearing or disappearing changes
            // the fingerprint.
            if (!File.Exists(path)) return "missing";
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                // Files over 1 MiB are refused here too, so an oversized change also fails
                // admission.
                if (stream.Length > 1048576L) throw new InvalidDataException(SagaText.Text("import_source_large"));
                using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream));
            }
        }

        private static string FilesHash(IEnumerable<string> paths)
        {
            // Fingerprints a file set independent of enumeration order: paths are made absolute,
            // sorted ordinally and written as length:path=hash lines, e.g. /c/a.yml gives
            // 8:/c/a.yml=<hash>. The length prefix keeps boundaries unambiguous; the joined lines
            // are hashed again.
            return Hash(Encoding.UTF8.GetBytes(String.Join("\n",
                paths.Select(Path.GetFullPath).OrderBy(p => p, StringComparer.Ordinal)
                    .Select(p => p.Length.ToString() + ":" + p + "=" + FileHash(p)))));
        }

        private static string TargetHash(ImportSnapshot snapshot)
        {
            // Combines the target files plus the Saga config file with every in-memory config
            // entry, sorted ordinally by section then key and length-prefixed, so a changed value
            // is caught even before it is saved.
            return Hash(Encoding.UTF8.GetBytes(FilesHash(TargetPaths(snapshot.Source).Append(config.ConfigFilePath)) + "\n"
                + String.Join("\n", config.Keys.OrderBy(key => key.Section, StringComparer.Ordinal)
                    .ThenBy(key => key.Key, StringComparer.Ordinal).Select(key => key.Section.Length.ToString() + ":" + key.Section
                    + key.Key.Length.ToString() + ":" + key.Key + "="
                    + TomlTypeConverter.ConvertToString(config[key].BoxedValue, config[key].SettingType)))));
        }

        private static void Admission(SagaImportPreview preview, ImportSnapshot snapshot)
        {
            CheckOwner();
            SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
            // Active clients remain read-only, and a changed session must invalidate the prepared state.
            AuthorityDecision decision = CyribexAuthority.Decide("com.cyribex.saga", ConfigScope.Shared, true);
            // Rejects a spent snapshot, a lifecycle bump, another config instance, a mismatched
            // source, the client role, any role or generation change, or an authority decision
            // that disallows the shared change or needs server amendment; file fingerprints are
            // checked last.
            if (snapshot.Consumed || snapshot.Lifecycle != lifecycle || !ReferenceEquals(config, snapshot.Owner) || preview.Source != snapshot.Source
                || session.Role == SessionRole.Client || session.Role != snapshot.Role
                || session.Generation != snapshot.Generation || !decision.Allowed || decision.RequiresServerAmendment)
                throw new InvalidOperationException(SagaText.Text("import_authority"));
            Unchanged(preview, snapshot);
        }

        private static void Unchanged(SagaImportPreview preview, ImportSnapshot snapshot)
        {
            // Compares the source fingerprint, the target fingerprint against the last stored
            // value, and each text recorded by Read against current disk contents, with a deleted
            // file counting as changed.
            string sourceHash = FilesHash(SourcePaths(snapshot.Source));
            if (snapshot.SourceHash != sourceHash || snapshot.TargetHash != TargetHash(snapshot)
                || preview.Sources.Any(item => !File.Exists(item.Key) || File.ReadAllText(item.Key) != item.Value))
                throw new InvalidOperationException(SagaText.Text("import_changed"));
        }
    }
}
