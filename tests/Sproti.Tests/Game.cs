// The tests' shared game: one boot through the example host's own Host.Boot, with the config in a fresh folder.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using SprotiExample;
using UnityEngine;
using Xunit;

// The game is one world of singletons: the tests take turns in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sproti.Tests
{
    internal static class Game
    {
        private static bool s_booted;
        private static int s_nextSite;

        // Warnings and errors logged since the boot began.
        public static readonly List<string> Problems = new List<string>();

        public static Player Player => Player.m_localPlayer;

        public static void Boot()
        {
            if (s_booted)
            {
                return;
            }
            s_booted = true;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sproti-tests-" + Guid.NewGuid().ToString("N"));
            ManualLogSource.Logged += (source, level, text) =>
            {
                if ((level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) != 0)
                {
                    Problems.Add(source.SourceName + ": " + text);
                }
            };
            Host.Boot();
        }

        // Moves the player to a spot of its own, far from every other test's, and lets the area load.
        public static Vector3 NewSite()
        {
            Boot();
            var site = new Vector3(1000f * ++s_nextSite, 32f, 0f);
            Player.transform.position = site;
            Host.Frames(2);
            return site;
        }

        public static void Frames(int count, float deltaTime = Host.FrameTime) => Host.Frames(count, deltaTime);

        public static void Seconds(float seconds) => Host.Seconds(seconds);
    }
}
