/*
 * Drives each source's registered converter end to end against the runtime host. A test writes the
 * source's .cfg into the config folder and finds the matching registration. It asks that
 * registration for a preview, then applies the preview and checks the plug-in's settings, the
 * written YAML files and the recorded imported sources. A preview carries mapped config values,
 * unmapped keys, warnings and YAML file contents. Apply throws unless confirmed, and it also
 * throws for a preview another registration or a constructor made, for one already spent, or when
 * the .cfg changed after the preview was made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Integration;

namespace ZalraRia.Saga.Runtime.Tests
{
    /// <summary>
    /// Issue 12: each source's converter as Saga registers it with Crucible's registry, previewed
    /// from the source's .cfg and applied once confirmed; the character import.
    /// </summary>
    public sealed class ImportJobTests : RuntimeTest
    {
        /// <summary>
        /// Empty choice map passed to every Apply here; these tests make no choices.
        /// </summary>
        static readonly IReadOnlyDictionary<string, string> NoChoices = new Dictionary<string, string>();

        /// <summary>Writes the source's .cfg and finds its converter.</summary>
        ConversionRegistration Source(string name, string id, string cfg)
        {
            // The file is written before the lookup, and Available is asserted afterwards, so each
            // test begins with the source's file in place.
            File.WriteAllText(Path.Combine(ConfigPath, id + ".cfg"), cfg);
            // Registration ids are "saga." plus the lower-cased name, e.g. "SNEAKer" gives
            // "saga.sneaker"; Single fails the test if no registration or more than one matches.
            ConversionRegistration registration = CyribexConversion.Registered.Single(r => r.Id == "saga." + name.ToLowerInvariant());
            Assert.Equal(id, registration.SourceId);
            Assert.True(registration.Available());
            return registration;
        }

        /// <summary>
        /// Read from the settings on each use, so it reflects the latest Apply; it stays "" while
        /// nothing has been imported.
        /// </summary>
        string Imported => Plugin.Settings.Get(SagaSettings.Import.ImportedSources);

        [Fact]
        public void Sneaker_maps_its_switch_warns_of_the_larder_and_applies_only_once_confirmed()
        {
            // Enable Mod = Off becomes Saga's Sneak Enabled as "false"; the other two keys have no
            // counterpart and come back unmapped as source.section.key paths.
            var source = Source("SNEAKer", SourceOverlap.Sneaker,
                "## Settings file\n[General]\n\n# Setting type: Boolean\nEnable Mod = Off\nEnable Exp Multiplier = On\nCrouch Speed = 3\n");
            var preview = (SagaImportPreview)source.Preview();
            Assert.Equal("false", preview.Config.Values["1 - General.Sneak Enabled"]);
            Assert.Equal(new[] { "SNEAKer.General.Enable Exp Multiplier", "SNEAKer.General.Crouch Speed" }, preview.Config.Unmapped);
            Assert.Contains(SagaText.Text("import_sneak_larder"), preview.Warnings);
            Assert.Empty(preview.Yaml);

            // Unconfirmed, Apply throws and SneakEnabled keeps its default of true.
            Assert.Throws<InvalidOperationException>(() => source.Apply(preview, NoChoices, false));
            Assert.True(Plugin.Settings.Get(SagaSettings.General.SneakEnabled));
            // Confirmed, the mapped value is written and SNEAKer is recorded as imported.
            source.Apply(preview, NoChoices, true);
            Assert.False(Plugin.Settings.Get(SagaSettings.General.SneakEnabled));
            Assert.Equal("SNEAKer", Imported);
            // A preview is applied once.
            Assert.Throws<InvalidOperationException>(() => source.Apply(preview, NoChoices, true));
        }

        [Fact]
        public void Apply_refuses_a_preview_saga_did_not_make_and_preview_a_source_over_1_MiB()
        {
            // Two registrations whose previews can be crossed with each other.
            var sneaker = Source("SNEAKer", SourceOverlap.Sneaker, "[General]\nEnable Mod = Off\n");
            var grindstone = Source("GrindstoneSkills", SourceOverlap.Grindstone, "[1 - General]\nSneaking Enabled = false\n");
            // A preview built with new, and one made by another registration, are both rejected
            // with ArgumentException before any setting changes.
            Assert.Throws<ArgumentException>(() => sneaker.Apply(new SagaImportPreview(), NoChoices, true));
            Assert.Throws<ArgumentException>(() => grindstone.Apply(sneaker.Preview(), NoChoices, true));
            Assert.True(Plugin.Settings.Get(SagaSettings.General.SneakEnabled));

            // Appends a comment line of 1048576 characters, taking the file past 1 MiB, so Preview
            // throws with the import_source_large text.
            File.AppendAllText(Path.Combine(ConfigPath, SourceOverlap.Sneaker + ".cfg"), "#" + new string('x', 1048576) + "\n");
            Assert.Equal(SagaText.Text("import_source_large"), Assert.Throws<InvalidDataException>(() => sneaker.Preview()).Message);
            // The refused preview records nothing as imported.
            Assert.Equal("", Imported);
        }

        [Fact]
        public void Grindstone_maps_its_switches_and_sagas_own_keys_and_a_changed_source_applies_nothing()
        {
            // Pickaxes Enabled maps to Mining Enabled, Sneak Speed At 100 = 9 is clamped, Skill
            // Loss On Death moves from 6 - Death, and the Other section has no mapping.
            var source = Source("GrindstoneSkills", SourceOverlap.Grindstone,
                "[1 - General]\nPickaxes Enabled = false\n[9 - Sneak]\nSneak Speed At 100 = 9\n[6 - Death]\nSkill Loss On Death = 12.5\n[Other]\nThing = 1\n");
            var preview = (SagaImportPreview)source.Preview();
            Assert.Equal("false", preview.Config.Values["1 - General.Mining Enabled"]);
            // Held to the setting's range, 1 to 2.5.
            Assert.Equal("2.5", preview.Config.Values["9 - Sneak.Sneak Speed At 100"]);
            // The key keeps its name but lands in Saga's 2 - Progression section.
            Assert.Equal("12.5", preview.Config.Values["2 - Progression.Skill Loss On Death"]);
            Assert.Equal(new[] { "GrindstoneSkills.Other.Thing" }, preview.Config.Unmapped);
            Assert.Empty(preview.Config.Errors);

            // Changing the .cfg after the preview makes that preview's Apply throw and write
            // nothing: MiningEnabled and the imported record stay as they were.
            File.AppendAllText(Path.Combine(ConfigPath, SourceOverlap.Grindstone + ".cfg"), "Later = 1\n");
            Assert.Throws<InvalidOperationException>(() => source.Apply(preview, NoChoices, true));
            Assert.True(Plugin.Settings.Get(SagaSettings.General.MiningEnabled));
            Assert.Equal("", Imported);

            // A fresh preview of the changed file applies; the appended Later key maps to nothing.
            source.Apply(source.Preview(), NoChoices, true);
            Assert.False(Plugin.Settings.Get(SagaSettings.General.MiningEnabled));
            Assert.Equal(2.5f, Plugin.Settings.Get(SagaSettings.Sneak.SpeedAt100));
            Assert.Equal(12.5f, Plugin.Settings.Get(SagaSettings.Progression.SkillLossOnDeath));
            Assert.Equal("GrindstoneSkills", Imported);

            // The character import marks the character once, keeping its data.
            Host.Player.m_customData["saga.foraged"] = "Thistle";
            // The frame runs the character import for the local player; the asserts read its
            // marker and the untouched foraged value.
            Host.Frame();
            Assert.Equal("1", Host.Player.m_customData["saga.imported.discoveries"]);
            Assert.Equal("Thistle", Host.Player.m_customData["saga.foraged"]);
        }

        [Fact]
        public void Progressive_powers_brings_its_yaml_companion_first_and_commits_it_with_a_backup()
        {
            // The .cfg holds the YAML with literal \n escapes; the preview turns them into real
            // newlines for Saga.PowerLevels.yml.
            const string levels = "Eikthyr:\\n  1: { Eikthyr: 2 }\\n";
            var source = Source("ProgressivePowers", SourceOverlap.Powers,
                "[General]\nLevel Requirements = " + levels + "\nAdvanced Powers = Eikthyr:\\n  1:\\n    MovementSpeed: 0.5\\n\n");
            Directory.CreateDirectory(Path.Combine(ConfigPath, "ProgressivePowers"));
            // The companion Powers.yaml wins over the cfg's Advanced Powers text: Saga.Powers.yml
            // carries its 0.25, not the cfg's 0.5.
            File.WriteAllText(Path.Combine(ConfigPath, "ProgressivePowers", "Powers.yaml"), "Eikthyr:\n  1:\n    MovementSpeed: 0.25\n");
            var preview = (SagaImportPreview)source.Preview();
            Assert.Equal("Eikthyr:\n  1: { Eikthyr: 2 }\n", preview.Yaml["Saga.PowerLevels.yml"]);
            Assert.Equal("Eikthyr:\n  1:\n    MovementSpeed: 0.25\n", preview.Yaml["Saga.Powers.yml"]);
            Assert.Contains(SagaText.Text("import_unsupported_powers"), preview.Warnings);
            // Everything from this source goes to YAML; no config values are mapped.
            Assert.Empty(preview.Config.Values);

            // Apply writes both files, keeps a Saga.PowerLevels.yml.import-*.bak copy of the prior
            // file and leaves no *.tmp files behind.
            source.Apply(preview, NoChoices, true);
            Assert.Equal(preview.Yaml["Saga.PowerLevels.yml"], File.ReadAllText(Path.Combine(ConfigPath, "Saga.PowerLevels.yml")));
            Assert.Equal(preview.Yaml["Saga.Powers.yml"], File.ReadAllText(Path.Combine(ConfigPath, "Saga.Powers.yml")));
            Assert.NotEmpty(Directory.GetFiles(ConfigPath, "Saga.PowerLevels.yml.import-*.bak"));
            Assert.Empty(Directory.GetFiles(ConfigPath, "*.tmp"));
            Assert.Equal("ProgressivePowers", Imported);

            // A companion naming a boss Saga does not know makes the next Preview throw
            // InvalidDataException.
            File.WriteAllText(Path.Combine(ConfigPath, "ProgressivePowers", "Powers.yaml"), "Nobody:\n  1:\n    MovementSpeed: 1\n");
            Assert.Throws<InvalidDataException>(() => source.Preview());
        }

        [Fact]
        public void A_failed_commit_restores_the_files_committed_before_it_and_keeps_their_backups()
        {
            var source = Source("ProgressivePowers", SourceOverlap.Powers, "[General]\nLevel Requirements = Eikthyr:\\n  1: { Eikthyr: 2 }\\n\n"
                + "Advanced Powers = Eikthyr:\\n  1:\\n    MovementSpeed: 0.5\\n\n");
            // The levels file's prior text is kept so it can be compared after the failed apply.
            string levels = Path.Combine(ConfigPath, "Saga.PowerLevels.yml"), powers = Path.Combine(ConfigPath, "Saga.Powers.yml");
            string before = File.ReadAllText(levels);
            // A folder stands where the second file is to go.
            File.Delete(powers);
            Directory.CreateDirectory(powers);
            var preview = source.Preview();

            // Levels is written first, and writing powers onto the folder fails with IOException.
            // The prior levels text is put back, and its single backup still holds that same text.
            Assert.Throws<IOException>(() => source.Apply(preview, NoChoices, true));
            Assert.Equal(before, File.ReadAllText(levels));
            Assert.Equal(before, File.ReadAllText(Directory.GetFiles(ConfigPath, "Saga.PowerLevels.yml.import-*.bak").Single()));
            Assert.Empty(Directory.GetFiles(ConfigPath, "*.tmp"));
            Assert.Equal("", Imported);
            // A partly written preview is spent.
            Assert.Throws<InvalidOperationException>(() => source.Apply(preview, NoChoices, true));
        }

        [Fact]
        public void Secondary_attacks_passes_every_entry_through_and_records_the_source()
        {
            // The two keys map to no config values and pass through as unmapped.
            var source = Source("SecondaryAttacks", SourceOverlap.Secondary, "[Sneak]\nVisibility = 1.5\nKeep = true\n");
            var preview = (SagaImportPreview)source.Preview();
            Assert.Empty(preview.Config.Values);
            Assert.Equal(new[] { "SecondaryAttacks.Sneak.Visibility", "SecondaryAttacks.Sneak.Keep" }, preview.Config.Unmapped);
            source.Apply(preview, NoChoices, true);
            // Visibility 1.5 ends as 2 in VisibilitySkillFactor, written by Apply even though the
            // preview listed no config values.
            Assert.Equal(2f, Plugin.Settings.Get(SagaSettings.Sneak.VisibilitySkillFactor));
            Assert.Equal("SecondaryAttacks", Imported);
        }
    }
}
