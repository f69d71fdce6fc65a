/*
 * Tracks which preset groups were touched by setting changes and later rewrites each of them.
 * Observe is called once per changed setting and marks the groups it affects. Flush then writes
 * each marked group: it uses the Custom preset when any member changed, or otherwise the preset
 * currently read from the group's selector. Clear drops the marks without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Saga.Config
{
    public sealed class SagaPresetChanges
    {
        /// <summary>
        /// Maps each touched group to whether one of its member settings changed (true) or only its
        /// selector changed (false).
        /// </summary>
        private readonly Dictionary<SagaPresetGroup, bool> pending = new();
        public void Observe(SagaSetting setting, bool remoteClient)
        {
            if (setting == null)
                return;
            foreach (var group in SagaPresets.Groups)
            {
                if (!SagaPresets.CanWrite(group, remoteClient))
                    continue;
                var owned = group.Members.Contains(setting);
                // A member change sets true for the batch, and a later selector-only change cannot
                // undo it, so member edits win over selector edits.
                if (setting == group.Selector || owned)
                    pending[group] = owned || (pending.TryGetValue(group, out var was) && was);
            }
        }
        public void Clear() => pending.Clear();
        public void Flush(bool remoteClient, Func<SagaSetting, object> read, Action<SagaPresetGroup, IReadOnlyDictionary<SagaSetting, object>> write)
        {
            if (read == null)
                throw new ArgumentNullException(nameof(read));
            if (write == null)
                throw new ArgumentNullException(nameof(write));
            // The pending marks are copied and then cleared, so any Observe calls made while write
            // runs start a new batch instead of changing the loop that is running.
            var changes = pending.ToArray();
            pending.Clear();
            var failures = new List<Exception>();
            foreach (var change in changes)
            {
                var group = change.Key;
                if (!SagaPresets.CanWrite(group, remoteClient))
                    continue;
                // A group that fails does not stop the others; every error is gathered and thrown
                // together after the loop.
                try
                {
                    var preset = change.Value ? SagaPreset.Custom : (SagaPreset)read(group.Selector);
                    var values = new Dictionary<SagaSetting, object>(group.Values(preset)) { [group.Selector] = preset };
                    write(group, values);
                }
                catch (Exception error) { failures.Add(error); }
            }
            if (failures.Count > 0)
                throw new AggregateException("Saga preset updates failed.", failures);
        }
    }
}
