/*
 * Adds boss-kill-based passive powers to the local player and folds several attuned guardian
 * powers into the game's single guardian power slot. Kill counts and the attuned list are stored
 * as plain strings in Player.m_customData. Tick re-reads them at most twice a second, seeds them
 * from world keys, turns each attuned boss into a SagaPowerEffect status effect and redraws an
 * extra HUD panel. Harmony patches redirect the native guardian power HUD, item stand and Kall
 * altar interactions, boss deaths, and power activation to this state. Any code that changes kills
 * or attunement sets nextRefresh to 0 so the next Tick reapplies everything at once.
 */
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;
namespace ZalraRia.Saga.Runtime
{
    using Skills = global::Skills;
    using Localization = global::Localization;
    /// <summary>
    /// Holds all of its state in static fields, so one local player is served at a time, and
    /// Shutdown resets that state.
    /// </summary>
    public static class NativePowers
    {
        /// <summary>
        /// Maps the boss name used in stored kill data and commands to the creature prefab name.
        /// RegisterBoss can add entries at runtime, and KnownBossPrefab and KnownBossHash scan it
        /// in reverse to match a prefab back to a name.
        /// </summary>
        static readonly Dictionary<string,string> bosses = new Dictionary<string,string>(StringComparer.Ordinal)
        {
            ["Eikthyr"]="Eikthyr", ["TheElder"]="gd_king", ["Bonemass"]="Bonemass",
            ["Moder"]="Dragon", ["Yagluth"]="GoblinKing", ["Queen"]="SeekerQueen",
            ["Fader"]="Fader", ["Kall"]="FrozenKing_p3"
        };
        /// <summary>
        /// Seed indexes this with the numeric Boss value, so its order has to line up with the Boss
        /// enum; bosses added through RegisterBoss have no entry here.
        /// </summary>
        static readonly string[] worldKeys={"defeated_eikthyr","defeated_gdking","defeated_bonemass",
            "defeated_dragon","defeated_goblinking","defeated_queen","defeated_fader","defeated_frozenking_p3"};
        /// <summary>
        /// One SagaPowerEffect per boss, created the first time Tick needs it and passed to
        /// AddStatusEffect; Shutdown destroys them.
        /// </summary>
        static readonly Dictionary<Boss,SagaPowerEffect> templates=new Dictionary<Boss,SagaPowerEffect>();
        /// <summary>
        /// The player Tick last saw; when Player.m_localPlayer changes, Tick strips the effects
        /// from this one and clears the per-player state.
        /// </summary>
        static Player current;
        /// <summary>
        /// An unscaledTime deadline; 0 means the next Tick refreshes at once.
        /// </summary>
        static float nextRefresh;
        /// <summary>
        /// Network IDs of boss deaths already counted, so one kill adds at most one to the count;
        /// cleared when the player changes and in Shutdown.
        /// </summary>
        static readonly HashSet<ZDOID> credited=new HashSet<ZDOID>();
        static KitHudPanel hud;
        /// <summary>
        /// A key built from every input of the last HUD build; Draw rebuilds the panel only when
        /// the new key differs.
        /// </summary>
        static string hudLayout="";
        /// <summary>
        /// Set by NativeNameVisible and read by the GuardianLabel postfix, so that postfix keeps
        /// the native name label hidden while the compact panel shows the name itself.
        /// </summary>
        static bool foldNativeName;
        static UITooltip nativeTooltip;
        /// <summary>
        /// True when KitTooltip.Attach added the tooltip component, in which case
        /// RestoreNativeTooltip destroys it instead of putting the old text back.
        /// </summary>
        static bool ownsNativeTooltip;
        /// <summary>
        /// The old pair is the tooltip text found before it was taken over; the applied pair is the
        /// last text written, used to tell whether anything else has changed it since.
        /// </summary>
        static string oldTopic="", oldText="", appliedTopic="", appliedText="";
        /// <summary>
        /// Details exists only on detailed rows; IconOnly marks the small rows whose title carries
        /// just the mastery or recharge text.
        /// </summary>
        sealed class HudRow{public Boss Boss; public GameObject Root; public TMP_Text Title, Details; public Image Icon; public bool IconOnly;}
        readonly static List<HudRow> hudRows=new List<HudRow>();
        /// <summary>
        /// Public and replaceable; Mastery and Needed read whatever value it holds at call time.
        /// </summary>
        public static PowerRequirements Requirements=PowerRequirements.Defaults;
        /// <summary>
        /// Starts from parsing an empty text; Mastery, Effects, MasteryText and Tooltip use it only
        /// when AdvancedPowerConfig is on and it lists the boss.
        /// </summary>
        public static PowerDefinitions Definitions=PowerDefinitions.Parse("",out var definitionErrors);
        /// <summary>
        /// Caches the stable hash of "SagaPower_" plus the boss name; only the GuardianHud prefix
        /// reads it through PowerHash.
        /// </summary>
        static readonly Dictionary<Boss,int> powerHashes=new Dictionary<Boss,int>();

