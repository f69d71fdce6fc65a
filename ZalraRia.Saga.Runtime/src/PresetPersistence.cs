/*
 * Saves the current values of several entries from one BepInEx configuration file without a
 * partial write reaching the live file. It snapshots the values, copies the file to a uniquely
 * named staging file, and loads that copy as a second ConfigFile with matching bindings. It saves
 * and reloads the copy to check that each value round-trips. The live file is swapped only if its
 * bytes are unchanged since they were read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace ZalraRia.Saga.Runtime
{
    static class PresetPersistence
    {
        internal static void Save(IReadOnlyList<ConfigEntryBase> entries)
        {
            if (entries == null)
                throw new ArgumentNullException(nameof(entries));
            if (entries.Count == 0)
                throw new ArgumentException("A preset save needs at least one entry.", nameof(entries));
            // The first entry fixes the owning file, and every later entry must match it.
            ConfigFile owner = entries[0]?.ConfigFile ?? throw new ArgumentException("A preset entry is missing.", nameof(entries));
            HashSet<ConfigEntryBase> distinct = new HashSet<ConfigEntryBase>();
            List<(ConfigEntryBase entry, object value, string serialized)> prepared = new List<(ConfigEntryBase, object, string)>();
            foreach (ConfigEntryBase entry in entries)
            {
                // The ReferenceEquals test rejects an entry that is no longer the one registered
                // under its definition.
                if (entry == null || entry.ConfigFile != owner || !distinct.Add(entry) ||
                    !owner.ContainsKey(entry.Definition) || !ReferenceEquals(owner[entry.Definition], entry))
                    throw new ArgumentException("Preset entries must be distinct current entries from one configuration file.", nameof(entries));
                // Values and their serialized text are captured before any file work, so every
                // later check compares against this moment.
                prepared.Add((entry, entry.BoxedValue, TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)));
            }

            string path = Path.GetFullPath(owner.ConfigFilePath);
            // A fresh GUID name with FileMode.CreateNew means an existing file is never opened as
            // staging.
            string staging = path + ".preset-" + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] original = File.Exists(path) ? File.ReadAllBytes(path) : null;
            bool staged = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set as soon as the file exists, so the finally block removes it even if the
                    // copy fails.
                    staged = true;
                    if (original != null) stream.Write(original, 0, original.Length);
                }
                // The replica reads the copied bytes; turning off SaveOnConfigSet stops each
                // BoxedValue assignment from writing, leaving one Save below.
                ConfigFile replica = new ConfigFile(staging, false) { SaveOnConfigSet = false };
                // Single throws unless exactly one public generic three-parameter Bind takes a
                // ConfigDefinition first.
                MethodInfo bind = typeof(ConfigFile).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Single(method =>
                        method.Name == "Bind" &&
                        method.IsGenericMethodDefinition &&
                        method.GetParameters().Length == 3 &&
                        method.GetParameters()[0].ParameterType == typeof(ConfigDefinition));
                var replicas = new List<(ConfigEntryBase entry, string serialized)>();
                foreach (var item in prepared)
                {
                    Type settingType = item.entry.SettingType;
                    ConfigEntryBase copy = (ConfigEntryBase)bind.MakeGenericMethod(settingType).Invoke(
                        replica,
                        new object[] { item.entry.Definition, item.entry.DefaultValue, item.entry.Description });
                    copy.BoxedValue = item.value;
                    if (TomlTypeConverter.ConvertToString(copy.BoxedValue, copy.SettingType) != item.serialized)
                        throw new IOException("The configuration serializer changed a preset value.");
                    replicas.Add((copy, item.serialized));
                }
                replica.Save();
                using (FileStream file = new FileStream(staging, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    file.Flush(true);
                }

                // Reload rereads the staging file into the bound copies, so each copy must still
                // serialize to its snapshot text.
                replica.Reload();
                foreach (var saved in replicas)
                {
                    if (TomlTypeConverter.ConvertToString(saved.entry.BoxedValue, saved.entry.SettingType) != saved.serialized)
                        throw new IOException("A saved preset value failed readback.");
                }
                byte[] expected = File.ReadAllBytes(staging);
                // With no original, any file now at the path fails this check; otherwise a missing
                // file or changed bytes fail it.
                if (original == null ? File.Exists(path) : !File.Exists(path) || !original.AsSpan().SequenceEqual(File.ReadAllBytes(path)))
                    throw new IOException("The configuration changed on disk during the preset edit.");
                // File.Replace needs an existing destination, while File.Move needs none.
                if (original == null) File.Move(staging, path);
                else File.Replace(staging, path, null);
                // The staging file has now been renamed into place, so the finally block must not
                // delete it.
                staged = false;
                if (!expected.AsSpan().SequenceEqual(File.ReadAllBytes(path)))
                    throw new IOException("The published preset configuration failed readback.");
            }
            finally
            {
                if (staged && File.Exists(staging)) File.Delete(staging);
            }
        }
    }
}
