// Stand-in for Jotunn's plugin and its log: the chainloader starts Main, which hooks Jotunn into the game with Harmony.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.0";

        /// <summary>
        /// Here Awake only applies the patches; Jotunn's own Awake also sets up its managers.
        /// </summary>
        private void Awake()
        {
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }
    }

    public static class Logger
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        public static void LogWarning(object data) => Log.LogWarning(data);
        public static void LogError(object data) => Log.LogError(data);
    }
}
