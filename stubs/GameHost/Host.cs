// Stand-in for the loader's and the game's start, written for Saga; not the real loader or game.
// It loads the plug-ins found beside it as the loader does, starts a local world as server with one
// local player, runs frames and passes lines to the game's console. Runtime tests start the
// plug-in through this same class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameHost
{
    public sealed class Host
    {
        const float FrameTime = 0.02f;
        readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        GameObject manager;
        GameObject world;
        global::Console console;

        public IReadOnlyList<BaseUnityPlugin> Plugins => plugins;
        public Player Player { get; private set; }

        /// <summary>
        /// Sets the config folder, loads every plug-in in the plug-in folder (default: beside the
        /// host) in dependency order, runs their Start and starts the local world.
        /// </summary>
        public void Start(string configPath, string pluginFolder = null)
        {
            Paths.ConfigPath = Path.GetFullPath(configPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            // A game with a screen that hosts its own world, not a dedicated server.
            Application.isBatchMode = false;
            manager = new GameObject("BepInEx_Manager");
            foreach (Type type in Order(Find(pluginFolder ?? AppContext.BaseDirectory)))
            {
                // The plug-in enters itself into Chainloader.PluginInfos when made; AddComponent
                // runs its Awake, as the engine does.
                plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
            }
            foreach (BaseUnityPlugin plugin in plugins) Call(plugin, "Start");
            StartWorld();
        }

        /// <summary>Runs n frames: advances the engine's time and calls each plug-in's Update.</summary>
        public void Frame(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
                Time.time += FrameTime;
                Time.unscaledTime += FrameTime;
                foreach (BaseUnityPlugin plugin in plugins)
                    if (plugin != null && plugin.isActiveAndEnabled) Call(plugin, "Update");
                // Counted at the frame's end: between frames the count names the coming frame, so
                // a key pressed there is down in that frame's Update.
                Time.frameCount++;
            }
        }

        /// <summary>Runs a line in the game's console and returns what it printed.</summary>
        public IReadOnlyList<string> Console(string line)
        {
            int before = console.m_chatBuffer.Count;
            console.TryRunCommand(line);
            return console.m_chatBuffer.Skip(before).ToList();
        }

        /// <summary>Ends the world and destroys the plug-ins (their OnDestroy runs).</summary>
        public void Stop()
        {
            if (world != null) Object.Destroy(world);
            if (manager != null) Object.Destroy(manager);
            world = manager = null;
            Player = null;
            console = null;
            plugins.Clear();
            Chainloader.PluginInfos.Clear();
        }

        void StartWorld()
        {
            world = new GameObject("World");
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            world.AddComponent<ZoneSystem>();
            world.AddComponent<ObjectDB>();
            world.AddComponent<Game>();
            console = world.AddComponent<global::Console>();
            // The game's standing screens: nothing renders, they hold their objects and state.
            var gui = new GameObject("GUI", typeof(RectTransform));
            gui.transform.SetParent(world.transform, false);
            gui.AddComponent<Hud>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<Menu>();
            gui.AddComponent<InventoryGui>();
            var body = new GameObject("Player", typeof(ZNetView));
            body.transform.SetParent(world.transform, false);
            Player = body.AddComponent<Player>();
            Player.SetPlayerID(1L, "Player");
            Player.SetLocalPlayer();
            // The game's prefab table holds the player prefab.
            world.GetComponent<ZNetScene>().m_prefabs.Add(body);
        }

        /// <summary>The plug-in classes in the folder's assemblies that use the loader.</summary>
        static List<Type> Find(string folder)
        {
            var found = new List<Type>();
            foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(path); }
                catch (BadImageFormatException) { continue; }
                if (!assembly.GetReferencedAssemblies().Any(name => name.Name == "BepInEx")) continue;
                found.AddRange(assembly.GetTypes().Where(type => !type.IsAbstract
                    && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null));
            }
            return found;
        }

        /// <summary>Each plug-in after the plug-ins it depends on.</summary>
        static List<Type> Order(List<Type> types)
        {
            var ordered = new List<Type>();
            var guids = types.ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);
            void Visit(Type type)
            {
                if (ordered.Contains(type)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                    if (guids.TryGetValue(dependency.DependencyGUID, out Type needed) && needed != type) Visit(needed);
                ordered.Add(type);
            }
            foreach (Type type in types) Visit(type);
            return ordered;
        }

        static void Call(object target, string method)
            => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
    }
}
