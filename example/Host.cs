// The host's part of the game, shared by the example and the tests: boots the stand-in game with the plugins loaded
// by the BepInEx chainloader, steps frames and types console commands.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SprotiExample
{
    public static class Host
    {
        public const float FrameTime = 0.02f; // the game's 50 frames a second

        private static bool s_pluginsLoaded;

        /// <summary>Loads the plugins once (Jotunn, then the mod from Sproti.dll beside the host, by path),
        /// then the game's scene: ObjectDB and ZNetScene with the vanilla content, the world and the local player.</summary>
        public static void Boot()
        {
            if (!s_pluginsLoaded)
            {
                s_pluginsLoaded = true;
                Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly.Location, Path.Combine(AppContext.BaseDirectory, "Sproti.dll"));
            }
            ValheimScene.Load();
        }

        public static void Frames(int count, float deltaTime = FrameTime)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(deltaTime);
            }
        }

        public static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / FrameTime));

        /// <summary>Hands a typed line to the game's console, as pressing Enter in it does.</summary>
        public static void Command(string line) => global::Console.instance.TryRunCommand(line);
    }
}
