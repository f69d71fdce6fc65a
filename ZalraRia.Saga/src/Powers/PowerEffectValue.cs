/*
 * EffectValue is an immutable record of one effect, holding a number, an optional target, a
 * resistance modifier and a flag, and equality compares all five fields. PowerFeature pairs a
 * setting, made of a key and a typed default, with a function that turns the configured value into
 * effect values. Effects returns nothing when the configured value means disabled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Saga.Powers
{
    /// <summary>Immutable effect atom. Missing tokens mean no effect, never a default assertion.</summary>
    public readonly struct EffectValue : IEquatable<EffectValue>
    {
        public EffectValue(PowerEffect effect, float number, string target = "", Resistance modifier = Resistance.Normal, bool flag = false)
        {
            Effect = effect;
            Number = number;
            // A null target becomes "", so Equals, GetHashCode and ToString can use Target without
            // null checks.
            Target = target ?? "";
            Modifier = modifier;
            Flag = flag;
        }

        public PowerEffect Effect { get; }
        public float Number { get; }
        public string Target { get; }
        public Resistance Modifier { get; }
        public bool Flag { get; }
        public bool Equals(EffectValue other)
            => Effect == other.Effect && Number.Equals(other.Number) && Target == other.Target &&
               Modifier == other.Modifier && Flag == other.Flag;
        public override bool Equals(object obj) => obj is EffectValue effect && Equals(effect);
        /// <summary>
        /// Modifier and Flag are left out of the hash, and values that compare equal still hash
        /// alike.
        /// </summary>
        public override int GetHashCode() => ((int)Effect * 397) ^ Number.GetHashCode() ^ Target.GetHashCode();
        /// <summary>
        /// The printed value depends on the effect: Modifier for Resistance, true or false for the
        /// four flag effects, and otherwise Number in round-trip invariant form. For example, a
        /// numeric effect E with target "T" and number 1.5 prints "E.T=1.5".
        /// </summary>
        public override string ToString()
            => Effect + (Target.Length > 0 ? "." + Target : "") + "=" +
               (Effect == PowerEffect.Resistance ? Modifier.ToString() :
               Effect == PowerEffect.ColdResistance || Effect == PowerEffect.SailingPower ||
               Effect == PowerEffect.DoubleImpactDamage || Effect == PowerEffect.TamingBoost ? (Flag ? "true" : "false") :
               Number.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The key shown to the user is built from Index and Name.
    /// </summary>
    public sealed class PowerFeature
    {
        internal PowerFeature(Boss power, int index, string name, FeatureKind kind, object defaultValue,
            Func<object, EffectValue[]> effects)
        {
            Power = power; Index = index; Name = name; Kind = kind; Default = defaultValue; this.effects = effects;
        }

        public Boss Power { get; }
        public int Index { get; }
        public string Name { get; }
        public FeatureKind Kind { get; }
        public object Default { get; }

        /// <summary>The exact key of the feature's setting.</summary>
        public string Key => "Feature " + Index + " - " + Name;

        /// <summary>Disabled features, including a disabled second token, produce no effect tokens.</summary>
        public IReadOnlyList<EffectValue> Effects(object value)
        {
            // A null value or one of another runtime type falls back to Default, so a double
            // passed for a float default uses the default. Default must not be null.
            var configured = value != null && value.GetType() == Default.GetType() ? value : Default;
            // Zero means disabled; equality against a generated default would misread a user disabling a nonzero default.
            if ((configured is float f && (f == 0f || float.IsNaN(f) || float.IsInfinity(f))) ||
                (configured is Resistance r && r == Resistance.Normal) ||
                (configured is bool b && !b))
                return Array.Empty<EffectValue>();
            // The effect function always receives a value of Default's type.
            return effects(configured);
        }
        public override string ToString() => Power + " " + Key;
        /// <summary>
        /// Turns an enabled configured value into its effect values.
        /// </summary>
        private readonly Func<object, EffectValue[]> effects;
    }
}
