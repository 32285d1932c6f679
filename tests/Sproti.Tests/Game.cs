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
            // Every test shares one booted game; later calls return at once.
            if (s_booted)
            {
                return;
            }
            s_booted = true;
            // A new folder for each run, so config edits such as the sapling test's never carry
            // over. "N" gives 32 hex digits with no hyphens.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sproti-tests-" + Guid.NewGuid().ToString("N"));
            // Subscribed before Host.Boot, so warnings raised during the boot are caught too.
            ManualLogSource.Logged += (source, level, text) =>
            {
                // LogLevel is a flag set; any of the three bits counts as a problem.
                if ((level & (LogLevel.Warning | LogLevel.Error | LogLevel.Fatal)) != 0)
                {
                    Problems.Add(source.SourceName + ": " + text);
                }
            };
            Host.Boot();
            // A copy, because Problems keeps growing after the boot.
            BootProblems = new List<string>(Problems);
        }

        // Moves the player to a spot of its own, far from every other test's, and lets the area load.
        public static Vector3 NewSite()
        {
            Boot();
            // The counter is raised before multiplying, so sites fall at x = 1000, 2000, … and
            // never at the origin.
            var site = new Vector3(1000f * ++s_nextSite, 32f, 0f);
            Player.transform.position = site;
            // Two frames for the area around the new spot to load.
            Host.Frames(2);
            return site;
        }

        public static ItemDrop.ItemData Give(string item, int amount, int quality = 1)
            => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount, quality);

        // Takes the tool in hand, as the player equips it from the inventory.
        public static void Hold(string tool)
        {
            // The m_dropPrefab null check comes before the name comparison; a tool already carried
            // is reused rather than given again.
            var item = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == tool) ?? Give(tool, 1);
            Player.EquipItem(item);
        }

        // Selects a piece of the hammer's table and aims the camera at the spot, as a player picks and points.
        public static void Aim(string piece, Vector3 at)
        {
            Hold("Hammer");
            // False here means the piece cannot be selected, for example because it is not
            // learned.
            Assert.True(Player.SetSelectedPiece(ZNetScene.instance.GetPrefab(piece).GetComponent<Piece>()), piece + " not selectable");
            GameCamera.instance.Aim(at);
            // The ghost is refreshed so that TryPlacePiece uses the new aim.
            Player.UpdatePlacementGhost(false);
        }

        // Builds the tree the way a player does: learned, its costs and a workbench at hand, placed with the hammer.
        public static SprotiTree PlaceTree(Vector3 at)
        {
            RecipeUnlock.Learn(Player);
            // Placed 3 m back and to the left of the player, to be at hand and clear of the spot.
            Spawn("piece_workbench", Player.transform.position + new Vector3(-3f, 0f, -3f));
            Give("ElderBark", 25);
            Give("FineWood", 10);
            Give("Acorn", 1);
            Give("Bronze", 2);
            Aim("Sproti_Tree", at);
            Assert.True(Player.TryPlacePiece(Player.GetSelectedPiece()), "tree not placed: " + Player.m_placementStatus);
            Frames(2);
            return SprotiTree.FindAt(at);
        }

        // Builds the tree as PlaceTree does, one more whatever trees earlier tests left standing, its move-in scene
        // already seen unless the test plays it, and waits until its spawner brought Sproti.
        public static (SprotiTree Tree, SprotiAI Sproti) PlaceTreeWithSproti(Vector3 at, float seconds, bool moveIn = false)
        {
            if (!moveIn)
            {
                RecipeUnlock.MarkMoveInSeen(Player);
            }
            // Reset in finally so a failed placement cannot leave the limit forced for later
            // tests.
            TreeLimit.Forced = true;
            SprotiTree tree;
            try
            {
                tree = PlaceTree(at);
            }
            finally
            {
                TreeLimit.Forced = false;
            }
            // GetSproti's object converts to false until he exists.
            Assert.True(Until(() => tree.GetSproti(), seconds), "Sproti never came");
            return (tree, tree.GetSproti());
        }

        // Builds the tree nursery as a player does, stepping that far from the spot to place it if asked and back after;
        // it is the player's only one and the only one there.
        public static NurseryMarker PlaceNursery(Vector3 at, Vector3? from = null)
        {
            Give("Hoe", 1);
            var stand = Player.transform.position;
            if (from.HasValue)
            {
                // from is an offset from the spot, not a position.
                Player.transform.position = at + from.Value;
            }
            AimNursery(at);
            Assert.True(Player.TryPlacePiece(Player.GetSelectedPiece()), "nursery not placed: " + Player.m_placementStatus + " " + CenterMessage);
            // The player goes back to where he stood before the frames let the nursery settle.
            Player.transform.position = stand;
            Frames(2);
            var nursery = Assert.Single(NurseryMarker.Of(Player.GetPlayerID()));
            // The player's nursery must also be the only one within 5 m of the spot on the ground
            // plane.
            Assert.Same(nursery, Assert.Single(NurseryMarker.All, marker => Utils.DistanceXZ(marker.transform.position, at) < 5f));
            return nursery;
        }

        // The nursery learned, its other costs at hand, selected and aimed at the spot.
        public static void AimNursery(Vector3 at)
        {
            RecipeUnlock.LearnNursery(Player);
            Give("ElderBark", 10);
            Give("BirchSeeds", 6);
            Give("Wood", 10);
            Aim("Sproti_NurseryMarker", at);
        }

        // Takes the piece down with the hammer's removal, then lets the frames pass.
        public static void TakeDown(Component piece, int frames = 1, float deltaTime = Host.FrameTime)
        {
            piece.GetComponent<WearNTear>().Remove();
            Frames(frames, deltaTime);
        }

        // After a test, failed ones too: the panel shut, each tree it built taken down where it stands, the player cleared.
        public static void TakeDownTrees(IEnumerable<Vector3> spots, Action<SprotiTree> takeDown)
        {
            // Hidden first, since a test may fail with the panel open.
            InventoryGui.instance.Hide();
            foreach (var at in spots)
            {
                // Standing at each spot and waiting two frames loads the tree before FindAt looks
                // for it.
                Player.transform.position = at;
                Frames(2);
                var tree = SprotiTree.FindAt(at);
                if (tree)
                {
                    takeDown(tree);
                }
            }
            ClearPlayer();
        }

        // The player forgets what the test taught him and carries nothing.
        public static void ClearPlayer()
        {
            RecipeUnlock.Forget(Player);
            Player.GetInventory().RemoveAll();
        }

        // The tree's panel opened, standing 2 m off it on the side the tests come from, unless told where.
        public static void OpenPanel(SprotiTree tree, Vector3? standAt = null)
        {
            // The trees are built in +z from the player, so 2 m in −z is the player's side.
            Player.transform.position = standAt ?? tree.transform.position - Vector3.forward * 2f;
            Use(tree);
        }

        // Picks the recipe in the open panel, as the player clicks it.
        public static void SelectRecipe(string item)
        {
            var gui = InventoryGui.instance;
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.Recipe.m_item.name == item));
        }

        // Crafts the perk at the tree's panel, as the player clicks and waits.
        public static void BuyPerk(SprotiTree tree, string perk, Vector3? standAt = null)
        {
            OpenPanel(tree, standAt);
            SelectRecipe(perk);
            InventoryGui.instance.OnCraftPressed();
            Seconds(2.1f);
        }

        // Presses Use on it as the player does, and it answers: a chest or a panel opens, a freed sproti reads on.
        public static void Use(Component thing) => Assert.True(Player.Interact(thing.gameObject, false, false), "not used: " + thing.name);

        public static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        public static ItemDrop.ItemData Put(Container chest, string item, int amount, int quality = 1)
            => chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount, quality);

        // What his ZDO says, which every client reads.
        public static string ThoughtOf(SprotiAI sproti) => SprotiAI.GetThought(sproti.m_nview.GetZDO());

        public static bool IsInsideTree(SprotiAI sproti) => SprotiAI.IsInsideTree(sproti.m_nview.GetZDO());

        // The body of a sproti, at work or freed, and the name of the face texture it shows in the slot.
        public static Renderer BodyRenderer(Component sproti) => sproti.transform.Find("Visual/Rig/Model/" + SprotiFace.BodyPart).GetComponent<Renderer>();

        public static string FaceTexture(Component sproti, string slot = "_MainTex")
        {
            // The face is read from the renderer's property block, not from the shared material;
            // ?. gives null when the slot is empty.
            var block = new MaterialPropertyBlock();
            BodyRenderer(sproti).GetPropertyBlock(block);
            return block.GetTexture(slot)?.name;
        }

        // The message in the middle of the screen.
        public static string CenterMessage => MessageHud.instance.m_messageCenterText.text;

        // Steps frames until the condition holds, for at most the seconds, counted in frames as Seconds counts them.
        public static bool Until(Func<bool> condition, float seconds, float deltaTime = Host.FrameTime)
        {
            // Counted as ceil(seconds / deltaTime) frames: 2 s at a 0.5 s step is 4 frames,
            // checked before each frame and once after the last.
            for (int frame = Mathf.CeilToInt(seconds / deltaTime); frame > 0; frame--)
            {
                if (condition())
                {
                    return true;
                }
                Frames(1, deltaTime);
            }
            return condition();
        }

        public static void Frames(int count, float deltaTime = Host.FrameTime) => Host.Frames(count, deltaTime);

        public static void Seconds(float seconds) => Host.Seconds(seconds);
    }
}
