using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Saga.Config
{
    /// <summary>
    /// One preset selector, the settings it sets, and the value bundle of each preset. Custom has
    /// an empty bundle, so choosing it changes nothing.
    /// </summary>
    public sealed class SagaPresetGroup
    {
        private readonly IReadOnlyDictionary<SagaPreset, IReadOnlyDictionary<SagaSetting, object>> bundles;

        public SagaPresetGroup(SagaSetting<SagaPreset> selector, SagaSetting[] members,
            IReadOnlyDictionary<SagaPreset, IReadOnlyDictionary<SagaSetting, object>> bundles)
        {
            Selector = selector ?? throw new ArgumentNullException(nameof(selector));
            Members = Array.AsReadOnly(members ?? throw new ArgumentNullException(nameof(members)));
            this.bundles = bundles ?? throw new ArgumentNullException(nameof(bundles));
        }

        public SagaSetting<SagaPreset> Selector { get; }
        public IReadOnlyList<SagaSetting> Members { get; }

        /// <summary>
        /// A fresh copy of the preset's bundle. Relaxed leaves out the members it keeps as they are
        /// (see SagaPresets.KeepsCurrentValue). A value that names no preset reads as the selector's
        /// Normalize reads it.
        /// </summary>
        public IDictionary<SagaSetting, object> Values(SagaPreset preset)
        {
            preset = Selector.Normalize(preset);
            if (preset == SagaPreset.Custom)
                return new Dictionary<SagaSetting, object>();
            if (!bundles.TryGetValue(preset, out var bundle))
                throw new ArgumentException("Unknown preset.", nameof(preset));
            return bundle.Where(pair => !SagaPresets.KeepsCurrentValue(preset, pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// The label a loaded file should show: the selected preset while every value of its bundle
        /// is in place, otherwise Custom. Reads only; the caller writes the label.
        /// </summary>
        public SagaPreset OnLoad(SagaPreset selected, Func<SagaSetting, object> read)
        {
            if (read == null)
                throw new ArgumentNullException(nameof(read));
            selected = Selector.Normalize(selected);
            return Values(selected).All(pair => Equals(read(pair.Key), pair.Value)) ? selected : SagaPreset.Custom;
        }
    }
}
