/*
 * Turns SagaModule values into lowercase ids, and decides which Saga modules installed plugins
 * already cover. Decide checks four plugin ids against the installed set and asks the sourceSwitch
 * callback for a setting by plugin id and setting name. It collects one SagaOverlap per covered
 * module, naming the module id, the plugin id and a short plugin name.
 */
namespace ZalraRia.Saga.Integration
{
    public static class SagaModules
    {
        public static string Id(SagaModule module)
        {
            // Enum.IsDefined rejects integer values cast to SagaModule that match no named member.
            if (!System.Enum.IsDefined(typeof(SagaModule), module))
            {
                throw new System.ArgumentException("Unknown module.", nameof(module));
            }
            // Lowercasing is culture-invariant, so the id does not change with the thread's
            // culture.
            return module.ToString().ToLowerInvariant();
        }
    }

    public readonly struct SagaOverlap
    {
        public SagaOverlap(string module, string source, string name)
        {
            Module = module;
            Source = source;
            Name = name;
        }

        public string Module { get; }
        public string Source { get; }
        public string Name { get; }
    }

    // Lists the Saga modules that overlap with installed plugins. A plugin
    // switch overlaps unless its record says explicitly false; a missing
    // record counts as enabled.
    public static class SourceOverlap
    {
        /// <summary>
        /// These are matched by installed.Contains, so case sensitivity follows the comparer of the
        /// set the caller passes.
        /// </summary>
        public const string Powers = "AuthorOne.ProgressivePowers";
        public const string Sneaker = "AuthorTwo.SNEAKer";
        public const string Secondary = "AuthorThree.SecondaryAttacks";
        public const string Grindstone = "com.GrindstoneSkills";

        // The switch values are handed over as data; this decision never
        // reads a file.
        public static System.Collections.Generic.IReadOnlyList<SagaOverlap>
            Decide(
                System.Collections.Generic.ISet<string> installed,
                System.Func<string, string, bool?> sourceSwitch)
        {
            var result = new System.Collections.Generic.List<SagaOverlap>();
            // ProgressivePowers and SecondaryAttacks count whenever they are installed; no switch
            // is read for either.
            if (installed.Contains(Powers))
            {
                result.Add(new SagaOverlap(
                    "powers",
                    Powers,
                    "ProgressivePowers"));
            }
            // The lifted comparison bool? != false is true for both true and null.
            if (installed.Contains(Sneaker) &&
                sourceSwitch(Sneaker, "Enable Mod") != false)
            {
                result.Add(new SagaOverlap(
                    "sneak_speed",
                    Sneaker,
                    "SNEAKer"));
            }
            if (installed.Contains(Secondary))
            {
                result.Add(new SagaOverlap(
                    "sneak_effects",
                    Secondary,
                    "SecondaryAttacks"));
            }
            if (installed.Contains(Grindstone))
            {
                // Each enabled Grindstone skill claims its Saga module.
                foreach (var (module, setting) in new[]
                {
                        ("defense", "Defense Enabled"),
                        ("woodcutting", "Woodcutting Enabled"),
                        ("mining", "Pickaxes Enabled"),
                        ("foraging", "Foraging Enabled"),
                        ("fishing", "Fishing Enabled"),
                        ("running", "Running Enabled"),
                        ("jumping", "Jumping Enabled"),
                        ("swimming", "Swimming Enabled"),
                        ("riding", "Riding Enabled"),
                        ("dodging", "Dodging Enabled"),
                        ("crafting", "Crafting Enabled")
                    })
                {
                    // Each skill's switch is read once, and its overlap is added in the array's
                    // order.
                    if (sourceSwitch(
                        Grindstone,
                        setting) != false)
                    {
                        result.Add(new SagaOverlap(
                            module,
                            Grindstone,
                            "GrindstoneSkills"));
                    }
                }
                // Sneaking claims both sneak modules unless already claimed.
                if (sourceSwitch(Grindstone, "Sneaking Enabled") !=
                    false)
                {
                    foreach (var module in new[]
                             {
                                 "sneak_speed",
                                 "sneak_effects"
                             })
                    {
                        if (!result.Exists(
                            overlap => overlap.Module == module))
                        {
                            result.Add(new SagaOverlap(
                                module,
                                Grindstone,
                                "GrindstoneSkills"));
                        }
                    }
                }
                if (sourceSwitch(Grindstone, "Catch Up") != false)
                {
                    result.Add(new SagaOverlap(
                        "catchup",
                        Grindstone,
                        "GrindstoneSkills"));
                }
                if (sourceSwitch(
                       Grindstone,
                       "Weapon Mastery Enabled") != false)
                {
                    result.Add(new SagaOverlap(
                        "weaponmastery",
                        Grindstone,
                        "GrindstoneSkills"));
                }
                // Progression always overlaps while Grindstone is installed.
                result.Add(new SagaOverlap(
                    "progression",
                    Grindstone,
                    "GrindstoneSkills"));
            }
            // Entries follow the order of the checks above, and no module id appears twice. The
            // only ids two plugins can claim are the sneak modules, which the Exists check guards.
            // With only Grindstone installed and every switch false, the list holds just
            // progression.
            return result;
        }
    }
}
