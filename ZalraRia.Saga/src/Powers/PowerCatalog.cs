/*
 * Describes the Mastery powers each boss grants and turns them into effect values. PowerCatalog
 * holds a built-in table of seven features per boss, each with a default value and a function that
 * expands a value into EffectValue records. PowerEffects.FromFeatures supplies a value for each
 * feature and keeps only the features at or below the mastery level. PowerDefinitions builds the
 * same kind of per-level effect lists from MiniYaml text, collecting errors instead of throwing.
 * PowerCommand validates a versioned binary command naming a player and a boss, PowerCommandRoute
 * chooses where such a command is handled, and PowerRecharge combines and formats cooldown timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Saga.Powers;

/// <summary>Pure Mastery catalog. Owns names, prefabs, ordering, effects and bounds.</summary>
public static class PowerCatalog
{
    private const FeatureKind F = FeatureKind.Fraction;

    /// <summary>
    /// Rows come in boss order, indexed 1 to 7 within each boss, and a row is unlocked once mastery
    /// reaches its index. The number after the kind is the default value; rows using F have the
    /// Fraction kind. The Moder index 6 row is built directly because one value expands into two
    /// effects: WindMovement gets v and WindRunStaminaCost gets -v, so .25 gives +0.25 and -0.25.
    /// </summary>
    private static readonly PowerFeature[] features =
    {
        Number(Boss.Eikthyr,1,"Run stamina cost",F,-.30f,PowerEffect.RunStaminaCost),
        Number(Boss.Eikthyr,2,"Jump stamina cost",F,-.30f,PowerEffect.JumpStaminaCost),
        Number(Boss.Eikthyr,3,"Swim stamina cost",F,-.30f,PowerEffect.SwimStaminaCost),
        Number(Boss.Eikthyr,4,"Movement speed",F,.03f,PowerEffect.MovementSpeed),
        Number(Boss.Eikthyr,5,"Stamina regeneration",F,.15f,PowerEffect.StaminaRegen),
        Number(Boss.Eikthyr,6,"Fall damage",F,-.35f,PowerEffect.FallDamage),
        Number(Boss.Eikthyr,7,"Dodge stamina cost",F,-.25f,PowerEffect.DodgeStaminaCost),
        Number(Boss.TheElder,1,"Health regeneration",F,.15f,PowerEffect.HealthRegen),
        Number(Boss.TheElder,2,"Chopping damage",F,.30f,PowerEffect.DamageDealt,"Chop"),
        Number(Boss.TheElder,3,"Pickaxe damage",F,.30f,PowerEffect.DamageDealt,"Pickaxe"),
        Number(Boss.TheElder,4,"Carry weight",FeatureKind.CarryWeight,75f,PowerEffect.CarryWeight),
        Number(Boss.TheElder,5,"Woodcutting skill",FeatureKind.SkillLevels,12f,PowerEffect.SkillLevel,"WoodCutting"),
        Number(Boss.TheElder,6,"Pickaxes skill",FeatureKind.SkillLevels,12f,PowerEffect.SkillLevel,"Pickaxes"),
        Number(Boss.TheElder,7,"Regeneration tick",FeatureKind.HealthTick,1f,PowerEffect.HealthTick),
        Resist(Boss.Bonemass,1,"Blunt",Resistance.SlightlyResistant),
        Resist(Boss.Bonemass,2,"Slash",Resistance.SlightlyResistant),
        Resist(Boss.Bonemass,3,"Pierce",Resistance.SlightlyResistant),
        Number(Boss.Bonemass,4,"Block stamina cost",F,-.50f,PowerEffect.BlockStaminaCost),
        Resist(Boss.Bonemass,5,"Poison",Resistance.Resistant),
        Number(Boss.Bonemass,6,"Armor",FeatureKind.Armor,6f,PowerEffect.Armor),
        Number(Boss.Bonemass,7,"Stagger taken",F,-.25f,PowerEffect.StaggerTaken),
        Resist(Boss.Moder,1,"Frost",Resistance.Resistant),
        Toggle(Boss.Moder,2,"Cold immunity",PowerEffect.ColdResistance),
        Toggle(Boss.Moder,3,"Sailing tailwind",PowerEffect.SailingPower),
        Number(Boss.Moder,4,"Carry weight",FeatureKind.CarryWeight,150f,PowerEffect.CarryWeight),
        Number(Boss.Moder,5,"Movement speed",F,.05f,PowerEffect.MovementSpeed),
        new(Boss.Moder,6,"Wind at your back",F,.25f,v=>new[]{new EffectValue(PowerEffect.WindMovement,(float)v),new EffectValue(PowerEffect.WindRunStaminaCost,-(float)v)}),
        Number(Boss.Moder,7,"Swim speed",F,.25f,PowerEffect.SwimSpeed),
        Resist(Boss.Yagluth,1,"Lightning",Resistance.Resistant),
        Number(Boss.Yagluth,2,"Melee damage",F,.05f,PowerEffect.DamageDealt,"Melee"),
        Number(Boss.Yagluth,3,"Farming skill",FeatureKind.SkillLevels,12f,PowerEffect.SkillLevel,"Farming"),
        Number(Boss.Yagluth,4,"Elemental damage",F,.05f,PowerEffect.DamageDealt,"Elemental"),
        Number(Boss.Yagluth,5,"Skill gain rate",F,.15f,PowerEffect.SkillGain,"All"),
        Number(Boss.Yagluth,6,"Armor multiplier",F,.10f,PowerEffect.ArmorMultiplier),
        Number(Boss.Yagluth,7,"All damage",F,.05f,PowerEffect.DamageDealt,"All"),
        Resist(Boss.Queen,1,"Poison",Resistance.Resistant),
        Number(Boss.Queen,2,"Sneak stamina cost",F,-.50f,PowerEffect.SneakStaminaCost),
        Number(Boss.Queen,3,"Eitr regeneration",F,.50f,PowerEffect.EitrRegen),
        Number(Boss.Queen,4,"Stealth",F,.25f,PowerEffect.Stealth),
        Number(Boss.Queen,5,"Noise",F,-.25f,PowerEffect.Noise),
        Number(Boss.Queen,6,"Elemental Magic skill",FeatureKind.SkillLevels,12f,PowerEffect.SkillLevel,"ElementalMagic"),
        Number(Boss.Queen,7,"Blood Magic skill",FeatureKind.SkillLevels,12f,PowerEffect.SkillLevel,"BloodMagic"),
        Resist(Boss.Fader,1,"Fire",Resistance.Resistant),
        Number(Boss.Fader,2,"Adrenaline gain",F,.50f,PowerEffect.AdrenalineGain),
        Number(Boss.Fader,3,"Stagger taken",F,-.25f,PowerEffect.StaggerTaken),
        Number(Boss.Fader,4,"Attack stamina cost",F,-.20f,PowerEffect.AttackStaminaCost),
        Number(Boss.Fader,5,"Armor",FeatureKind.Armor,8f,PowerEffect.Armor),
        Number(Boss.Fader,6,"Timed block bonus",F,.50f,PowerEffect.TimedBlockBonus),
        Number(Boss.Fader,7,"Health regeneration",F,.20f,PowerEffect.HealthRegen),
        Resist(Boss.Kall,1,"Frost",Resistance.VeryResistant),
        Number(Boss.Kall,2,"Frost damage",F,.15f,PowerEffect.DamageDealt,"Frost"),
        Number(Boss.Kall,3,"Health regeneration",F,.15f,PowerEffect.HealthRegen),
        Number(Boss.Kall,4,"Movement speed",F,.05f,PowerEffect.MovementSpeed),
        Number(Boss.Kall,5,"Armor",FeatureKind.Armor,10f,PowerEffect.Armor),
        Number(Boss.Kall,6,"Stamina regeneration",F,.20f,PowerEffect.StaminaRegen),
        Number(Boss.Kall,7,"All damage",F,.05f,PowerEffect.DamageDealt,"All"),
    };

    /// <summary>
    /// Read-only view over the table array, so callers cannot replace or reorder rows through it.
    /// </summary>
    public static IReadOnlyList<PowerFeature> Features { get; } = Array.AsReadOnly(features);
    /// <summary>
    /// The enum member name, which is the exact key PowerDefinitions.Parse requires for a boss
    /// entry.
    /// </summary>
    public static string Name(Boss boss) => boss.ToString();
    public static string DisplayName(Boss boss) => boss switch
    {
        Boss.Kall => "Kall Fimbulbringer",
        Boss.Queen => "The Queen",
        Boss.TheElder => "The Elder",
        _ => boss.ToString()
    };
    /// <summary>
    /// Prefab names are also accepted by TryParse; an enum value with no case here throws
    /// ArgumentException.
    /// </summary>
    public static string Prefab(Boss boss) => boss switch
    {
        Boss.Eikthyr => "Eikthyr",
        Boss.TheElder => "gd_king",
        Boss.Bonemass => "Bonemass",
        Boss.Moder => "Dragon",
        Boss.Yagluth => "GoblinKing",
        Boss.Queen => "SeekerQueen",
        Boss.Fader => "Fader",
        Boss.Kall => "FrozenKing_p3",
        _ => throw new ArgumentException("Unknown boss.", nameof(boss))
    };
    /// <summary>
    /// Matches the trimmed text against the boss name ignoring case, or against the prefab name
    /// exactly. So " moder " and "Dragon" both give Moder, while "dragon" fails. Null text never
    /// matches.
    /// </summary>
    public static bool TryParse(string? text, out Boss boss)
    {
        foreach (Boss item in Enum.GetValues(typeof(Boss)))
            if (string.Equals(text?.Trim(), Name(item), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text?.Trim(), Prefab(item), StringComparison.Ordinal)) { boss = item; return true; }
        // On failure boss is still set to Eikthyr, so only the return value tells whether parsing
        // succeeded.
        boss = Boss.Eikthyr;
        return false;
    }
    /// <summary>
    /// The power number is the boss's underlying enum value plus one, so a boss with value 0 gets
    /// "4 - Power 1 - " followed by its display name.
    /// </summary>
    public static string Section(Boss boss) => "4 - Power " + ((int)boss + 1) + " - " + DisplayName(boss);
    /// <summary>
    /// Returns a new list of that boss's rows in table order, which is ascending index.
    /// </summary>
    public static IReadOnlyList<PowerFeature> For(Boss boss) => features.Where(f => f.Power == boss).ToList();
    /// <summary>
    /// Bounds for each numeric value kind; Resistance, Toggle and any other kind get null.
    /// </summary>
    public static (float minimum, float maximum)? Range(FeatureKind kind) => kind switch
    {
        FeatureKind.Fraction => (-1f, 5f),
        FeatureKind.CarryWeight => (0f, 1000f),
        FeatureKind.Armor => (0f, 200f),
        FeatureKind.SkillLevels => (0f, 100f),
        FeatureKind.HealthTick => (-50f, 50f),
        _ => null
    };
    /// <summary>
    /// Builds one effect carrying the value and an optional target such as a damage type or skill.
    /// The value arrives as object, so it must be a boxed float for the unboxing cast to succeed.
    /// </summary>
    private static PowerFeature Number(Boss power,int index,string name,FeatureKind kind,float value,PowerEffect effect,string target="") =>
        new(power,index,name,kind,value,v=>[new EffectValue(effect,(float)v,target)]);
    /// <summary>
    /// The effect stores 0 as its number, the damage type as target and the supplied Resistance as
    /// its level. The display name is the type plus " resistance".
    /// </summary>
    private static PowerFeature Resist(Boss power,int index,string type,Resistance value)
        => new(power,index,type+" resistance",FeatureKind.Resistance,value,v=>[new EffectValue(PowerEffect.Resistance,0,type,(Resistance)v)]);
    /// <summary>
    /// Toggle rows default to true and ignore the supplied value, so the effect always comes out
    /// enabled.
    /// </summary>
    private static PowerFeature Toggle(Boss power,int index,string name,PowerEffect effect) =>
        new(power,index,name,FeatureKind.Toggle,true,_=>[new EffectValue(effect,0,"",Resistance.Normal,true)]);
}

public readonly struct PowerCommand
{
    public readonly long Player; public readonly string Boss; public readonly int Count; public readonly bool Reset;
    /// <summary>
    /// Rejects player 0, a blank boss, a boss over 64 characters or containing CR, LF, comma or
    /// colon, and a count outside 0 to 1,000,000. Count 0 is allowed only with reset, so
    /// (5,"Moder",0,false) throws while (5,"Moder",0,true) passes.
    /// </summary>
    public PowerCommand(long player, string boss, int count, bool reset)
    { if (player==0||string.IsNullOrWhiteSpace(boss)||boss.Length>64||boss.IndexOfAny(new[]{'\r','\n',',',':'})>=0||count<0||count>1000000||(!reset&&count==0)) throw new ArgumentException("Invalid power command"); Player=player;Boss=boss;Count=count;Reset=reset; }
    /// <summary>
    /// Layout: version byte 1, Int64 player, BinaryWriter's length-prefixed UTF-8 boss, Int32
    /// count, then one byte for reset. The writer leaves the stream open so ToArray can read it
    /// after the flush.
    /// </summary>
    public byte[] Encode() { using var stream=new System.IO.MemoryStream(); using(var writer=new System.IO.BinaryWriter(stream,System.Text.Encoding.UTF8,true)){writer.Write((byte)1);writer.Write(Player);writer.Write(Boss);writer.Write(Count);writer.Write(Reset);writer.Flush();return stream.ToArray();} }
    /// <summary>
    /// The 256-byte cap fits the largest valid command: 1 + 8 + a 2-byte length + at most 192 UTF-8
    /// bytes for 64 characters + 4 + 1 = 208.
    /// </summary>
    public static PowerCommand Decode(byte[]? bytes){ if(bytes==null||bytes.Length>256)throw new FormatException("Power command size");
      using var stream=new System.IO.MemoryStream(bytes,false); using var reader=new System.IO.BinaryReader(stream,System.Text.Encoding.UTF8,true);
      // Fields are read in the order Encode writes them and pass through the constructor, so
      // invalid values raise ArgumentException rather than FormatException. A short buffer fails
      // inside BinaryReader, and leftover bytes are refused.
      if(reader.ReadByte()!=1)throw new FormatException("Power command version");var command=new PowerCommand(reader.ReadInt64(),reader.ReadString(),reader.ReadInt32(),reader.ReadBoolean());if(stream.Position!=stream.Length)throw new FormatException("Trailing power command bytes");return command;
    }
}
public static class PowerCommandRoute
{
    /// <summary>
    /// With the avatar present, this machine handles the command if the avatar is its own,
    /// otherwise the owner does. With it absent, the owner is used only when the zdo is known,
    /// otherwise the result is Unavailable.
    /// </summary>
    public static PowerRoute Choose(bool avatarHere,bool avatarIsMine,bool zdoKnown)=>!avatarHere?(zdoKnown?PowerRoute.Owner:PowerRoute.Unavailable):(avatarIsMine?PowerRoute.ThisMachine:PowerRoute.Owner);
}

public static class PowerEffects
{
    /// <summary>
    /// Calls value once per unlocked row to get that row's value: a float for numeric rows, a
    /// Resistance for resistance rows, anything for toggles. The effects are flattened in catalog
    /// order, so mastery 3 yields the effects of rows 1 to 3.
    /// </summary>
    public static IReadOnlyList<EffectValue> FromFeatures(Boss boss,int mastery,Func<PowerFeature,object> value)
        => PowerCatalog.For(boss).Where(f=>f.Index<=mastery).SelectMany(f=>f.Effects(value(f))).ToArray();
    /// <summary>
    /// Takes forced when given, otherwise earned, floored at 0, then caps it by levels clamped to
    /// 0..100. Earned 5 with 7 levels gives 5; forced 9 with 7 levels gives 7; forced -2 gives 0;
    /// 150 levels caps at 100.
    /// </summary>
    public static int EffectiveMastery(int earned,int? forced,int levels)
        => Math.Min(Math.Min(100,Math.Max(0,levels)),Math.Max(0,forced??earned));
}

public sealed class PowerDefinitions
{
    /// <summary>
    /// Maps boss to level number to effects; SortedDictionary keeps levels ascending, so Effects
    /// returns them in level order.
    /// </summary>
    private readonly Dictionary<Boss, SortedDictionary<int, List<EffectValue>>> powers;
    private PowerDefinitions(Dictionary<Boss, SortedDictionary<int, List<EffectValue>>> powers) => this.powers = powers;
    public bool Lists(Boss boss) => powers.ContainsKey(boss);
    /// <summary>
    /// Gives the highest level number, not how many levels exist: levels 1 and 5 give 5. An
    /// unlisted boss, or one with no levels, gives 0.
    /// </summary>
    public int LevelCount(Boss boss) => powers.TryGetValue(boss, out var levels) && levels.Count > 0 ? levels.Keys.Max() : 0;
    /// <summary>
    /// Gathers every level at or below mastery, so mastery 4 over levels 1, 3 and 5 yields the
    /// effects of 1 and 3.
    /// </summary>
    public IReadOnlyList<EffectValue> Effects(Boss boss, int mastery) => powers.TryGetValue(boss, out var levels)
        ? levels.Where(p => p.Key <= mastery).SelectMany(p => p.Value).ToArray()
        : Array.Empty<EffectValue>();

    /// <summary>
    /// Allowed targets for SkillLevel, SkillGain and AttackDamage, matched case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Skills = new("Swords Knives Clubs Polearms Spears Blocking Axes Bows ElementalMagic BloodMagic Unarmed Pickaxes WoodCutting Crossbows Jump Sneak Run Swim Fishing Cooking Farming Crafting Dodge Ride All".Split(' '), StringComparer.Ordinal);
    /// <summary>
    /// Allowed targets for DamageDealt and Resistance; Pure is also excluded for Resistance.
    /// </summary>
    private static readonly HashSet<string> Damage = new("Blunt Slash Pierce Chop Pickaxe Fire Frost Lightning Poison Spirit Pure Melee Elemental All".Split(' '), StringComparer.Ordinal);
    /// <summary>
    /// Parsing does not stop on errors: each bad boss, level, effect or value is reported and
    /// skipped, and everything else is still returned.
    /// </summary>
    public static PowerDefinitions Parse(string? text, out List<string> errors)
    {
        errors = new(); var root = Conversion.MiniYaml.Parse(text, errors);
        var result = new Dictionary<Boss, SortedDictionary<int, List<EffectValue>>>();
        foreach (var entry in root.Entries)
        {
            // TryParse also accepts prefab names, other letter case and surrounding spaces, but
            // the exact comparison rejects all of these. So "moder" or "Dragon" counts as an
            // unknown power.
            if (!PowerCatalog.TryParse(entry.Key, out var boss) || entry.Key != PowerCatalog.Name(boss)) { errors.Add("Unknown power: "+entry.Key); continue; }
            // The boss is stored before its levels are checked, so Lists reports it even when
            // every level is invalid.
            var levels = new SortedDictionary<int, List<EffectValue>>(); result[boss] = levels;
            // Distinct skill targets are counted per effect across all levels of this boss, not
            // per level.
            var skillTargets = new Dictionary<PowerEffect, HashSet<string>>();
            foreach (var level in entry.Value.Entries)
            {
                if (!int.TryParse(level.Key,out var mastery)||mastery<1||mastery>100){errors.Add("Invalid level: "+level.Key);continue;}
                // Because the list is assigned by key, a repeated level number replaces the
                // earlier list.
                var values = new List<EffectValue>(); levels[mastery]=values;
                foreach (var item in level.Value.Entries)
                {
                    // IsDefined rejects numeric strings that Enum.TryParse accepts but that match
                    // no member.
                    if (!Enum.TryParse<PowerEffect>(item.Key,out var effect)||!Enum.IsDefined(typeof(PowerEffect),effect)){errors.Add("Unknown effect: "+item.Key);continue;}
                    // Interval must be above 0 and MinHealth within 0 to 1. Health is stored
                    // without a target. Interval and MinHealth are stored with their field name as
                    // target, but only when they differ from 10 and 0, so Interval 10 and
                    // MinHealth 0 add nothing.
                    if (effect==PowerEffect.HealthTick)
                    {
                        var hasHealth=false;
                        foreach(var field in item.Value.Entries)
                        {
                            if(field.Key!="Health"&&field.Key!="Interval"&&field.Key!="MinHealth"){errors.Add("Invalid health tick field: "+field.Key);continue;}
                            float number;
                            if(!Number(field.Value.Scalar,out number)||(field.Key=="Interval"&&number<=0)||(field.Key=="MinHealth"&&(number<0||number>1))){errors.Add("Invalid health tick value: "+field.Key);continue;}
                            if(field.Key=="Health")
                            {
                                hasHealth=true;
                                if(number!=0)values.Add(new EffectValue(effect,number));
                            }
                            else if(field.Key=="Interval"?number!=10:number!=0)values.Add(new EffectValue(effect,number,field.Key));
                        }
                        // A missing Health is reported, but any Interval or MinHealth already
                        // added stays in the level. Health 0 counts as present yet adds no effect.
                        if(!hasHealth)errors.Add("HealthTick requires Health");
                        continue;
                    }
                    if (effect==PowerEffect.Resistance||effect==PowerEffect.DamageDealt||effect==PowerEffect.SkillLevel||effect==PowerEffect.SkillGain||effect==PowerEffect.AttackDamage)
                    {
                        foreach (var target in item.Value.Entries)
                        {
                            bool isSkill = effect==PowerEffect.SkillLevel||effect==PowerEffect.SkillGain||effect==PowerEffect.AttackDamage;
                            if (!(isSkill ? Skills : Damage).Contains(target.Key)||(effect==PowerEffect.Resistance&&target.Key=="Pure")) { errors.Add("Invalid target: "+target.Key); continue; }
                            // Normal is accepted but not stored.
                            if (effect==PowerEffect.Resistance) { if(!Enum.TryParse<Resistance>(target.Value.Scalar,out var value)||!Enum.IsDefined(typeof(Resistance),value)) errors.Add("Invalid resistance: "+target.Value.Scalar); else if(value!=Resistance.Normal) values.Add(new EffectValue(effect,0,target.Key,value)); continue; }
                            if (!Number(target.Value.Scalar,out var number)){errors.Add("Invalid number: "+target.Value.Scalar);continue;}
                            // Zero is skipped before the skill-target check, so a zero entry never
                            // takes up a target slot.
                            if(number==0)continue;
                            // SkillLevel may name two distinct skills per boss, SkillGain and
                            // AttackDamage one each, and repeating a counted target is allowed.
                            // Farming at level 1, then Swords and Bows at level 2, rejects Bows.
                            if(isSkill){if(!skillTargets.TryGetValue(effect,out var targets))skillTargets[effect]=targets=new(StringComparer.Ordinal); if(!targets.Contains(target.Key)&&targets.Count>= (effect==PowerEffect.SkillLevel?2:1)){errors.Add("Too many skill targets for "+effect);continue;} targets.Add(target.Key);}
                            values.Add(new EffectValue(effect,number,target.Key));
                        }
                        continue;
                    }
                    // These effects take true or false, parsed ignoring case; false is valid but
                    // stores nothing.
                    if (effect==PowerEffect.ColdResistance||effect==PowerEffect.SailingPower||effect==PowerEffect.DoubleImpactDamage||effect==PowerEffect.TamingBoost)
                    {
                        if(!bool.TryParse(item.Value.Scalar,out var enabled)){errors.Add("Invalid toggle: "+item.Key);continue;}
                        if(enabled)values.Add(new EffectValue(effect,0,"",Resistance.Normal,true));
                        continue;
                    }
                    // Every other effect is a single number; zero is valid but not stored.
                    float amount; if(!Number(item.Value.Scalar,out amount)){errors.Add("Invalid number: "+item.Key);continue;}
                    if(amount!=0)values.Add(new EffectValue(effect,amount));
                }
            }
        }
        return new(result);
    }
    /// <summary>
    /// Uses invariant culture with NumberStyles.Float, so "1.5" and "-2e1" parse under any system
    /// locale and thousands separators fail. NaN and infinity are rejected.
    /// </summary>
    private static bool Number(string text,out float number)=>
        float.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out number)&&!float.IsNaN(number)&&!float.IsInfinity(number);
}

public static class PowerRecharge
{
    /// <summary>A new timer and a prior timer combine into the longer of the two.</summary>
    public static float Shared(float first,float next)=>Math.Max(Valid(first),Valid(next));
    /// <summary>
    /// Rounds up to whole seconds and prints minutes and zero-padded seconds: 61.2 becomes 62 and
    /// "1:02", 3600 gives "60:00", and NaN or negative input gives "0:00".
    /// </summary>
    public static string TimeLeft(float seconds)
    {
        double whole = Math.Ceiling(Valid(seconds));
        return Math.Floor(whole/60).ToString("0",System.Globalization.CultureInfo.InvariantCulture)+":"+(whole%60).ToString("00",System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// NaN, infinity and negative values collapse to 0, so Shared with one broken timer returns the
    /// other.
    /// </summary>
    private static float Valid(float seconds)=>float.IsNaN(seconds)||float.IsInfinity(seconds)||seconds<0?0:seconds;
}
