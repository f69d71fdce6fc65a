// Stand-in for the maker's framework "Crucible", written from Saga's calls alone; not the real
// library. The loader plug-in: it brings up the services in Awake and patches the game's skill
// raise (see CyribexSkills) with Harmony.
using BepInEx;
using HarmonyLib;

namespace ZalraRia.Cyribex.Crucible
{
    [BepInPlugin(Guid, "Crucible", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.crucible";
        public const string Version = "0.3.33";
        static Harmony harmony;

        public static bool IsReady { get; private set; }
        public static ProductServices Services { get; } = new ProductServices();
        public static SessionSnapshot Session => Services.Sessions.Current;
        public static RequestClient RequestClient { get; } = new RequestClient();
        public static PeerCommandClient PeerCommandClient { get; } = new PeerCommandClient();

        private void Awake()
        {
            CyribexLog.Source = Logger;
            if (harmony == null)
            {
                harmony = new Harmony(Guid);
                harmony.PatchAll(typeof(Plugin).Assembly);
            }
            IsReady = true;
        }

        private void OnDestroy()
        {
            IsReady = false;
            harmony?.UnpatchAll(Guid);
            harmony = null;
        }
    }
}
