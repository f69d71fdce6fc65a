/*
 * Loads layered Saga YAML data families from the BepInEx config folder, shares them through world
 * config settings and applies them, and also drives the Saga runtime's start-up, per-frame work
 * and shutdown. NativeData keeps one entry per family. Its Tick polls every two seconds: on the
 * side allowed to author data it reads and validates the files and amends the family's carrier
 * setting with the encoded layers, then every side validates and applies the carrier value it
 * receives. NativeSaga registers skills in Initialize, patches in Start, drives each subsystem
 * from Tick and undoes this in Shutdown, while Active gates modules and overlapping plugins make
 * modules step aside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Saga.Conversion;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Powers;
using UnityEngine;
using YamlConfig;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone
{
/// <summary>
/// Per-family state: Last is the carrier value last applied, NetworkAttempt the last carrier value
/// tried, AuthorityAttempt the last encoded local file set and AuthorityValid whether it passed,
/// ReadGeneration the watcher generation last read, where 0 means never read.
/// </summary>
public sealed class NativeData { private sealed class Entry { public YamlFileSet Set; public DataFamily Family; public string Last = ""; public bool AuthorityValid; public string AuthorityAttempt = ""; public string NetworkAttempt = ""; public string LastError = ""; public int ReadGeneration; }
 /// <summary>
 /// Reads counts file reads across all families; watch is built lazily by Tick and dropped whenever
 /// the entry list changes, so it covers the current patterns.
 /// </summary>
 private readonly List<Entry> entries = new List<Entry>(); private float nextPoll; private SagaDataWatch watch; public int Reads;
 /// <summary>
 /// Describe must return at least two space-separated tokens for every boss and level 1 to 7, or
 /// indexing requirement[1] throws.
 /// </summary>
 public void AddPowers(){var lines=new StringBuilder();foreach(Boss boss in Enum.GetValues(typeof(Boss))){lines.Append(PowerCatalog.Name(boss)).Append(":\n");for(int level=1;level<=7;level++){var requirement=PowerRequirements.Defaults.Describe(boss,level).Split(' ');lines.Append("  ").Append(level).Append(": { ").Append(requirement[0]).Append(": ").Append(requirement[1]).Append(" }\n");}}
 // The generated text becomes the base file written when none exists, one block per boss with
 // seven lines shaped like "  1: { first: second }" from the first two Describe tokens.
 Add(new YamlFileSet("Saga.PowerLevels*.yml","saga.power_levels",()=>null,_=>{}){DefaultContent=lines.ToString()});
 // Both power sets have no-op getter and setter; Poll applies their data to NativePowers instead
 // of through the set.
 Add(new YamlFileSet("Saga.Powers*.yml","saga.powers",()=>null,_=>{}){DefaultContent="# Advanced definitions. Powers omitted here use Saga feature settings.\n"});}
 /// <summary>
 /// The family is the text between "Saga." and the first "*", e.g. "Saga.PowerLevels*.yml" gives
 /// PowerLevels; a pattern naming no DataFamily throws. Disposing the watcher makes the next Tick
 /// rebuild it with the new pattern.
 /// </summary>
 public void Add(YamlFileSet set)
 { DataFamily family; if(!Enum.TryParse(set.Pattern.Substring("Saga.".Length).Split('*')[0],out family))throw new ArgumentException("Unknown Saga YAML family"); entries.Add(new Entry{Set=set,Family=family}); watch?.Dispose(); watch=null; }
 /// <summary>
 /// Checks text without applying it: power families use their own parsers, others a fresh model
 /// from the set; a family never added throws before any parsing.
 /// </summary>
 public IReadOnlyList<string> ValidateImport(DataFamily family,string text){var entry=entries.FirstOrDefault(candidate=>candidate.Family==family)??throw new ArgumentException("Unknown family"); if(family==DataFamily.PowerLevels){List<string> errors;PowerRequirements.Parse(text,NativePowers.BossNames,out errors);return errors;} if(family==DataFamily.Powers){List<string> errors;PowerDefinitions.Parse(text,out errors);return errors;} var model=entry.Set.Create();model.Load(text);return model.Errors;}
 /// <summary>
 /// Runs at most once per two seconds of unscaled time and not before settings exist. A failure is
 /// reported only when its message differs from the entry's last one, so a persistent fault is
 /// logged once until a successful poll clears it.
 /// </summary>
 public void Tick(){if(Time.unscaledTime<nextPoll||Plugin.Settings==null)return;nextPoll=Time.unscaledTime+2f; if(watch==null){watch=new SagaDataWatch(Path.GetFullPath(BepInEx.Paths.ConfigPath),entries.Select(e=>(e.Family,e.Set.Pattern)));watch.Start();} var generation=watch.Generation;var settled=watch.Settled(Environment.TickCount); foreach(var entry in entries){try{Poll(entry,generation,settled);entry.LastError="";}catch(Exception error){var text=error.GetType().Name+":"+error.Message; if(entry.LastError!=text){entry.LastError=text;NativeSaga.Report(error,"YAML "+entry.Family);}}}}
 /// <summary>
 /// When Saga is inactive in the world nothing is read or applied. An allowed decision needing no
 /// server amendment makes this side the author of the family's data.
 /// </summary>
 private void Poll(Entry entry,int generation,bool settled){var carrier=SagaDataFiles.Carrier(entry.Family);var decision=CyribexAuthority.Decide("com.cyribex.saga",ConfigScope.World,true);if(!decision.ProductActive)return; if(decision.Allowed&&!decision.RequiresServerAmendment){ 
// Files are reread only after the watcher's generation moves, and then only once changes have
// settled, except on the first read. The missing base file is written from defaults first, so
// there is always a layer. A total above 1 MiB throws, which Tick reports. Validation reruns only
// when the encoded packet differs from the last one.
if(entry.ReadGeneration!=generation&&(settled||entry.ReadGeneration==0)){var folder=Path.GetFullPath(BepInEx.Paths.ConfigPath);var foundation=Path.Combine(folder,SagaDataFiles.BaseName(entry.Family)); if(!File.Exists(foundation))File.WriteAllText(foundation,entry.Set.DefaultContent);var paths=SagaDataFiles.Layers(entry.Family,Directory.GetFiles(folder,entry.Set.Pattern)); if(paths.Sum(p=>new FileInfo(p).Length)>1024*1024)throw new InvalidDataException("YAML family exceeds 1 MiB");var files=paths.Select(p=>new KeyValuePair<string,string>(Path.GetFileName(p),File.ReadAllText(p))).ToArray(); var packet=Encode(files.Select(p=>p.Value)); if(packet!=entry.AuthorityAttempt){entry.AuthorityAttempt=packet;entry.AuthorityValid=Validate(entry,files,out _);}Reads++;entry.ReadGeneration=generation;}
 // An invalid file set leaves the carrier unchanged. Received values equal to the last applied or
 // last tried value, or empty, are skipped; NetworkAttempt is set before validation so a rejected
 // value is not retried every poll. Decoded layers are named by index, "0", "1" and so on. Power
 // data replaces NativePowers' objects; other families apply the model through their set.
 if(!entry.AuthorityValid)return;var setting=(BepInEx.Configuration.ConfigEntry<string>)Plugin.Settings.Entry(carrier);if(setting.Value!=entry.AuthorityAttempt)CyribexConfig.Amend(setting,"com.cyribex.saga",ConfigScope.World,entry.AuthorityAttempt);} var received=Plugin.Settings.Get(carrier);if(received==entry.Last||received==entry.NetworkAttempt||received.Length==0)return;entry.NetworkAttempt=received;if(!Validate(entry,Decode(received).Select((text,index)=>new KeyValuePair<string,string>(index.ToString(),text)),out var candidate))return; if(candidate is PowerRequirements requirements)NativePowers.Requirements=requirements;else if(candidate is PowerDefinitions definitions)NativePowers.Definitions=definitions;else entry.Set.Apply((YamlModel)candidate);entry.Last=received;}
 /// <summary>
 /// Power layers are merged first, a later layer replacing a boss's level of PowerLevels or a whole
 /// boss of Powers, as each parser reads a repeated one; merge errors count like parse errors; any
 /// error rejects the whole family.
 /// </summary>
 private static bool Validate(Entry entry,IEnumerable<KeyValuePair<string,string>> texts,out object candidate){ if(entry.Family==DataFamily.PowerLevels||entry.Family==DataFamily.Powers){string merged;List<string> errors;merged=MiniYaml.Merge(texts.Select(t=>t.Value),entry.Family==DataFamily.PowerLevels?2:1,out errors);List<string> structure;candidate=entry.Family==DataFamily.PowerLevels?PowerRequirements.Parse(merged,NativePowers.BossNames,out structure):PowerDefinitions.Parse(merged,out structure);errors.AddRange(structure);if(errors.Count==0)return true;foreach(var error in errors)NativeSaga.Log.LogWarning(entry.Family+": "+error);return false;} var model=entry.Set.Create();model.LoadAll(texts);candidate=model;if(model.Errors.Count==0)return true;foreach(var error in model.Errors)NativeSaga.Log.LogWarning(error);return false;}
 /// <summary>
 /// Layer packing is left to YamlLayers; Poll compares encoded packets as plain strings to detect
 /// changes.
 /// </summary>
 public static string Encode(IEnumerable<string> layers)=>YamlLayers.Encode(layers);
 public static IEnumerable<string> Decode(string packet)=>YamlLayers.Decode(packet);
 /// <summary>
 /// Forces a fresh read and revalidation: ReadGeneration 0 lets the next poll read before the
 /// watcher has settled, and nextPoll 0 makes the next Tick poll at once. Last is kept, so an
 /// unchanged received value is still not reapplied.
 /// </summary>
 public void Invalidate(){foreach(var entry in entries){entry.AuthorityAttempt="";entry.NetworkAttempt="";entry.ReadGeneration=0;}nextPoll=0;}
 /// <summary>
 /// Drops the watcher and every entry, so families must be added again before any data loads.
 /// </summary>
 public void Clear(){watch?.Dispose();watch=null;entries.Clear();nextPoll=0;}}
public static class NativeSaga {
 public static BepInEx.Logging.ManualLogSource Log = null;
 public static readonly NativeData Data = new NativeData();
 /// <summary>
 /// leases hold registrations that Shutdown disposes newest first; yielded names modules stepped
 /// aside for an overlapping plugin; watched maps each observed foreign config file to its entry
 /// count when last seen; pluginCount -1 means not yet counted.
 /// </summary>
 private static HarmonyLib.Harmony harmony; private static readonly System.Collections.Generic.List<System.IDisposable> leases=new System.Collections.Generic.List<System.IDisposable>();private static readonly System.Collections.Generic.HashSet<string> yielded=new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal); private static readonly System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigFile,int> watched=new System.Collections.Generic.Dictionary<BepInEx.Configuration.ConfigFile,int>();private static int pluginCount=-1;private static bool started; private static volatile bool overlapDirty; private static int runtimeFailures; private static Player previousPlayer; private static readonly Dictionary<string, ZalraRia.Saga.Config.SagaSetting<bool>> switches = new Dictionary<string, ZalraRia.Saga.Config.SagaSetting<bool>>(StringComparer.Ordinal);
 /// <summary>
 /// The patch count covers only methods patched under Saga's own Harmony id.
 /// </summary>
 public static System.Collections.Generic.IReadOnlyList<string> Describe(){return new string[]{"ready="+Plugin.Ready,"started="+started,"patches="+HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m)?.Owners.Contains("com.cyribex.saga.native") == true),"yielded="+string.Join(",",yielded),"pages="+NativeBook.PageCount,"runtime_failures="+runtimeFailures};}
 /// <summary>
 /// A module runs only after Start, with settings loaded, Saga active in the world, the general
 /// switch on and no overlapping plugin taking it; progression and catchup have no switch of their
 /// own.
 /// </summary>
 public static bool Active(string module){ZalraRia.Cyribex.Crucible.ConfigBlockReason reason;return started&&Plugin.Ready&&Plugin.Settings!=null&&ZalraRia.Cyribex.Crucible.CyribexAuthority.ProductActive("com.cyribex.saga",out reason)&&Plugin.Settings.Get(ZalraRia.Saga.Config.SagaSettings.General.Enabled)&&!yielded.Contains(module)&&(module=="progression"||module=="catchup"||Plugin.Settings.Get(Switch(module)));}
 /// <summary>
 /// Maps a module to its switch name and caches the setting: "weaponmastery" gives "Weapon Mastery
 /// Enabled", both sneak modules share "Sneak Enabled", and "fishing" gives "Fishing Enabled" by
 /// capitalizing the first letter.
 /// </summary>
 private static ZalraRia.Saga.Config.SagaSetting<bool> Switch(string module){ZalraRia.Saga.Config.SagaSetting<bool> setting; if(switches.TryGetValue(module,out setting))return setting; string name=module=="weaponmastery"?"Weapon Mastery Enabled":module=="sneak_speed"||module=="sneak_effects"?"Sneak Enabled":char.ToUpperInvariant(module[0])+module.Substring(1)+" Enabled"; setting=(ZalraRia.Saga.Config.SagaSetting<bool>)ZalraRia.Saga.Config.SagaSettings.Find(ZalraRia.Saga.Config.SagaSettings.General.Section+"."+name); switches[module]=setting;return setting;}
 public static bool SneakSpeedActive => Active("sneak_speed");
 public static bool SneakEffectsActive => Active("sneak_effects");
 /// <summary>
 /// With the sneak modules off these fall back to neutral values: factors of 1, no crouch keeping
 /// and 0 backstab experience.
 /// </summary>
 public static float SneakSpeed => SneakSpeedActive ? Plugin.Settings.Get(ZalraRia.Saga.Config.SagaSettings.Sneak.SpeedAt100) : 1f;
 public static float SneakVisibility => SneakEffectsActive ? Plugin.Settings.Get(ZalraRia.Saga.Config.SagaSettings.Sneak.VisibilitySkillFactor) : 1f;
 public static bool KeepCrouching => SneakEffectsActive && Plugin.Settings.Get(ZalraRia.Saga.Config.SagaSettings.Sneak.KeepCrouching);
 public static float BackstabExperience => SneakEffectsActive ? Plugin.Settings.Get(ZalraRia.Saga.Config.SagaSettings.Sneak.BackstabExperience) : 0f;
 /// <summary>
 /// A null player gives a null view and false.
 /// </summary>
 public static bool TryView(Player player,out ZNetView view){view=player?.m_nview;return view!=null&&view.IsValid();}
 /// <summary>
 /// The failure count is shown by Describe.
 /// </summary>
 public static void Report(Exception error,string context){runtimeFailures++;Log.LogWarning("Saga "+context+": "+error.GetType().Name+": "+error.Message);}
 /// <summary>
 /// AddPowers runs here so the power families exist before the first Tick. A custom skill whose
 /// definition id differs from its recorded game type stops start-up with an exception. Each
 /// registration lease is kept for Shutdown.
 /// </summary>
 public static void Initialize(BepInEx.Logging.ManualLogSource log){Log=log;SagaText.Initialize(log);var config=new NativeConfiguration();Data.AddPowers();DefenseSettings.Initialize(config);WoodcuttingSettings.Initialize(config);PickaxeSettings.Initialize(config);ForagingSettings.Initialize(config);FishingSettings.Initialize(config);DeathSettings.Initialize(config);foreach(var skill in ZalraRia.Saga.Skills.SagaSkills.All.Where(s=>s.IsCustom)){var definition=new SkillDefinition("com.cyribex.saga",skill.Identity,skill.Name,skill.Description,1f,skill.PublishKey,new[]{skill.ImportFrom},skill.TextKey);if(definition.Id.Value!=skill.GameType)throw new InvalidOperationException("Saga skill identity changed: "+skill.Identity);var captured=skill;leases.Add(CyribexSkills.Register(definition,()=>EmbeddedIcon.Load("skill_"+captured.Skill.ToString().ToLowerInvariant()),SagaText.Catalog));}
 // Built-in game skills only get an icon, and only when they name an icon resource.
 foreach(var skill in ZalraRia.Saga.Skills.SagaSkills.All.Where(s=>!s.IsCustom && s.IconResource.Length>0)){var captured=skill;leases.Add(CyribexSkills.RegisterIcon("com.cyribex.saga",(global::Skills.SkillType)skill.GameType,()=>EmbeddedIcon.Load("skill_"+captured.Skill.ToString().ToLowerInvariant())));}
 leases.Add(CyribexSkills.RegisterPublishedLevel("com.cyribex.saga",global::Skills.SkillType.WoodCutting,"saga.wood_level"));leases.Add(CyribexSkills.RegisterPublishedLevel("com.cyribex.saga",global::Skills.SkillType.Pickaxes,"saga.mine_level"));leases.Add(CyribexSkills.RegisterPublishedLevel("com.cyribex.saga",global::Skills.SkillType.Fishing,"saga.fishing_level"));RecoveryXp.Tick();NativeBook.Initialize();}
 /// <summary>
 /// Overlap is decided before started is set and before patching, so Active already excludes
 /// yielded modules when patched code first runs.
 /// </summary>
 public static void Start(){RefreshOverlap();started=true;harmony=new HarmonyLib.Harmony("com.cyribex.saga.native");harmony.PatchAll(typeof(NativeSaga).Assembly);}
 private static void MarkOverlapDirty(object sender,EventArgs e)=>overlapDirty=true;
 /// <summary>
 /// A watched config whose entry count changed since last seen also counts, catching entries bound
 /// after the last refresh.
 /// </summary>
 private static bool OverlapInputsChanged(){if(overlapDirty||BepInEx.Bootstrap.Chainloader.PluginInfos.Count!=pluginCount)return true;foreach(var item in watched)if(item.Key.Count!=item.Value)return true;return false;}
 /// <summary>
 /// Events are hooked only the first time a config is seen; later calls just record its current
 /// entry count.
 /// </summary>
 private static void Watch(BepInEx.Configuration.ConfigFile config){if(!watched.ContainsKey(config)){config.SettingChanged+=MarkOverlapDirty;config.ConfigReloaded+=MarkOverlapDirty;}watched[config]=config.Count;}
 /// <summary>
 /// pluginCount -1 never matches a real count, so the next check refreshes overlap.
 /// </summary>
 private static void Unwatch(){foreach(var config in watched.Keys){config.SettingChanged-=MarkOverlapDirty;config.ConfigReloaded-=MarkOverlapDirty;}watched.Clear();overlapDirty=false;pluginCount=-1;}
 /// <summary>
 /// Modules no longer overlapping are withdrawn before yielded is rebuilt, and every current
 /// overlap is reported again, including ones already reported.
 /// </summary>
 private static void RefreshOverlap(){overlapDirty=false;pluginCount=BepInEx.Bootstrap.Chainloader.PluginInfos.Count;var overlaps=ZalraRia.Saga.Integration.SourceOverlap.Decide(new HashSet<string>(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys,StringComparer.Ordinal),ReadSwitch);foreach(var module in yielded.Where(m=>!overlaps.Any(o=>o.Module==m)).ToArray())CyribexStepAside.WithdrawModule("com.cyribex.saga",module);yielded.Clear();foreach(var found in overlaps){yielded.Add(found.Module);CyribexStepAside.ReportModule("com.cyribex.saga",found.Module,new SourceMod(found.Source,found.Name),"saga");}}
 /// <summary>
 /// Returns null when the plugin or its instance is missing, the key is absent or found in more
 /// than one section, or the value is neither bool nor "On"/"Off". Reading watches that config so
 /// later edits trigger a refresh.
 /// </summary>
 private static bool? ReadSwitch(string guid,string key){
  if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid,out var info)||info.Instance==null)return null;var config=info.Instance.Config;Watch(config);
  var definitions=config.Keys.Where(candidate=>candidate.Key==key).ToArray();
  if(definitions.Length!=1)return null;
  var entry=config[definitions[0]];object value=entry.BoxedValue;
  if(value is bool)return(bool)value;
  return value?.ToString()=="On"?(bool?)true:value?.ToString()=="Off"?(bool?)false:null;
 }
 /// <summary>
 /// Overlap is checked first so modules yielded this frame are already excluded by Active. When the
 /// local player changes, including to or from null, defense state is ended for the previous player
 /// before the new one is ticked.
 /// </summary>
 private static void ResetDefense(){DefenseEffects.Shutdown(previousPlayer);Recovery.Reset();Riposte.Reset();Hardened.Reset();LastStand.Reset();}public static void Tick(){if(!started)return;if(OverlapInputsChanged())RefreshOverlap();Data.Tick();BackstabCredit.Tick();RecoveryXp.Tick();NativeRunning.Tick();NativeSwimming.Tick();NativeDodging.Tick();NativeMelee.Tick();SagaText.Tick();NativePowers.Tick();NativeAngler.Tick();PowerCommands.Tick();FishLogCommand.Ensure();TensionBar.Tick();var player=Player.m_localPlayer;if(player!=previousPlayer){ResetDefense();previousPlayer=player;}if(player!=null){SagaConverter.ImportCharacter(player);Recovery.Tick(player,Time.deltaTime);DefenseEffects.Tick(Time.deltaTime);}}
 /// <summary>
 /// Harmony patches are removed first, leases are disposed newest first, yielded modules withdrawn
 /// and config hooks removed; Log stays set.
 /// </summary>
 public static void Shutdown(){started=false;harmony?.UnpatchAll(harmony.Id);harmony=null;NativeRpcCleanup.Shutdown();NativePowers.Shutdown();NativeAngler.Shutdown();FishLogCommand.Shutdown();NativeBook.Shutdown();RecoveryXp.Shutdown();NativeRunning.Shutdown();NativeSwimming.Shutdown();NativeDodging.Shutdown();NativeMelee.Shutdown();ResetDefense();previousPlayer=null;FishMark.Shutdown();Ticker.Shutdown();Data.Clear();TensionBar.Dispose();for(var i=leases.Count-1;i>=0;i--)leases[i].Dispose();leases.Clear();foreach(var module in yielded)CyribexStepAside.WithdrawModule("com.cyribex.saga",module);yielded.Clear();Unwatch();SagaText.Shutdown();}
}
}
