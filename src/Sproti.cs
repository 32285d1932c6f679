/*
 * Entry point of a BepInEx plugin that needs Jotunn and requires every player to run the mod.
 * Awake stores the instance and logger in static fields and binds client-local config entries. It
 * then registers the tree and cheat commands and applies the assembly's Harmony patches.
 * LoadSprite turns an embedded PNG into a centred sprite.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Sproti
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class Sproti : BaseUnityPlugin
    {
        public const string PluginGUID = "de.ixtafen.valheim.sproti";
        public const string PluginName = "Sproti";
        public const string PluginVersion = "0.5.2";

        internal static Sproti Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> HopVolume;
        internal static ConfigEntry<bool> MapMarker;
        internal static ConfigEntry<bool> MapHomes;
        internal static ConfigEntry<bool> HouseSapling;
        internal static ConfigEntry<bool> HouseStatus;
        internal static ConfigEntry<SprotiFace.Style> FaceStyle;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Values outside 0 to 2 are rejected by the acceptable-value range; 1 leaves the
            // sounds unchanged.
            HopVolume = Config.Bind("Audio", "HopVolume", 1f,
                new ConfigDescription("Volume of Sproti's hopping sounds on this client: 1 = normal, 0 = off. Does not affect other players.",
                    new AcceptableValueRange<float>(0f, 2f)));
            MapMarker = Config.Bind("Map", "ShowSproti", true,
                "Show your own Sproti on the map while he is outside his home. Local setting only.");
            MapHomes = Config.Bind("Map", "ShowTreeAndNursery", true,
                "Show your own Sproti's tree and tree nursery on the map while they are loaded. Local setting only.");
            HouseSapling = Config.Bind("Visual", "HouseSapling", true,
                "Show the oak sapling on the roof of Sproti's house. Turn off if it hides the status display. Local setting only.");
            HouseStatus = Config.Bind("Visual", "ShowStatus", true,
                "Show what Sproti is doing above his house. Local setting only.");
            FaceStyle = Config.Bind("Visual", "FaceStyle", SprotiFace.Style.Valheim,
                "Sproti's face: Valheim = pixelated like the vanilla textures, HD = smooth (e.g. with HD texture packs). Takes effect after a game restart. Local setting only.");

            SprotiTree.Register();
            CheatCommands.Register();
            // PatchAll applies every [HarmonyPatch] class in this assembly, including private
            // nested ones such as those inside RecipeUnlock.
            new Harmony(PluginGUID).PatchAll();
        }

        /// <summary>
        /// Loads a PNG embedded in the assembly as a sprite with its pivot in the centre.
        /// </summary>
        /// <param name="pixelsPerUnit">Pixels per world unit. 0 = the whole image is one world unit.</param>
        internal static Sprite LoadSprite(string resource, float pixelsPerUnit = 0f)
        {
            // The resource name must match the manifest name exactly; if it is not found, the
            // stream is null and CopyTo throws.
            using (var stream = typeof(Sproti).Assembly.GetManifestResourceStream(resource))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                var texture = AssetUtils.LoadImage(buffer.ToArray());
                texture.name = resource;
                // With no pixelsPerUnit, the longest side becomes one unit: a 256x128 image gives
                // 256 pixels per unit, so the sprite spans 1 by 0.5 world units.
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit > 0f ? pixelsPerUnit : Mathf.Max(texture.width, texture.height));
                sprite.name = resource;
                return sprite;
            }
        }
    }
}
