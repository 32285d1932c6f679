// Jotunn's hooks into the game stand-in: Harmony patches applied by Main when the chainloader starts Jotunn.
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    internal static class GamePatches
    {
        // The vanilla prefabs are all there once ZNetScene has woken (ObjectDB before it): mods add theirs, then
        // everything added is registered into this scene's ZNetScene, ObjectDB and piece tables.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterContent
        {
            private static void Postfix()
            {
                PrefabManager.OnPrefabsAvailable();
                ItemManager.Instance.Register();
                PieceManager.Instance.Register();
            }
        }

        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class AddTranslations
        {
            private static void Postfix(Localization __instance)
            {
                LocalizationManager.Instance.Apply(__instance);
            }
        }
    }
}