        /// <summary>
        /// Returns false for blank values, names containing a comma, colon or line break (the
        /// stored kill text uses "name:count,name:count"), a name already present, or a prefab
        /// already mapped, which keeps prefab lookups one-to-one. On success the shared saga data
        /// is invalidated.
        /// </summary>
        public static bool RegisterBoss(string name,string prefab)
        {
            if(string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(prefab)||
                name.IndexOfAny(new[]{',',':','\n','\r'})>=0||
                bosses.ContainsKey(name)||bosses.Values.Contains(prefab))return false;
            bosses.Add(name,prefab);Adopted.Grindstone.NativeSaga.Data.Invalidate();return true;
        }
        public static System.Collections.Generic.IEnumerable<string> BossNames=>bosses.Keys;
        /// <summary>
        /// Exposes RegisterBoss as a delegate under the key "RegisterBoss".
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string,Delegate> Capability()=>
            new Dictionary<string,Delegate>{["RegisterBoss"]=new Func<string,string,bool>(RegisterBoss)};
        /// <summary>
        /// Missing keys read as "", which every caller treats as no data yet.
        /// </summary>
        static string Read(Player player,string key)
        {
            if(!player.m_customData.TryGetValue(key,out var value))return "";
            return value;
        }
        /// <summary>
        /// Parses "Eikthyr:3,Moder:1" into {Eikthyr:3, Moder:1}. NumberStyles.None accepts digits
        /// only, so signs, spaces and values past int.MaxValue fail and the entry is dropped, as is
        /// any entry without exactly one colon. Stored text "" splits into one empty entry, which
        /// is dropped, giving an empty map. A repeated name keeps its last count, and names are not
        /// checked against bosses.
        /// </summary>
        static Dictionary<string,int> Kills(Player player)
        {
            var counts=new Dictionary<string,int>(StringComparer.Ordinal);
            foreach(var pair in Read(player,"saga.powers.kills").Split(','))
            {
                var part=pair.Split(':');
                if(part.Length==2&&int.TryParse(part[1],NumberStyles.None,CultureInfo.InvariantCulture,out int count)&&count>=0)
                    counts[part[0]]=count;
            }
            return counts;
        }
        /// <summary>
        /// Sorts by name with ordinal order and drops counts of zero or less, so {Moder:1,
        /// Eikthyr:0, Bonemass:2} is stored as "Bonemass:2,Moder:1" and an empty map stores "".
        /// </summary>
        static void SaveKills(Player player,Dictionary<string,int> counts)=>player.m_customData["saga.powers.kills"]=string.Join(",",
            counts.OrderBy(p=>p.Key,StringComparer.Ordinal).Where(p=>p.Value>0).Select(p=>p.Key+":"+p.Value.ToString(CultureInfo.InvariantCulture)));
        public static string KillSummary(Player player)=>string.Join(", ",
            Kills(player).Select(p=>BossDisplay(p.Key)+" "+p.Value));
        public static string Summary(Player player)=>string.Join("\n",
            Attuned(player).Attuned.Select(b=>Tooltip(player,b)));
        /// <summary>
        /// Only the local player with the powers feature active is affected. "all" expands to every
        /// registered name; any other unknown name is skipped but the message is still shown.
        /// Grants add in long and are clamped, so 2147483000 plus 1000 stores int.MaxValue; a total
        /// of zero or less disappears when saved.
        /// </summary>
        public static void ApplyCommand(Player player,PowerCommand request)
        {
            if(player!=Player.m_localPlayer||!Adopted.Grindstone.NativeSaga.Active("powers"))return;
            var counts=Kills(player);
            foreach(string raw in request.Boss=="all"?BossNames:new[]{request.Boss})
            {
                if(!bosses.ContainsKey(raw))continue;
                if(request.Reset)counts.Remove(raw);else counts[raw]=(int)Math.Min(int.MaxValue,(counts.TryGetValue(raw,out int old)?old:0)+(long)request.Count);
            }
            // Clearing nextRefresh makes the next Tick reapply mastery and effects with the new
            // counts.
            SaveKills(player,counts);nextRefresh=0;
            var target=request.Boss=="all"?SagaText.Text("power_target_all"):BossDisplay(request.Boss);
            player.Message(MessageHud.MessageType.Center,request.Reset
                ?SagaText.Format("command_kills_reset",target)
                :SagaText.Format("command_kills_granted",request.Count,target));
        }
        /// <summary>
        /// Reads the attuned list and the set-aside list and passes the MaxAttunedPowers setting as
        /// the limit; Tick writes whatever this returns back into the custom data.
        /// </summary>
        static Attunement Attuned(Player player)=>
            Attunement.ReadLimited(Read(player,"saga.powers.attuned"),Read(player,"saga.powers.aside"),
                Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers));
        static int PowerHash(Boss boss)
        {
            if(!powerHashes.TryGetValue(boss,out int value))
                powerHashes[boss]=value=("SagaPower_"+boss.ToString()).GetStableHashCode();
            return value;
        }
        static void Save(Player player,Attunement state)
        {
            player.m_customData["saga.powers.attuned"]=state.AttunedText;
            player.m_customData["saga.powers.aside"]=state.AsideText;
        }
        /// <summary>
        /// Turns a game guardian effect name into a Boss: every "GP_" is removed, then the game's
        /// internal names are renamed to the catalog's, so "GP_Dragon" becomes "Moder" and
        /// "GP_TheQueen" becomes "Queen". A null name becomes "".
        /// </summary>
        static bool Power(string effect,out Boss boss)
        {
            string id=(effect??"").Replace("GP_","");
            if(id=="TheQueen")id="Queen";
            if(id=="GoblinKing")id="Yagluth";
            if(id=="Dragon")id="Moder";
            if(id=="Ashlands")id="Fader";
            if(id=="DeepNorth")id="Kall";
            return PowerCatalog.TryParse(id,out boss);
        }
        /// <summary>
        /// The level cap is 7 unless advanced config is on and lists this boss, then it is that
        /// boss's level count. The same test appears in Effects, MasteryText and Tooltip, so
        /// changing it in one place alone would let text and effects disagree. The cheat level is
        /// passed only while the override setting is on.
        /// </summary>
        public static int Mastery(Player player,Boss boss){
            int maxLevel=Plugin.Settings.Get(SagaSettings.Powers.AdvancedPowerConfig)&&Definitions.Lists(boss)?Definitions.LevelCount(boss):7;
            int reached=Requirements.MasteryNamed(boss,Kills(player),maxLevel);
            var cheat=Plugin.Settings.Get(SagaSettings.Cheats.MasteryOverride)
                ?(int?)Plugin.Settings.Get(SagaSettings.Cheats.MasteryOverrideLevel):null;
            return PowerEffects.EffectiveMastery(reached,cheat,maxLevel);
        }
        /// <summary>
        /// Advanced config takes the per-level effect list; otherwise the catalog builds the
        /// effects from each feature's boxed setting value.
        /// </summary>
        static IReadOnlyList<EffectValue> Effects(Player player,Boss boss){
            int mastery=Mastery(player,boss);
            return Plugin.Settings.Get(SagaSettings.Powers.AdvancedPowerConfig)&&Definitions.Lists(boss)
                ? Definitions.Effects(boss,mastery)
                : PowerEffects.FromFeatures(boss,mastery,feature=>Plugin.Settings.GetBoxed(SagaSettings.PowerFeature(feature)));
        }
        /// <summary>
        /// Scans the game's whole status effect list on every call for the first "GP_" effect that
        /// maps to this boss; returns null before ObjectDB exists or when no effect matches.
        /// </summary>
        static StatusEffect PowerSource(Boss boss)=>ObjectDB.instance?.m_StatusEffects
            .FirstOrDefault(effect=>effect!=null&&effect.name.StartsWith("GP_",StringComparison.Ordinal)&&Power(effect.name,out Boss value)&&value==boss);
        /// <summary>
        /// Uses the game's localized guardian power name when one exists; without one, Kall falls
        /// back to the localized frost king enemy name and any other boss to the catalog display
        /// name.
        /// </summary>
        static string BossLabel(Boss boss){
            var source=PowerSource(boss);
            return source==null
                ? (boss==Boss.Kall?Localization.instance.Localize("$enemy_frozenking"):PowerCatalog.DisplayName(boss))
                : Localization.instance.Localize(source.m_name);
        }
        /// <summary>
        /// Only Kall gets a fallback: with no guardian effect of its own it borrows the Frost or
        /// else the Freezing status icon; any other boss with no source gets null.
        /// </summary>
        static Sprite PowerIcon(Boss boss){
            var source=PowerSource(boss);
            if(source!=null||boss!=Boss.Kall)return source==null?null:source.m_icon;
            var objectDb=ObjectDB.instance;
            return objectDb==null
                ?null
                :(objectDb.GetStatusEffect("Frost".GetStableHashCode())??objectDb.GetStatusEffect("Freezing".GetStableHashCode()))?.m_icon;
        }
        /// <summary>
        /// Produces text such as "3/7", with the same cap rule as Mastery.
        /// </summary>
        static string MasteryText(Player player,Boss boss)=>Mastery(player,boss)
            +"/"+(Plugin.Settings.Get(SagaSettings.Powers.AdvancedPowerConfig)&&Definitions.Lists(boss)
                    ? Definitions.LevelCount(boss)
                    : 7);
        static string RechargeText(Player player)=>SagaText.Format("power_recharging",PowerRecharge.TimeLeft(player.m_guardianPowerCooldown));
        static string BossDisplay(string name)=>PowerCatalog.TryParse(name,out Boss boss)?BossLabel(boss):name;
        /// <summary>
        /// Joins the boss and count pairs Requirements reports for that level into text such as
        /// "Eikthyr 2".
        /// </summary>
        static string Needed(Player player,Boss boss,int level)=>string.Join(", ",
            Requirements.NeededNamed(boss,level,Kills(player)).Select(p=>BossDisplay(p.Key)+" "+p.Value));
        /// <summary>
        /// Two HealthTick targets get their own text: Interval shows the number as is and MinHealth
        /// shows it times 100. Otherwise the target is first looked up as a text catalog key and
        /// then as a game skill name. Flat kinds print the number as is, others times 100 with a
        /// percent sign, so Armor 5 gives "+5" and a percentage effect of 0.125 gives "+12.5%";
        /// zero prints "0" with no sign.
        /// </summary>
        static string EffectText(EffectValue effect)
        {
            if(effect.Effect==PowerEffect.HealthTick&&effect.Target=="Interval")
                return SagaText.Format("power_tick_interval",effect.Number);
            if(effect.Effect==PowerEffect.HealthTick&&effect.Target=="MinHealth")
                return SagaText.Format("power_min_health",effect.Number*100f);
            var label=SagaText.Text("powerfx_"+effect.Effect.ToString().ToLowerInvariant());
            string target=effect.Target;
            if(target.Length>0&&SagaText.Catalog.ContainsKey("power_target_"+target.ToLowerInvariant()))
                target=SagaText.Text("power_target_"+target.ToLowerInvariant());
            else if(Enum.TryParse<Skills.SkillType>(target,out var skill))
                target=Localization.instance.Localize("$skill_"+skill.ToString().ToLowerInvariant());
            if(target.Length>0)label+=" ("+target+")";
            if(effect.Flag)return label;
            if(effect.Effect==PowerEffect.Resistance)return label+": "+SagaText.Text("power_resistance_"+effect.Modifier.ToString().ToLowerInvariant());
            bool flat=effect.Effect==PowerEffect.Armor||effect.Effect==PowerEffect.CarryWeight||effect.Effect==PowerEffect.HealthTick||effect.Effect==PowerEffect.SkillLevel||effect.Effect==PowerEffect.BlockCost||effect.Effect==PowerEffect.FallSpeed;
            return label+" "+(effect.Number*(flat?1:100)).ToString("+0.#;-0.#;0",CultureInfo.InvariantCulture)+(flat?"":"%");
        }
        /// <summary>
        /// The first line is the label and the current level, followed by one line per active
        /// effect.
        /// </summary>
        static string Tooltip(Player player,Boss boss)
        {
            int mastery=Mastery(player,boss);var lines=new List<string>{BossLabel(boss)+" "+mastery};
            foreach(var effect in Effects(player,boss))lines.Add(EffectText(effect));
            if(Plugin.Settings.Get(SagaSettings.Powers.ShowLockedFeatures))
            {
                if(Plugin.Settings.Get(SagaSettings.Powers.AdvancedPowerConfig)&&Definitions.Lists(boss))
                {
                    // A level's new effects are taken as the part of its list past the previous
                    // level's count, which holds only while each level's list extends the one
                    // below it; with mastery 2 of 4 this adds the effects new at levels 3 and 4,
                    // in grey, with their remaining kills.
                    for(int level=mastery+1;level<=Definitions.LevelCount(boss);level++)
                    foreach(var effect in Definitions.Effects(boss,level).Skip(Definitions.Effects(boss,level-1).Count))
                        lines.Add("<color=#888888>"+EffectText(effect)+" ("+Needed(player,boss,level)+")</color>");
                }
                else
                {
                    // In feature mode each feature whose Index is above the mastery adds its
                    // effects in grey, with the kills needed for that index.
                    foreach(var feature in PowerCatalog.For(boss).Where(f=>f.Index>mastery))
                        foreach(var effect in feature.Effects(Plugin.Settings.GetBoxed(SagaSettings.PowerFeature(feature))))
                            lines.Add("<color=#888888>"+EffectText(effect)+" ("+Needed(player,boss,feature.Index)+")</color>");
                }
            }
            return string.Join("\n",lines);
        }
        /// <summary>
        /// Kall has its own seeded flag, separate from the flag for the other bosses, so the two
        /// can be seeded at different times. Nothing is marked done while ZoneSystem is missing, so
        /// seeding is tried again on a later Tick.
        /// </summary>
        static void Seed(Player player){
            bool defaultSeed=Read(player,"saga.powers.seeded")!="1";
            bool kallSeed=Read(player,"saga.powers.seeded.kall")!="1";
            if((!defaultSeed&&!kallSeed)||ZoneSystem.instance==null)return;
            var counts=Kills(player);
            // A boss whose defeat key is set in the world gets at least one kill, and an existing
            // count above zero is left alone.
            foreach(Boss boss in Enum.GetValues(typeof(Boss)))
                if((boss==Boss.Kall?kallSeed:defaultSeed)&&ZoneSystem.instance.GetGlobalKey(worldKeys[(int)boss])&&
                    (!counts.TryGetValue(PowerCatalog.Name(boss),out int count)||count<1))
                    counts[PowerCatalog.Name(boss)]=1;
            SaveKills(player,counts);
            // On the first default seed with no stored attuned list, the guardian power the player
            // already holds becomes the first attuned power.
            if(defaultSeed&&string.IsNullOrEmpty(Read(player,"saga.powers.attuned"))&&Power(player.m_guardianPower,out Boss selected))
                Save(player,Attunement.Empty.Use(selected,Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers)));
            player.m_customData["saga.powers.seeded"]="1";
            player.m_customData["saga.powers.seeded.kall"]="1";
        }
        /// <summary>
        /// Poll calls run on every call; everything after the time check runs at most twice a
        /// second.
        /// </summary>
        public static void Tick()
        {
            BossKillCredit.Poll();
            PowerWheelRuntime.Poll();
            // Throttles the full refresh to twice a second in real time. Code that changes kills
            // or attunement sets nextRefresh=0 so the next tick refreshes at once.
            if(Time.unscaledTime<nextRefresh)return;nextRefresh=Time.unscaledTime+.5f;
            var player=Player.m_localPlayer;
            // A changed local player loses the old player's status effects, the set of credited
            // kills and the HUD.
            if(current!=player){Remove(current);current=player;credited.Clear();DestroyHud();}
            // With no usable player everything is unwound: effects removed, panel hidden, native
            // label and tooltip restored.
            if(player==null||!Adopted.Grindstone.NativeSaga.Active("powers")||player.IsDead()){Remove(player);hud?.Update(false,false,1,1);NativeNameVisible(true);RestoreNativeTooltip();return;}
            // Seed runs before reading attunement so its default pick is included, and saving
            // right away stores the list as Attuned returned it.
            Seed(player);var state=Attuned(player);Save(player,state);
            foreach(Boss boss in Enum.GetValues(typeof(Boss))){
                // This string must match the template name set below and the one used in Remove
                // and PowerHash, since the effect is looked up by this hash.
                int hash=("SagaPower_"+boss.ToString()).GetStableHashCode();
                // Bosses no longer attuned lose their effect on every refresh.
                if(!state.Attuned.Contains(boss)){player.GetSEMan().RemoveStatusEffect(hash);continue;}
                if(!templates.TryGetValue(boss,out var template))
                {
                    template=ScriptableObject.CreateInstance<SagaPowerEffect>();
                    // A ttl of 0 and empty start and stop messages are set on each new template.
                    template.name="SagaPower_"+boss;template.Boss=boss;template.m_name=PowerCatalog.DisplayName(boss);template.m_ttl=0;template.m_startMessage="";template.m_stopMessage="";
                    templates.Add(boss,template);
                }
                // Icon and hidden flag are set on every refresh so a change in the status bar
                // setting or in ObjectDB shows up without recreating anything.
                template.m_icon=PowerIcon(boss);
                template.m_hidden=!Plugin.Settings.Get(SagaSettings.Powers.ShowPassiveInStatusBar);
                // Reuses the effect already on the player or adds the template; if neither yields
                // a SagaPowerEffect, this boss is skipped for this refresh.
                var active=(player.GetSEMan().GetStatusEffect(hash) as SagaPowerEffect)
                    ?? player.GetSEMan().AddStatusEffect(template) as SagaPowerEffect;
                if(active!=null)
                {
                    active.m_name=BossLabel(boss);
                    active.m_icon=template.m_icon;
                    active.m_hidden=template.m_hidden;
                    active.m_tooltip=Tooltip(player,boss);
                    // Effects are recomputed and applied on every refresh, so new kills or setting
                    // changes take effect within half a second.
                    active.Apply(Effects(player,boss));
                }
            }
            Draw(player,state);
        }
        static void Remove(Player player){if(player==null)return;foreach(Boss boss in Enum.GetValues(typeof(Boss)))player.GetSEMan().RemoveStatusEffect(("SagaPower_"+boss).GetStableHashCode());}
        /// <summary>
        /// Anchors and pivots at the parent's top-left and takes the position as a distance down,
        /// so at (8,40) the anchored position is (8,-40).
        /// </summary>
        static void Place(RectTransform rect,Vector2 at,Vector2 size){rect.anchorMin=rect.anchorMax=rect.pivot=new Vector2(0f,1f);rect.anchoredPosition=new Vector2(at.x,-at.y);rect.sizeDelta=size;}

        static void DestroyHud()
        {
            // Clearing hudLayout makes the next Draw rebuild instead of reusing the panel.
            hud?.Dispose();hud=null;hudRows.Clear();hudLayout="";NativeNameVisible(true);
        }
        static void RestoreNativeTooltip()
        {
            if(nativeTooltip!=null)
            {
                // Text is put back only if it still equals what was applied, so a later change
                // made elsewhere is kept.
                if(ownsNativeTooltip)UnityEngine.Object.Destroy(nativeTooltip);
                else if(nativeTooltip.m_topic==appliedTopic&&nativeTooltip.m_text==appliedText)
                    nativeTooltip.Set(oldTopic,oldText,null,default);
            }
            nativeTooltip=null;ownsNativeTooltip=false;
            oldTopic=oldText=appliedTopic=appliedText="";
        }
        /// <summary>
        /// Hooks the tooltip on the native guardian icon. When the icon object changes, the old one
        /// is restored first; an existing tooltip is reused and its text saved once, otherwise
        /// KitTooltip.Attach supplies one that this code owns.
        /// </summary>
        static void NativeTooltip(Hud gameHud,Player player,Boss boss)
        {
            if(gameHud.m_gpIcon==null)return;var go=gameHud.m_gpIcon.gameObject;
            if(nativeTooltip==null||nativeTooltip.gameObject!=go)
            {
                RestoreNativeTooltip();
                nativeTooltip=go.GetComponent<UITooltip>();ownsNativeTooltip=nativeTooltip==null;
                if(nativeTooltip==null)nativeTooltip=KitTooltip.Attach(go);
                if(nativeTooltip==null)return;
                oldTopic=nativeTooltip.m_topic;oldText=nativeTooltip.m_text;
            }
            appliedTopic=BossLabel(boss);
            // The recharge line is added only while the guardian cooldown is above zero.
            appliedText=Tooltip(player,boss)+(player.m_guardianPowerCooldown>0?"\n"+RechargeText(player):"");
            nativeTooltip.Set(appliedTopic,appliedText,null,default);
        }
        static void Draw(Player player,Attunement state)
        {
            // Nothing is drawn while UI is disallowed or before the game HUD exists.
            if(!Plugin.AllowsUi||Hud.instance==null)return;
            var settings=Plugin.Settings;
            var display=settings.Get(SagaSettings.Powers.DisplayMode);
            var spacing=settings.Get(SagaSettings.Powers.DisplaySpacing);
            int full=settings.Get(SagaSettings.Powers.FullPowerDisplays);
            // Attuned is oldest-first, so reversing puts the newest power first; Skip(1) drops it
            // because the native guardian power slot already shows it. At most 7 are shown, and
            // none in NewestOnly.
            var pool=state.Attuned.Reverse().Skip(1).Take(display==PowerDisplayMode.NewestOnly?0:7).ToList();
            // In Compact mode the newest power is appended back at the end, and the native name
            // label is then hidden because the panel shows it. With Attuned [Eikthyr, Bonemass,
            // Moder] the pool is Bonemass, Eikthyr, and compacted gives Bonemass, Eikthyr, Moder.
            bool compacted=display==PowerDisplayMode.Compact&&pool.Count>0&&state.Attuned.Count>0;
            if(compacted)pool.Add(state.Attuned[state.Attuned.Count-1]);
            if(pool.Count==0){DestroyHud();NativeNameVisible(true);return;}
            // Labels are part of the key so a language change or newly loaded ObjectDB names also
            // force a rebuild.
            string layout=display+":"+full+":"+spacing+":"+string.Join(",",pool)+":"+string.Join("|",pool.Select(BossLabel))+":"+(compacted?"1":"0");
            // If Create fails, hud stays null, so the Root check forces another build attempt on
            // the next refresh.
            if(hud?.Root==null||hudLayout!=layout)
            {
                DestroyHud();
                hudLayout=layout;
                if(compacted)BuildCompact(player,pool,spacing);else BuildRows(pool,display,spacing,full);
                if(hud==null)return;
            }
            NativeNameVisible(!compacted);
            PlaceHud(spacing,!compacted);
            hud.Update(true,Cursor.visible,1,.85f);
            foreach(var row in hudRows)
            {
                // True while the power is recharging; it greys the icon
                // and swaps the mastery text for the time left.
                bool recharging=player.m_guardianPowerCooldown>0;
                string level=MasteryText(player,row.Boss);
                string right=recharging?PowerRecharge.TimeLeft(player.m_guardianPowerCooldown):level;
                var text=row.IconOnly?right:BossLabel(row.Boss)+"  "+right;
                if(!row.IconOnly&&compacted)
                {
                    // The width is 0 until layout has run once, so 173, the title width BuildRows
                    // uses, stands in for the first frame.
                    float width=row.Title.rectTransform.rect.width;if(width<1)width=173;
                    text=PowerStatusLayout.Fit(text,width).Text;
                }
                row.Title.text=text;
                row.Icon.color=recharging?new Color(.45f,.45f,.45f,1):Color.white;
                // Icons come from the templates Tick keeps current, so a boss Tick has not
                // processed yet shows no icon.
                row.Icon.sprite=templates.TryGetValue(row.Boss,out var template)?template.m_icon:null;
                if(row.Details!=null)
                    row.Details.text=string.Join(", ",Effects(player,row.Boss).Select(EffectText));
                KitTooltip.Set(row.Root,BossLabel(row.Boss),Tooltip(player,row.Boss)+(recharging?"\n"+RechargeText(player):""));
            }
        }
        /// <summary>
        /// Labels are measured first so PowerStatusLayout can size the plate and give each row its
        /// slot. Slot positions are for the whole panel, so icon and text positions subtract the
        /// row's X and Y to become row-relative.
        /// </summary>
        static void BuildCompact(Player player,List<Boss> shown,float spacing)
        {
            var labels=new string[shown.Count];
            for(int i=0;i<shown.Count;i++)
            {
                string right=player.m_guardianPowerCooldown>0
                    ?PowerRecharge.TimeLeft(player.m_guardianPowerCooldown)
                    :MasteryText(player,shown[i]);
                labels[i]=BossLabel(shown[i])+"  "+right;
            }
            var layout=PowerStatusLayout.Layout(labels,spacing);
            hud=KitHudPanel.Create(Hud.instance.transform,"Saga_power_hud",new Vector2(245,layout.PlateHeight),new Vector2(12,205),"com.cyribex.saga","Saga_power_hud");if(hud==null)return;
            for(int i=0;i<shown.Count;i++)
            {
                var slot=layout.Rows[i];
                var row=new GameObject("Saga_power_"+shown[i],typeof(RectTransform));
                row.transform.SetParent(hud.Content,false);
                Place((RectTransform)row.transform,new Vector2(slot.X,slot.Y),new Vector2(slot.Width,slot.Height));
                var iconObject=new GameObject("icon",typeof(RectTransform),typeof(Image));
                iconObject.transform.SetParent(row.transform,false);
                var icon=iconObject.GetComponent<Image>();icon.preserveAspect=true;
                Place((RectTransform)iconObject.transform,new Vector2(slot.IconX-slot.X,slot.IconY-slot.Y),new Vector2(slot.IconSize,slot.IconSize));
                hud.SetInteractive(icon,true);
                // Text slots of more than one line align top-left and keep at most two visible
                // lines, truncating the rest.
                var title=KitCanvas.Text(row.transform,"name",slot.Shown,13f,Color.white,slot.Lines>1?TextAlignmentOptions.TopLeft:TextAlignmentOptions.Left,true);
                title.overflowMode=TextOverflowModes.Truncate;title.maxVisibleLines=2;
                Place(title.rectTransform,new Vector2(slot.TextX-slot.X,slot.TextY-slot.Y),new Vector2(slot.TextWidth,slot.TextHeight));
                hudRows.Add(new HudRow{Boss=shown[i],Root=row,Icon=icon,Title=title});
            }
        }
        /// <summary>
        /// Detailed rows are 64 high and stack; small rows are 32 wide and share one line after
        /// them. With Mixed, full=3, five shown and spacing 4: detailed=2, compact=3, height is
        /// 16+2*68+36=188 and width 245. With full=1 and three shown: height 52 and width
        /// max(44,16+3*36)=124.
        /// </summary>
        static void BuildRows(List<Boss> shown,PowerDisplayMode mode,float spacing,int full)
        {
            // Mixed gives full detail to at most full-1 rows; for example full=3 with 5 shown
            // gives 2 detailed rows and 3 small ones. Stacked details every row.
            int detailed=mode==PowerDisplayMode.Mixed?Math.Min(Math.Max(0,full-1),shown.Count):mode==PowerDisplayMode.Stacked?shown.Count:0;
            int icons=mode==PowerDisplayMode.Compact?shown.Count:0;
            int compact=shown.Count-detailed-icons;
            float height=16+detailed*(64+spacing)+icons*(28+spacing)+(compact>0?36:0);
            float width=detailed>0||icons>0?245:Math.Max(44,16+compact*(32+spacing));
            hud=KitHudPanel.Create(Hud.instance.transform,"Saga_power_hud",new Vector2(width,height),new Vector2(12,205),"com.cyribex.saga","Saga_power_hud");if(hud==null)return;
            float y=8;int smallRow=0;
            for(int i=0;i<shown.Count;i++)
            {
                bool isDetailed=i<detailed,isIcon=mode==PowerDisplayMode.Compact,isCompact=!isDetailed&&!isIcon;
                // Small rows advance only x by 32+spacing and leave y alone, so they share one
                // line; detailed rows come first because they take the lowest indices.
                float rowSize=isDetailed?64:isCompact?32:28,x=isCompact?8+smallRow++*(32+spacing):8;
                var row=new GameObject("Saga_power_"+shown[i],typeof(RectTransform));
                row.transform.SetParent(hud.Content,false);
                Place((RectTransform)row.transform,new Vector2(x,y),new Vector2(isCompact?32:229,rowSize));
                var iconObject=new GameObject("icon",typeof(RectTransform),typeof(Image));
                iconObject.transform.SetParent(row.transform,false);
                var icon=iconObject.GetComponent<Image>();icon.preserveAspect=true;
                Place((RectTransform)iconObject.transform,Vector2.zero,new Vector2(isDetailed?48:24,isDetailed?48:24));
                hud.SetInteractive(icon,true);
                var title=KitCanvas.Text(row.transform,"name","",isCompact?9:isDetailed?16:13,Color.white,TextAlignmentOptions.Left,false);
                // Small rows put the text under the 24-pixel icon; other rows put it to the right
                // of the icon.
                Place(title.rectTransform,new Vector2(isCompact?0:isDetailed?56:32,isCompact?16:2),new Vector2(isCompact?32:173,24));KitCanvas.Fit(title);
                TMP_Text details=null;
                if(isDetailed){details=KitCanvas.Text(row.transform,"effects","",11,Color.white,TextAlignmentOptions.Left,true);Place(details.rectTransform,new Vector2(56,26),new Vector2(173,34));}
                hudRows.Add(new HudRow{Boss=shown[i],Root=row,Icon=icon,Title=title,Details=details,IconOnly=isCompact});
                // Only stacked rows push y down, so small rows all sit on the line below the
                // detailed ones.
                if(!isCompact)y+=rowSize+spacing;
            }
        }
        /// <summary>
        /// Lines the panel's left edge up with the native guardian power root and sets its top
        /// height+spacing above that root's top. With clearLabels it first moves up to the highest
        /// top among the native name, cooldown and icon; with tops at 900 and 880, height 188 and
        /// spacing 4, the value passed is 880-188-4=688.
        /// </summary>
        static void PlaceHud(float spacing,bool clearLabels)
        {
            if(hud?.Root==null||hud.Root.parent is not RectTransform parent)return;
            var powerRoot=Hud.instance!=null&&Hud.instance.m_gpRoot!=null?Hud.instance.m_gpRoot.transform as RectTransform:null;
            if(!ScreenTop(parent,powerRoot,out float x,out float down))return;
            if(clearLabels&&Hud.instance!=null)
            {
                down=Highest(parent,Hud.instance.m_gpName!=null?Hud.instance.m_gpName.rectTransform:null,down);
                down=Highest(parent,Hud.instance.m_gpCooldown!=null?Hud.instance.m_gpCooldown.rectTransform:null,down);
                down=Highest(parent,Hud.instance.m_gpIcon!=null?Hud.instance.m_gpIcon.rectTransform:null,down);
            }
            // Before layout the rect height can be 0, so sizeDelta is used instead.
            float height=hud.Root.rect.height;if(height<1)height=hud.Root.sizeDelta.y;
            hud.SetPosition(new Vector2(x,down-height-spacing));
        }
        /// <summary>
        /// Keeps the smaller distance from the top, that is the higher of the two edges; an
        /// inactive or missing target leaves down unchanged.
        /// </summary>
        static float Highest(RectTransform parent,RectTransform target,float down)=>
            ScreenTop(parent,target,out _,out float candidate)&&candidate<down?candidate:down;
        /// <summary>
        /// GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so index 1 is
        /// the top-left corner. It is converted to parent space, giving x from the parent's left
        /// edge and down from its top edge. Returns false for a null or inactive target.
        /// </summary>
        static bool ScreenTop(RectTransform parent,RectTransform target,out float x,out float down)
        {
            x=0;down=0;if(parent==null||target==null||!target.gameObject.activeInHierarchy)return false;
            var corners=new Vector3[4];target.GetWorldCorners(corners);
            var local=parent.InverseTransformPoint(corners[1]);
            x=local.x-parent.rect.xMin;down=parent.rect.yMax-local.y;return true;
        }
        static void NativeNameVisible(bool visible)
        {
            foldNativeName=!visible;
            var name=Hud.instance!=null?Hud.instance.m_gpName:null;
            if(name!=null)name.enabled=visible;
        }
        internal static bool KnownBossPrefab(string prefab,out string boss)
        {
            // Returns the first name mapped to the prefab; RegisterBoss refuses duplicate prefabs,
            // so there is at most one.
            boss="";if(string.IsNullOrEmpty(prefab))return false;
            foreach(var pair in bosses)if(pair.Value==prefab){boss=pair.Key;return true;}
            return false;
        }
        internal static bool KnownBossHash(int hash,out string boss)
        {
            boss="";
            // Compares against the stable hash of each prefab name, one entry at a time.
            foreach(var pair in bosses)if(pair.Value.GetStableHashCode()==hash){boss=pair.Key;return true;}
            return false;
        }
        internal static bool IsKnownBoss(string boss)=>!string.IsNullOrEmpty(boss)&&bosses.ContainsKey(boss);
        internal static bool AlreadyCredited(ZDOID id)=>credited.Contains(id);
        internal static void ApplyKill(string boss,ZDOID id)
        {
            var player=Player.m_localPlayer;
            // Nothing is counted for an unknown name, an inactive feature, no local player, or a
            // network ID already in credited; credited.Add both tests and records it.
            if(!Adopted.Grindstone.NativeSaga.Active("powers")||player==null||!bosses.ContainsKey(boss)||!credited.Add(id))return;
            // Adds one in long and clamps so a count at int.MaxValue stays there.
            var counts=Kills(player);counts[boss]=(int)Math.Min(int.MaxValue,(counts.TryGetValue(boss,out int old)?old:0)+1L);
            SaveKills(player,counts);nextRefresh=0;
        }
        /// <summary>
        /// An altar counts as Kall's if its boss prefab is FrozenKing or its own prefab name starts
        /// with offeraltar_FrozenKing.
        /// </summary>
        internal static bool IsKallAltar(OfferingBowl bowl)=>bowl!=null&&((bowl.m_bossPrefab!=null&&Utils.GetPrefabName(bowl.m_bossPrefab)=="FrozenKing")||
            Utils.GetPrefabName(bowl.gameObject).StartsWith("offeraltar_FrozenKing",StringComparison.Ordinal));
        /// <summary>
        /// Kall is usable once its mastery is above zero, or when it is already attuned so it can
        /// still be released.
        /// </summary>
        static bool KallUnlocked(Player player)=>Mastery(player,Boss.Kall)>0||Attuned(player).Attuned.Contains(Boss.Kall);
        /// <summary>
        /// Returns true, meaning the interaction was handled, even when Kall is still locked. The
        /// preview is read before Use saves, so the message names the power that was replaced or
        /// released.
        /// </summary>
        public static bool AttuneAtAltar(Player player)
        {
            if(player!=Player.m_localPlayer||!Adopted.Grindstone.NativeSaga.Active("powers"))return false;
            int limit=Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers);
            if(!KallUnlocked(player))
            {
                player.Message(MessageHud.MessageType.Center,SagaText.Format("power_altar_locked",BossLabel(Boss.Kall)));
                return true;
            }
            var preview=Attuned(player).Preview(Boss.Kall,limit);
            Save(player,Attuned(player).Use(Boss.Kall,limit));
            player.Message(MessageHud.MessageType.Center,preview.Kind==AttuneKind.Release
                ?SagaText.Format("power_release",BossLabel(Boss.Kall))
                :preview.Kind==AttuneKind.Replace
                ?SagaText.Format("power_replace",BossLabel(preview.Replaced.Value),BossLabel(Boss.Kall))
                :SagaText.Format("power_attune",BossLabel(Boss.Kall)));
            nextRefresh=0;
            return true;
        }
        /// <summary>
        /// Replaces the game's lookup so the native slot shows the newest attuned power, preferring
        /// the SagaPower effect on the player over the game's GP effect; with nothing attuned it
        /// shows none. The original method is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Player),"GetGuardianPowerHUD")] static class GuardianHud
        {
            static bool Prefix(Player __instance,ref StatusEffect se,ref float cooldown)
            {
                if(__instance!=Player.m_localPlayer||!Adopted.Grindstone.NativeSaga.Active("powers"))return true;
                var state=Attuned(__instance);
                cooldown=__instance.m_guardianPowerCooldown;
                se=state.Attuned.Count==0?null
                    :__instance.GetSEMan().GetStatusEffect(PowerHash(state.Attuned.Last()))??PowerSource(state.Attuned.Last());
                return false;
            }
        }
        [HarmonyPatch(typeof(Hud),"UpdateGuardianPower")] static class GuardianLabel
        {
            /// <summary>
            /// Runs after the game's own update and overwrites its name, cooldown text and tooltip;
            /// any unusable state puts the native label and tooltip back.
            /// </summary>
            static void Postfix(Hud __instance,Player player)
            {
                if(!Plugin.AllowsUi||player==null||player!=Player.m_localPlayer||
                    !Adopted.Grindstone.NativeSaga.Active("powers")||player.IsDead())
                {
                    NativeNameVisible(true);RestoreNativeTooltip();return;
                }
                var state=Attuned(player);
                if(state.Attuned.Count==0){NativeNameVisible(true);RestoreNativeTooltip();return;}
                var boss=state.Attuned.Last();
                if(__instance.m_gpName!=null){__instance.m_gpName.text=BossLabel(boss);__instance.m_gpName.enabled=!foldNativeName;}
                if(__instance.m_gpCooldown!=null)
                    __instance.m_gpCooldown.text=player.m_guardianPowerCooldown>0?PowerRecharge.TimeLeft(player.m_guardianPowerCooldown):MasteryText(player,boss);
                NativeTooltip(__instance,player,boss);
            }
        }
        [HarmonyPatch(typeof(Character),"OnDeath")] static class Died
        {
            /// <summary>
            /// Reports the death before the game's OnDeath runs.
            /// </summary>
            static void Prefix(Character __instance){BossKillCredit.Report(__instance);}
        }
        [HarmonyPatch(typeof(ItemStand),"Interact")] static class Stone
        {
            /// <summary>
            /// Takes over a plain use by the local player of a stand holding a guardian power; held
            /// use, other users and stands without one run the original. The game's guardian power
            /// is set too, so native activation fires the chosen power, and the original
            /// interaction is skipped.
            /// </summary>
            static bool Prefix(ItemStand __instance,Humanoid user,bool hold,ref bool __result)
            {
                if(!Adopted.Grindstone.NativeSaga.Active("powers")||hold||user is not Player player||player!=Player.m_localPlayer||!__instance.HaveAttachment()||
                    !Power(__instance.m_guardianPower?.name??"",out Boss selected))return true;
                var preview=Attuned(player).Preview(selected,Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers));
                Save(player,Attuned(player).Use(selected,Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers)));
                player.SetGuardianPower(__instance.m_guardianPower.name);
                player.Message(MessageHud.MessageType.Center,preview.Kind==AttuneKind.Release
                    ?SagaText.Format("power_release",BossLabel(selected))
                    :preview.Kind==AttuneKind.Replace
                    ?SagaText.Format("power_replace",BossLabel(preview.Replaced.Value),BossLabel(selected))
                    :SagaText.Format("power_attune",BossLabel(selected)));
                nextRefresh=0;__result=true;return false;
            }
        }
        [HarmonyPatch(typeof(ItemStand),"GetHoverText")] static class Hover
        {
            /// <summary>
            /// Appends what using the stand would do to the attunement, plus the power's tooltip.
            /// </summary>
            static void Postfix(ItemStand __instance,ref string __result)
            {
                var player=Player.m_localPlayer;
                if(player==null||!Adopted.Grindstone.NativeSaga.Active("powers")||!__instance.HaveAttachment()||!Power(__instance.m_guardianPower?.name??"",out Boss selected))return;
                var preview=Attuned(player).Preview(selected,Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers));
                __result+="\n"+(preview.Kind==AttuneKind.Release?SagaText.Format("power_release",BossLabel(selected)):
                    preview.Kind==AttuneKind.Replace?SagaText.Format("power_replace",BossLabel(preview.Replaced.Value),BossLabel(selected)):
                    SagaText.Format("power_attune",BossLabel(selected)))+"\n"+Tooltip(player,selected);
            }
        }
        [HarmonyPatch(typeof(OfferingBowl),"Interact")] static class KallAltar
        {
            /// <summary>
            /// Only alt use by the local player on a Kall altar is taken over; every other
            /// interaction runs the original.
            /// </summary>
            static bool Prefix(OfferingBowl __instance,Humanoid user,bool hold,bool alt,ref bool __result)
            {
                if(!alt||hold||user is not Player player||player!=Player.m_localPlayer||
                    !Adopted.Grindstone.NativeSaga.Active("powers")||!IsKallAltar(__instance))return true;
                __result=AttuneAtAltar(player);
                return false;
            }
        }
        /// <summary>
        /// Key placeholders are resolved by Localization.Localize in the hover text.
        /// </summary>
        const string AltUse="[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ";
        [HarmonyPatch(typeof(OfferingBowl),"GetHoverText")] static class KallAltarHover
        {
            static void Postfix(OfferingBowl __instance,ref string __result)
            {
                var player=Player.m_localPlayer;
                if(player==null||!Adopted.Grindstone.NativeSaga.Active("powers")||!IsKallAltar(__instance))return;
                if(!KallUnlocked(player)){__result+="\n"+SagaText.Format("power_altar_locked",BossLabel(Boss.Kall));return;}
                var preview=Attuned(player).Preview(Boss.Kall,Plugin.Settings.Get(SagaSettings.Powers.MaxAttunedPowers));
                __result+="\n"+Localization.instance.Localize(AltUse)+(preview.Kind==AttuneKind.Release
                    ?SagaText.Format("power_release",BossLabel(Boss.Kall))
                    :preview.Kind==AttuneKind.Replace
                    ?SagaText.Format("power_replace",BossLabel(preview.Replaced.Value),BossLabel(Boss.Kall))
                    :SagaText.Format("power_attune",BossLabel(Boss.Kall)))+"\n"+Tooltip(player,Boss.Kall);
            }
        }
        /// <summary>
        /// Activation changes apply only to the local player who owns its network view while the
        /// feature is active.
        /// </summary>
        static bool OwnPowers(Player player)=>player==Player.m_localPlayer&&player.m_nview!=null&&player.m_nview.IsValid()&&
            player.m_nview.IsOwner()&&Adopted.Grindstone.NativeSaga.Active("powers");
        /// <summary>
        /// Lists the game guardian effects of the attuned bosses, newest first, dropping bosses
        /// with none. PowerWheelRules picks the order from the activate-all setting and the current
        /// power; if it returns as many names as there are sources, the list is used as it stands,
        /// otherwise each name is matched back without regard to case.
        /// </summary>
        static StatusEffect[] ActivationSources(Player player)
        {
            var sources=Attuned(player).Attuned.Reverse().Select(PowerSource).Where(source=>source!=null).ToArray();
            var order=PowerWheelRules.ActivationOrder(Plugin.Settings.Get(SagaSettings.Powers.ActivateAllAttuned),player.m_guardianPower,sources.Select(source=>source.name).ToArray());
            if(order.Count==sources.Length)return sources;
            return order.Select(name=>sources.First(source=>string.Equals(source.name,name,StringComparison.OrdinalIgnoreCase))).ToArray();
        }
        internal static Boss[] WheelBosses(Player player)=>Attuned(player).Attuned.ToArray();
        internal static string WheelLabel(Boss boss)=>BossLabel(boss);
        internal static Sprite WheelIcon(Boss boss)=>PowerIcon(boss);
        internal static bool WheelCanActivate(Boss boss)=>PowerSource(boss)!=null;
        /// <summary>
        /// Refused while ActivateAllAttuned is on, because then every attuned power fires together
        /// and there is nothing to pick.
        /// </summary>
        internal static bool TrySelectWheel(Player player,Boss boss)
        {
            if(player!=Player.m_localPlayer||!Adopted.Grindstone.NativeSaga.Active("powers")||Plugin.Settings.Get(SagaSettings.Powers.ActivateAllAttuned)||
                !Attuned(player).Attuned.Contains(boss))return false;
            var source=PowerSource(boss);
            if(source==null){player.Message(MessageHud.MessageType.Center,SagaText.Format("power_wheel_unavailable",BossLabel(boss)));return false;}
            player.SetGuardianPower(source.name);
            player.Message(MessageHud.MessageType.Center,SagaText.Format("power_wheel_selected",BossLabel(boss)));
            return true;
        }
        /// <summary>
        /// Blocks starting while dead, while BlockPowerActivation is on, or with no source;
        /// otherwise the first source becomes the game's power before the original start runs.
        /// </summary>
        [HarmonyPatch(typeof(Player),"StartGuardianPower")] static class BlockStart
        {
            static bool Prefix(Player __instance,ref bool __result)
            {
                if(!OwnPowers(__instance))return true;
                if(__instance.IsDead()||Plugin.Settings.Get(SagaSettings.Powers.BlockPowerActivation)){__result=false;return false;}
                var sources=ActivationSources(__instance);
                if(sources.Length==0){__result=false;return false;}
                __instance.SetGuardianPower(sources[0].name);
                return true;
            }
        }
        [HarmonyPatch(typeof(Player),"ActivateGuardianPower")] static class BlockActivate
        {
            /// <summary>
            /// True while the postfix fires the extra powers, so those nested ActivateGuardianPower
            /// calls go through the prefix untouched.
            /// </summary>
            static bool activatingExtras;
            static bool Prefix(Player __instance,ref bool __result,out StatusEffect[] __state)
            {
                __state=null;
                if(activatingExtras||!OwnPowers(__instance))return true;
                if(__instance.IsDead()||Plugin.Settings.Get(SagaSettings.Powers.BlockPowerActivation)){__result=false;return false;}
                var sources=ActivationSources(__instance);
                if(sources.Length==0){__result=false;return false;}
                // Sources are handed to the postfix only when the cooldown is over, so an
                // activation during recharge never triggers the extra powers.
                if(__instance.m_guardianPowerCooldown<=0)
                {
                    __state=sources;
                    __instance.SetGuardianPower(sources[0].name);
                }
                return true;
            }
            /// <summary>
            /// Priority.Last runs this after other postfixes have seen the first activation.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance,StatusEffect[] __state)
            {
                // Goes on only if the first power's effect is now on the player, which shows the
                // original activation went through.
                if(__state==null||!__instance.GetSEMan().HaveStatusEffect(__state[0].NameHash()))return;
                float cooldown=__instance.m_guardianPowerCooldown;
                string basePower=__instance.m_guardianPower;
                float adrenaline=__instance.m_adrenalineGuardianPower;
                try
                {
                    activatingExtras=true;
                    // Extras fire with adrenaline set to 0; the saved value is put back in
                    // finally.
                    __instance.m_adrenalineGuardianPower=0;
                    foreach(var source in __state.Skip(1))
                    {
                        __instance.SetGuardianPower(source.name);
                        // The cooldown is cleared before each extra so the call is not refused,
                        // and each new cooldown is merged into the running value through
                        // PowerRecharge.Shared.
                        __instance.m_guardianPowerCooldown=0;
                        __instance.ActivateGuardianPower();
                        cooldown=PowerRecharge.Shared(cooldown,__instance.m_guardianPowerCooldown);
                    }
                }
                catch(Exception error)
                {
                    // Errors are reported and not rethrown, so the finally block still restores
                    // the player.
                    Adopted.Grindstone.NativeSaga.Report(error,"attuned power activation");
                }
                finally
                {
                    cooldown=PowerRecharge.Shared(cooldown,__instance.m_guardianPowerCooldown);
                    activatingExtras=false;
                    __instance.m_adrenalineGuardianPower=adrenaline;
                    // The nested finally writes the merged cooldown even if restoring the base
                    // power throws.
                    try{__instance.SetGuardianPower(basePower);}finally{__instance.m_guardianPowerCooldown=cooldown;}
                }
            }
        }
        /// <summary>
        /// Undoes everything: effects removed from the last player, templates destroyed, caches and
        /// HUD cleared, native tooltip restored. The native slot is then redrawn right away, and
        /// nextRefresh is reset so a later Tick refreshes at once.
        /// </summary>
        public static void Shutdown()
        {
            BossKillCredit.Clear();
            PowerWheelRuntime.Shutdown();
            Remove(current);current=null;
            foreach(var template in templates.Values)UnityEngine.Object.Destroy(template);
            templates.Clear();credited.Clear();DestroyHud();RestoreNativeTooltip();
            if(Hud.instance!=null&&Player.m_localPlayer!=null)Hud.instance.UpdateGuardianPower(Player.m_localPlayer);
            nextRefresh=0;
        }
    }
}
