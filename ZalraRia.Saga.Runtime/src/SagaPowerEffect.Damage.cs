using System;
using System.Collections.Generic;

namespace ZalraRia.Saga.Runtime;

public sealed partial class SagaPowerEffect
{
    private static readonly HitData.DamageType[] melee = { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce };
    private static readonly HitData.DamageType[] elemental = { HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning };
    private static readonly HitData.DamageType[] all =
    {
        HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Chop,
        HitData.DamageType.Pickaxe, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
        HitData.DamageType.Poison, HitData.DamageType.Spirit
    };

    /// <summary>
    /// The game's damage types a definition's damage target stands for: a single type by its
    /// name, Pure for the generic Damage slot, Melee for blunt, slash and pierce, Elemental for
    /// fire, frost and lightning, and All for every single type (not the generic slot, which
    /// ModifyAttack adds itself). An unknown or empty target gives none.
    /// </summary>
    private static IEnumerable<HitData.DamageType> DamageTypes(string target)
    {
        switch (target)
        {
            case "Pure": return new[] { HitData.DamageType.Damage };
            case "Melee": return melee;
            case "Elemental": return elemental;
            case "All": return all;
        }
        foreach (var type in all)
            if (type.ToString() == target) return new[] { type };
        return Array.Empty<HitData.DamageType>();
    }
}
