using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LBoLEntitySideloader;
using LBoLEntitySideloader.Resource;
using System.Reflection;
using UnityEngine;

namespace StsMap
{
	//This attribute identifies that the code below is a BepInEx plugin
	[BepInPlugin(PInfo.GUID, PInfo.Name, PInfo.version)]
	//This attribute indicates that this plugin needs the entity sideloader to function correctly
	[BepInDependency(EntityManager.guid, BepInDependency.DependencyFlags.HardDependency)]
	//This attribute specifies that we have to be running under Touhou Project for this code to work at all.
	[BepInProcess("LBoL.exe")]
	public class BepinexPlugin : BaseUnityPlugin
	{
        // Mod unique ID, should be typically same as ModGUID
        public static string modUniqueID = "StsMap";
        // Harmony
        static readonly Harmony harmony = PInfo.harmony;
        // Emedded Resource
        internal static IResourceSource embeddedSource = new EmbeddedSource(Assembly.GetExecutingAssembly());
        // Directory Resource
        internal static DirectorySource directorySource = new DirectorySource(PInfo.GUID);
        // Logs
        internal static BepInEx.Logging.ManualLogSource log;

        //configs
        public static ConfigEntry<int> VisionRangeConfig;
        public static ConfigEntry<bool> HideBossConfig;

        private void Awake()
		{
            log = Logger;
            GameObject gameObject = base.gameObject;
            // Keeps the plugin object alive across scene loads; the hide flags also keep it out of
            // the hierarchy and out of saves.
            DontDestroyOnLoad(gameObject);
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Both options are bound here, before PatchAll, so they exist before any patched code
            // runs.
            VisionRangeConfig = Config.Bind("FogOfWar", // The section under which the option is shown
                             "VisionRange",  // The key of the configuration option in the configuration file
                             2, // The default value
                             "Number of nodes you can see ahead in Fog of War. Values less than 0 will be treated as 0."); // Description of the option to show in the config file

            HideBossConfig = Config.Bind("FogOfWar", // The section under which the option is shown
                             "HideBoss",  // The key of the configuration option in the configuration file
                             true, // The default value
                             "If true, the boss node at the end of the map is also hidden until you are within vision range."); // Description of the option to show in the config file

            // Loc files are loaded before the entities are registered.
            Localization.StsMapLocalization.Init();
            EntityManager.RegisterSelf();
			harmony.PatchAll();
		}

        private void OnDestroy()
        {
            // UnpatchSelf removes only the patches made under this Harmony id, not other mods'
            // patches.
            if (harmony != null) harmony.UnpatchSelf();
        }
    }
}
