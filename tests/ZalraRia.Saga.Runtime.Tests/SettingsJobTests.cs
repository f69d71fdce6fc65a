/*
 * Runtime tests that start the Saga plug-in in a host, then read and edit its settings file,
 * switch presets and module switches, write data files and wait for them to be reread, and check
 * text, callouts and the diagnostics capability. Every settings edit goes through EditCfg, which
 * rewrites the file, reloads the ConfigFile and runs a frame, because the plug-in only acts on
 * changes it sees during a frame. WriteData takes the data read counter before it writes, so
 * ReadAfter can wait for that counter to move. LoadMod builds a plug-in type at runtime, so the
 * step-aside checks meet a source mod loaded the way the loader loads one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Conversion;
using ZalraRia.Saga.Powers;
using ZalraRia.Saga.Runtime.Adopted.Grindstone;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>Settings, presets, module switches, data files, text and diagnostics (issue 6), through the plug-in as the host starts it.</summary>
    public sealed class SettingsJobTests : RuntimeTest
    {
        /// <summary>
        /// Single throws unless exactly one Plugin runs in the host, so each test sees one settings
        /// instance.
        /// </summary>
        ConfigFile Config => Host.Plugins.OfType<Plugin>().Single().Config;
        string Cfg => Path.Combine(ConfigPath, "com.cyribex.saga.cfg");
        static SagaConfig Settings => Plugin.Settings;
        /// <summary>
        /// The cast only holds when T matches the setting's declared type.
        /// </summary>
        static ConfigEntry<T> Entry<T>(SagaSetting<T> setting) => (ConfigEntry<T>)Settings.Entry(setting);
        /// <summary>
        /// Splits the captured log into lines and keeps those that contain the text, so
        /// Assert.Single can show that a message was logged exactly once.
        /// </summary>
        IEnumerable<string> Logged(string text) => Output.ToString().Split('\n').Where(line => line.Contains(text));

        /// <summary>
        /// Looks up the diagnostics capability by its key and invokes the delegate stored there, so
        /// each call returns a fresh list of name=value lines.
        /// </summary>
        static IReadOnlyList<string> Diagnostics()
            => ((Func<IReadOnlyList<string>>)Crucible.Plugin.Services.Capabilities["cyribex.diagnostics.com.cyribex.saga"].Value)();

        /// <summary>The user edits lines of the settings file; the file is then read again.</summary>
        void EditCfg(params (string Key, string Value)[] edits)
        {
            // A line is replaced by the first edit whose key, followed by " = ", starts that line.
            // Because StartsWith anchors at the line start, the key "Preset" changes only the line
            // beginning "Preset = " and leaves "Death Preset = …" alone. Lines that match no edit
            // are written back unchanged.
            File.WriteAllLines(Cfg, File.ReadAllLines(Cfg).Select(line =>
                edits.Where(edit => line.StartsWith(edit.Key + " = ")).Select(edit => edit.Key + " = " + edit.Value).FirstOrDefault() ?? line));
            // Reload makes the ConfigFile read the edited text, and the frame lets the plug-in
            // handle the change events that follow.
            Config.Reload();
            Host.Frame();
        }

        /// <summary>Writes a data file and waits until the files are read again.</summary>
        void WriteData(string name, string text)
        {
            // The counter is taken before the write, so even a read that finishes quickly still
            // counts as new.
            int reads = NativeSaga.Data.Reads;
            File.WriteAllText(Path.Combine(ConfigPath, name), text);
            ReadAfter(reads);
        }

        /// <summary>Runs frames, a poll each 100, until the files were read once they settled (30 s at most).</summary>
        void ReadAfter(int reads)
        {
            // The loop stops once the counter moves or 30 s of real time have passed. A timeout
            // does not fail the test; the asserts after it do. Each pass sleeps 100 ms and runs
            // 100 frames, so the watcher's quiet period can pass in both clocks.
            for (var clock = Stopwatch.StartNew(); NativeSaga.Data.Reads == reads && clock.ElapsedMilliseconds < 30000;)
            {
                Thread.Sleep(100);
                Host.Frame(100);
            }
        }

        /// <summary>Another mod, loaded as the loader loads one: its plug-in enters the loader's list.</summary>
        static BaseUnityPlugin LoadMod(string guid)
        {
            // A fresh GUID in the assembly name keeps repeated loads in one process from
            // colliding.
            var name = new AssemblyName("Mod" + Guid.NewGuid().ToString("N"));
            var type = AssemblyBuilder.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run).DefineDynamicModule(name.Name)
                .DefineType("Mod", TypeAttributes.Public | TypeAttributes.Sealed, typeof(BaseUnityPlugin));
            // The guid is passed as both the plug-in id and its name, with a fixed version.
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(BepInPlugin).GetConstructors()[0], new object[] { guid, guid, "1.0.0" }));
            type.DefineDefaultConstructor(MethodAttributes.Public);
            // AddComponent constructs the plug-in on a new GameObject named after the guid.
            return (BaseUnityPlugin)new GameObject(guid).AddComponent(type.CreateType());
        }

        [Fact]
        public void Job1_settings_file_binds_every_setting_and_reads_edits_back_normalised()
        {
            // Every setting has an entry bound under its own section and key.
            Assert.All(SagaSettings.All, s => Assert.True(Config.ContainsKey(new ConfigDefinition(s.Section, s.Key)), s.Id));
            Assert.Contains("[1 - General]", File.ReadAllText(Cfg));
            Assert.Contains("[28 - Import]", File.ReadAllText(Cfg));
            Assert.False(Settings.Get(SagaSettings.Cheats.PowerCommands));

            // The edits give a list with blanks and padding, an out-of-range number, a key
            // combination and an enum number that names no display mode.
            EditCfg(("Chum Items", " Entrails,, Bloodbag ,"), ("Max Attuned Powers", "999"), ("Power Commands", "true"),
                ("Power Wheel Key", "G + LeftShift"), ("Power Display Mode", "99"));
            // Empty items are dropped and the spaces around the rest are trimmed.
            Assert.Equal("Entrails, Bloodbag", Settings.Get(SagaSettings.Bites.ChumItems));
            // 999 is clamped down to the setting's own Maximum.
            Assert.Equal((int)SagaSettings.Powers.MaxAttunedPowers.Maximum, Settings.Get(SagaSettings.Powers.MaxAttunedPowers));
            Assert.True(Settings.Get(SagaSettings.Cheats.PowerCommands));
            Assert.True(Settings.TryUseCheat(SagaSettings.Cheats.PowerCommands));
            Assert.Equal("G + LeftShift", Settings.Get(SagaSettings.Powers.PowerWheelKey));
            // The undefined value 99 reads back as Compact.
            Assert.Equal(PowerDisplayMode.Compact, Settings.Get(SagaSettings.Powers.DisplayMode));
        }

        [Fact]
        public void Job2_choosing_a_preset_saves_its_bundle_and_a_member_edit_makes_it_custom()
        {
            var death = SagaSettings.Progression.DeathPreset;
            // Choosing Vanilla writes the whole bundle in one save, which includes Catch Up =
            // false. No .tmp file is left behind afterwards.
            Entry(death).Value = SagaPreset.Vanilla;
            Host.Frame();
            Assert.False(Settings.Get(SagaSettings.Progression.CatchUp));
            Assert.Contains("Death Preset = Vanilla", File.ReadAllText(Cfg));
            Assert.Contains("Catch Up = false", File.ReadAllText(Cfg));
            Assert.Empty(Directory.GetFiles(ConfigPath, "*.tmp"));

            // Changing one member of the bundle to a value the preset does not hold relabels the
            // selector Custom, both in memory and in the file.
            Entry(SagaSettings.Progression.SkillLossOnDeath).Value = 7f;
            Host.Frame();
            Assert.Equal(SagaPreset.Custom, Settings.Get(death));
            Assert.Contains("Death Preset = Custom", File.ReadAllText(Cfg));
        }

        [Fact]
        public void Job3_modules_follow_their_switch_and_step_aside_for_a_loaded_source_mod()
        {
            Assert.True(NativeSaga.Active("powers"));
            // Turning the Sneak switch off stops only sneak speed, and progression stays active.
            EditCfg(("Sneak Enabled", "false"));
            Assert.False(NativeSaga.SneakSpeedActive);
            Assert.True(NativeSaga.Active("progression"));

            // Loading a mod with this guid makes the powers module yield. The yield shows up in
            // diagnostics and in the step-aside list, which names the mod as its source.
            LoadMod("AuthorOne.ProgressivePowers");
            Host.Frame();
            Assert.False(NativeSaga.Active("powers"));
            Assert.Contains("yielded=powers", Diagnostics());
            Assert.Equal("AuthorOne.ProgressivePowers", Crucible.CyribexStepAside.Modules.Single(m => m.Module == "powers").Source.Id);
        }

        [Fact]
        public void Job4_data_files_layer_validate_travel_in_the_carrier_and_apply()
        {
            var levels = Path.Combine(ConfigPath, "Saga.PowerLevels.yml");
            Assert.StartsWith("Eikthyr:", File.ReadAllText(levels));
            Assert.StartsWith("# Advanced definitions.", File.ReadAllText(Path.Combine(ConfigPath, "Saga.Powers.yml")));

            // This layer is written without waiting; the WriteData call below waits for one read
            // that covers both new files.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.Powers.mine.yml"), "Eikthyr:\n  1: { CarryWeight: 50 }\n");
            WriteData("Saga.PowerLevels.mine.yml", "Eikthyr:\n  1: { Eikthyr: 3 }\n");
            Assert.Equal("Eikthyr 3", NativePowers.Requirements.Describe(Boss.Eikthyr, 1));
            Assert.True(NativePowers.Definitions.Lists(Boss.Eikthyr));
            // The PowerLevels setting carries the layers encoded in order, first the base file and
            // then the mine layer.
            var layers = YamlLayers.Decode(Settings.Get(SagaSettings.Data.PowerLevels)).ToList();
            Assert.Equal(new[] { File.ReadAllText(levels), "Eikthyr:\n  1: { Eikthyr: 3 }\n" }, layers);
        }

        [Fact]
        public void Job5_text_comes_from_the_catalog_and_callouts_survive_the_packet()
        {
            // Every supported language needs an embedded JSON resource in the Saga assembly.
            Assert.All(Crucible.CyribexLanguages.Supported, language =>
                Assert.NotNull(typeof(SagaText).Assembly.GetManifestResourceInfo("Saga.localization." + language + ".json")));
            Assert.Equal("The request failed.", SagaText.Text("command_failed"));
            Assert.Equal("3 boss kills granted: Eikthyr", SagaText.Format("command_kills_granted", 3, "Eikthyr"));
            global::Localization.instance.AddWord("enemy_eikthyr", "Eikthyr");
            // The packet carries the key and its arguments. Resolve formats the text and turns
            // $enemy_eikthyr into the word just added to the game's Localization.
            Assert.Equal("3 boss kills granted: Eikthyr", SagaText.Resolve(SagaText.Packet("command_kills_granted", 3, "$enemy_eikthyr")));
            // An unknown key comes back as the key itself.
            Assert.Equal("no_such_text", SagaText.Text("no_such_text"));
        }

        [Fact]
        public void Job6_diagnostics_list_the_plugin_state()
        {
            var state = Diagnostics();
            // The diagnostics lines come in a fixed order. state[4] is the pages line, whose count
            // must be positive.
            Assert.Equal(new[] { "ready", "started", "patches", "yielded", "pages", "runtime_failures" }, state.Select(line => line.Split('=')[0]));
            Assert.True(int.Parse(state[4].Split('=')[1]) > 0);
        }

        [Fact]
        public void Preset_labels_are_reconciled_when_the_file_is_bound_and_reloaded()
        {
            // The host is stopped so that the edited file is read when the settings are bound at
            // start, not through a reload. A loss of 7 matches no preset, so the label becomes
            // Custom. The selector number 7 is written back as CyriBexDefault.
            Host.Stop();
            // A selector given a number that names no preset reads as its default, as other choices do.
            File.WriteAllLines(Cfg, File.ReadAllLines(Cfg).Select(line => line.StartsWith("Skill Loss On Death = ") ? "Skill Loss On Death = 7"
                : line.StartsWith("Perk Threshold Preset = ") ? "Perk Threshold Preset = 7" : line));
            Host.Start(ConfigPath);
            Host.Frame();
            Assert.Equal(SagaPreset.Custom, Settings.Get(SagaSettings.Progression.DeathPreset));
            Assert.Contains("Death Preset = Custom", File.ReadAllText(Cfg));
            Assert.Contains("Perk Threshold Preset = CyriBexDefault", File.ReadAllText(Cfg));
            Assert.Contains("ready=True", Diagnostics());

            // A reload drops the selection queued before it: the label follows the values read.
            Entry(SagaSettings.Progression.FindsPreset).Value = SagaPreset.Vanilla;
            Host.Frame();
            Entry(SagaSettings.Progression.ExperiencePreset).Value = SagaPreset.Relaxed;
            EditCfg(("Vein Chance 1 Star", "5"), ("Preset", "8"));
            Assert.Equal(SagaPreset.CyriBexDefault, Settings.Get(SagaSettings.Fishing.FightPreset));
            Assert.Equal(SagaPreset.Custom, Settings.Get(SagaSettings.Progression.FindsPreset));
            Assert.Equal(5f, Settings.Get(SagaSettings.Mining.VeinChance1));
            Assert.Equal(SagaPreset.Custom, Settings.Get(SagaSettings.Progression.ExperiencePreset));
            Assert.Equal(SagaSettings.Defense.ExperienceMultiplier.Default, Settings.Get(SagaSettings.Defense.ExperienceMultiplier));
        }

        [Fact]
        public void A_new_session_drops_the_queued_preset_choice_and_reconciles_the_label()
        {
            // The choice is queued but gets no frame before ZNet is replaced. Catch Up therefore
            // keeps its value, and the label is reconciled to Custom.
            Entry(SagaSettings.Progression.DeathPreset).Value = SagaPreset.Vanilla;
            // The world's network starts again: a new session generation. (The host is always the
            // server, so its role never changes on its own.)
            var world = ZNet.instance.gameObject;
            UnityEngine.Object.Destroy(ZNet.instance);
            world.AddComponent<ZNet>();
            Host.Frame();
            Assert.True(Settings.Get(SagaSettings.Progression.CatchUp));
            Assert.Equal(SagaPreset.Custom, Settings.Get(SagaSettings.Progression.DeathPreset));
            Assert.Contains("Death Preset = Custom", File.ReadAllText(Cfg));
        }

        [Fact]
        public void A_preset_that_cannot_be_saved_rolls_its_selector_back()
        {
            Entry(SagaSettings.Progression.DeathPreset).Value = SagaPreset.Vanilla;
            // Another program holds the settings file.
            using (new FileStream(Cfg, FileMode.Open, FileAccess.Read, FileShare.None))
                Host.Frame();
            Assert.Single(Logged("Preset was not applied: 2 - Progression.Death Preset"));
            Assert.Equal(SagaPreset.CyriBexDefault, Settings.Get(SagaSettings.Progression.DeathPreset));
            Assert.True(Settings.Get(SagaSettings.Progression.CatchUp));
        }

        [Fact]
        public void A_data_change_waits_to_settle_and_a_bad_one_is_refused_once_keeping_the_last_good()
        {
            // A good layer is written first; it stays the last good state.
            WriteData("Saga.PowerLevels.mine.yml", "Eikthyr:\n  1: { Eikthyr: 3 }\n");
            int reads = NativeSaga.Data.Reads;
            var written = Stopwatch.StartNew();
            // The bad layer is written without waiting, followed by 110 frames.
            File.WriteAllText(Path.Combine(ConfigPath, "Saga.PowerLevels.zz.yml"), "Eikthyr:\n  2: { Nobody: 3 }\n");
            Host.Frame(110);
            // A poll within half a second of the change does not read (asked only when the frames ran that fast).
            if (written.ElapsedMilliseconds < SagaDataWatch.QuietMilliseconds) Assert.Empty(Logged("Nobody"));
            // This waits for the read that took in the bad layer.
            ReadAfter(reads);
            // The same text written again is not checked again.
            WriteData("Saga.PowerLevels.zz.yml", "Eikthyr:\n  2: { Nobody: 3 }\n");
            // The unknown boss is reported exactly once across both writes. The good requirement
            // is still in force, and only two layers are carried: the base and mine, without zz.
            Assert.Single(Logged("unknown boss 'Nobody'"));
            Assert.Equal("Eikthyr 3", NativePowers.Requirements.Describe(Boss.Eikthyr, 1));
            Assert.Equal(2, YamlLayers.Decode(Settings.Get(SagaSettings.Data.PowerLevels)).Count());
        }

        [Fact]
        public void A_source_switch_is_rechecked_when_it_changes_and_reads_on_off_text()
        {
            // The source mod's switch is a string, and "On" makes sneak speed step aside.
            var sneaker = LoadMod("AuthorTwo.SNEAKer");
            var enabled = sneaker.Config.Bind("General", "Enable Mod", "On");
            Host.Frame();
            Assert.False(NativeSaga.SneakSpeedActive);
            Assert.Contains(Crucible.CyribexStepAside.Modules, m => m.Module == "sneak_speed");
            // "Off" hands the module back and removes it from the step-aside list.
            enabled.Value = "Off";
            Host.Frame();
            Assert.True(NativeSaga.SneakSpeedActive);
            Assert.DoesNotContain(Crucible.CyribexStepAside.Modules, m => m.Module == "sneak_speed");
            // Defined in two sections, the switch is unknown, which counts as on.
            sneaker.Config.Bind("Other", "Enable Mod", false);
            Host.Frame();
            Assert.False(NativeSaga.SneakSpeedActive);
        }

        [Fact]
        public void Callouts_that_fail_to_decode_are_dropped_and_plain_text_passes()
        {
            // A prefixed text that is not base64, or whose decoded bytes are refused, resolves to
            // an empty string. Text without the prefix passes through unchanged.
            Assert.Equal("", SagaText.Resolve(CalloutText.Prefix + "not base64"));
            Assert.Equal("", SagaText.Resolve(CalloutText.Prefix + Convert.ToBase64String(new byte[] { 3, (byte)'B', (byte)'A', (byte)'D', 0 })));
            Assert.Equal("Plain words", SagaText.Resolve("Plain words"));
        }
    }
}
