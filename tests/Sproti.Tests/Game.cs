// The tests' shared game: one boot through the example host's own Host.Boot, with the config in a fresh folder.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using SprotiExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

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

        // Those logged while the game booted.
        public static List<string> BootProblems { get; private set; }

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
            BootProblems = new List<string>(Problems);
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

        public static ItemDrop.ItemData Give(string item, int amount, int quality = 1)
            => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount, quality);

        // Takes the tool in hand, as the player equips it from the inventory.
        public static void Hold(string tool)
        {
            var item = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == tool) ?? Give(tool, 1);
            Player.EquipItem(item);
        }

        // Selects a piece of the hammer's table and aims the camera at the spot, as a player picks and points.
        public static void Aim(string piece, Vector3 at)
        {
            Hold("Hammer");
            Assert.True(Player.SetSelectedPiece(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>()), piece + " not selectable");
            GameCamera.instance.Aim(at);
            Player.UpdatePlacementGhost(false);
        }

        // Builds the tree the way a player does: learned, its costs and a workbench at hand, placed with the hammer.
        public static SprotiTree PlaceTree(Vector3 at)
        {
            RecipeUnlock.Learn(Player);
            Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), Player.transform.position + new Vector3(-3f, 0f, -3f), Quaternion.identity);
            Give("ElderBark", 25);
            Give("FineWood", 10);
            Give("Acorn", 1);
            Give("Bronze", 2);
            Aim("Sproti_Tree", at);
            Assert.True(Player.TryPlacePiece(Player.GetSelectedPiece()), "tree not placed: " + Player.m_placementStatus);
            Frames(2);
            return SprotiTree.FindAt(at);
        }

        public static void Frames(int count, float deltaTime = Host.FrameTime) => Host.Frames(count, deltaTime);

        public static void Seconds(float seconds) => Host.Seconds(seconds);
    }
}
