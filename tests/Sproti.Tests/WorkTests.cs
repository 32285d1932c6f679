// Sproti's work: he cultivates, harvests into the harvest chest, plants from the seed chest, and the seed chest's advice.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    public class WorkTests
    {
        [Fact]
        public void CultivatesAroundHisTreeUntilTheCultivatorIsTaken()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            int before = Cultivated(tree);
            var cultivator = tree.GetInput().GetInventory().AddItem(Item("Cultivator"), 1);

            Assert.True(Until(() => Thought(sproti) == "Cultivator", 150));
            Assert.True(Until(() => Cultivated(tree) >= before + 15, 300), "cultivated " + (Cultivated(tree) - before));
            // Never the paved path at the door, where he starts.
            Assert.DoesNotContain(Vertices(tree), v => DoorPath.Covers(tree.transform, v) && IsCultivated(v));

            // Taking the cultivator out stops him at the next spot: he goes home and nothing more is tilled.
            tree.GetInput().GetInventory().RemoveItem(cultivator);
            Assert.True(Until(() => Thought(sproti) == "home", 100));
            int stopped = Cultivated(tree);
            Assert.True(Until(() => SprotiAI.IsInsideTree(Zdo(sproti)), 400));
            Assert.Equal(stopped, Cultivated(tree));
            TakeDown(tree);
        }

        [Fact]
        public void HarvestsRipeCropsIntoTheHarvestChest()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            var carrot = Crop("Pickable_Carrot", tree, new Vector3(3f, 0f, -3f));
            var turnip = Crop("Pickable_Turnip", tree, new Vector3(-5f, 0f, -3f));
            var far = Crop("Pickable_Carrot", tree, new Vector3(0f, 0f, -11f));
            var dandelion = Crop("Pickable_Dandelion", tree, new Vector3(2f, 0f, -5f));

            // A turnip put into the harvest chest makes him look around; the sort with stack space goes first, though the carrot is nearer.
            var output = tree.GetOutput().GetInventory();
            output.AddItem(Item("Turnip"), 1);
            Assert.True(Until(() => Thought(sproti).StartsWith("harvest:"), 150));
            Assert.Equal("harvest:Turnip", Thought(sproti));
            Assert.True(Until(() => output.CountItems("$item_carrot") == 1, 700));
            Assert.Equal(2, output.CountItems("$item_turnip"));
            Assert.False(turnip.CanBePicked());
            Assert.False(carrot.CanBePicked());
            // Back inside with nothing left: out of his reach, and no crop of the fields, are left alone.
            Assert.True(Until(() => SprotiAI.IsInsideTree(Zdo(sproti)), 500));
            Assert.True(far.CanBePicked());
            Assert.True(dandelion.CanBePicked());
            Assert.Empty(DropsNear(tree));
            TakeDown(tree);
        }

        [Fact]
        public void AFullHarvestChestStopsHimAndWhatDoesNotFitStaysOnTheGround()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            var carrot = Crop("Pickable_Carrot", tree, new Vector3(3f, 0f, -3f));
            var output = tree.GetOutput().GetInventory();
            output.AddItem(Item("Wood"), output.GetEmptySlots() * Item("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            Game.Frames(150);
            Assert.True(carrot.CanBePicked());
            Assert.Equal("", Thought(sproti));

            // A carrot stack of another quality leaves room by count, so he picks; the carrot can't join it and stays on the ground.
            output.RemoveItem(output.GetAllItems()[0]);
            output.AddItem(Item("Carrot"), 49, 2);
            Assert.True(Until(() => !carrot.CanBePicked(), 400));
            Assert.Equal(49, output.CountItems("$item_carrot"));
            Assert.Equal("$item_carrot", Assert.Single(DropsNear(tree)).m_itemData.m_shared.m_name);
            TakeDown(tree);
        }

        [Fact]
        public void PicksWithoutALocalPlayerAsOnADedicatedServer()
        {
            var site = Game.NewSite();
            var (tree, _) = PlaceTree(site);
            var crop = Crop("Pickable_Carrot", tree, new Vector3(3f, 0f, -3f));
            var player = Game.Player;
            var reference = ZNet.instance.m_referencePosition;
            // The server's peer keeps the area loaded; the pick's effects name no player.
            ZNet.instance.SetReferencePosition(site);
            Player.m_localPlayer = null;
            try
            {
                tree.GetInput().GetInventory().AddItem(Item("Wood"), 1);
                Assert.True(Until(() => !crop.CanBePicked(), 400));
                Assert.Equal(1, tree.GetOutput().GetInventory().CountItems("$item_carrot"));
            }
            finally
            {
                Player.m_localPlayer = player;
                ZNet.instance.SetReferencePosition(reference);
            }
            TakeDown(tree);
        }

        [Fact]
        public void PlantsCropsInRowsOnCultivatedGroundOffThePathAndTheChests()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            foreach (var (x, z) in new[] { (-3f, 0f), (3f, 0f), (0f, 3f), (-3f, 3f), (3f, 3f), (0f, -3f), (-3f, -4f), (3f, -4f) })
            {
                Till(tree.transform.TransformPoint(new Vector3(x, 0f, z)));
            }
            Game.Player.transform.position = site;
            tree.GetInput().GetInventory().AddItem(Item("CarrotSeeds"), 12);

            Assert.True(Until(() => Thought(sproti) == "plant:Carrot", 150));
            Assert.True(Until(() => SprotiAI.IsInsideTree(Zdo(sproti)) && Thought(sproti) == "", 900));
            var plants = Object.FindObjectsOfType<Plant>().Where(p => p.name.StartsWith("sapling_carrot")).ToList();
            Assert.NotEmpty(plants);
            Assert.Equal(12 - plants.Count, tree.GetInput().GetInventory().CountItems("$item_carrotseeds"));
            foreach (var plant in plants)
            {
                var local = tree.transform.InverseTransformPoint(plant.transform.position);
                Assert.True(IsCultivated(plant.transform.position));
                Assert.True(Utils.DistanceXZ(plant.transform.position, tree.transform.position) <= tree.Radius);
                Assert.False(SprotiHouse.OnPath(local, plant.m_growRadius), "on the path: " + local);
                Assert.False(SprotiHouse.NearChest(local, plant.m_growRadius), "at a chest: " + local);
                Assert.All(plants.Where(other => other != plant),
                    other => Assert.True(Utils.DistanceXZ(other.transform.position, plant.transform.position) >= plant.m_growRadius + 0.5f));
                Assert.Equal(Game.Player.GetPlayerID(), plant.GetComponent<Piece>().GetCreator());
            }
            TakeDown(tree);
        }

        [Fact]
        public void PlantsSaplingsIntoTheNursery()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            RecipeUnlock.LearnNursery(Game.Player);
            Game.Give("Hoe", 1);
            Game.Give("ElderBark", 10);
            Game.Give("BirchSeeds", 6);
            Game.Give("Wood", 10);
            var at = tree.transform.position + new Vector3(0f, 0f, -14f);
            Game.Player.transform.position = at + new Vector3(0f, 0f, 4f);
            Game.Aim("Sproti_NurseryMarker", at);
            Assert.True(Game.Player.TryPlacePiece(Game.Player.GetSelectedPiece()), "nursery not placed: " + Game.Player.m_placementStatus);
            Game.Player.transform.position = site;
            Game.Frames(2);
            Assert.True(tree.GetComponent<TreeNursery>().HasArea);

            tree.GetInput().GetInventory().AddItem(Item("BeechSeeds"), 3);
            Assert.True(Until(() => Thought(sproti) == "plant:BeechSeeds", 150));
            Assert.True(Until(() => SprotiAI.IsInsideTree(Zdo(sproti)) && Thought(sproti) == "", 1500));
            var saplings = Object.FindObjectsOfType<Plant>().Where(p => p.name.StartsWith("Beech_Sapling")).ToList();
            Assert.Equal(3, saplings.Count);
            foreach (var sapling in saplings)
            {
                Assert.True(tree.GetComponent<TreeNursery>().Contains(sapling.transform.position));
                Assert.All(saplings.Where(other => other != sapling), other =>
                    Assert.True(Utils.DistanceXZ(other.transform.position, sapling.transform.position) >= TreeSpacing.Distance(sapling, other)));
            }
            Object.FindObjectsOfType<NurseryMarker>().Single().GetComponent<WearNTear>().Remove();
            TakeDown(tree);
        }

        [Fact]
        public void NothingHeCanPlantLeavesHimInside()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            // An empty chest: he looked when he arrived and stays in.
            Game.Frames(50);
            Assert.True(SprotiAI.IsInsideTree(Zdo(sproti)));

            // Barley doesn't grow in the meadows, even on tilled ground; saplings need a nursery.
            Till(tree.transform.TransformPoint(new Vector3(0f, 0f, -4f)));
            Game.Player.transform.position = site;
            tree.GetInput().GetInventory().AddItem(Item("Barley"), 5);
            tree.GetInput().GetInventory().AddItem(Item("BeechSeeds"), 5);
            for (int i = 0; i < 100; i++)
            {
                Game.Frames(1);
                Assert.True(SprotiAI.IsInsideTree(Zdo(sproti)));
                Assert.Equal("", Thought(sproti));
            }
            Assert.DoesNotContain(Object.FindObjectsOfType<Plant>(), p => Utils.DistanceXZ(p.transform.position, site) < 40f);
            TakeDown(tree);
        }

        [Fact]
        public void TheSeedChestSaysOnceAnOpeningWhatWontGrow()
        {
            var site = Game.NewSite();
            var (tree, _) = PlaceTree(site);
            var chest = tree.GetInput();
            var text = MessageHud.instance.m_messageCenterText;

            Assert.True(Game.Player.Interact(chest.gameObject, false, false));
            text.text = "";
            chest.GetInventory().AddItem(Item("CarrotSeeds"), 5);
            Assert.Equal("", text.text);
            chest.GetInventory().AddItem(Item("Barley"), 5);
            Assert.Equal("Barley doesn't grow here", text.text);
            text.text = "";
            chest.GetInventory().AddItem(Item("Barley"), 5);
            Assert.Equal("", text.text);
            chest.GetInventory().AddItem(Item("BeechSeeds"), 5);
            Assert.Equal("No active tree nursery", text.text);

            // Closed, nothing is said; opened again, it is said again.
            InventoryGui.instance.Hide();
            text.text = "";
            chest.GetInventory().AddItem(Item("Barley"), 5);
            Assert.Equal("", text.text);
            Assert.True(Game.Player.Interact(chest.gameObject, false, false));
            chest.GetInventory().AddItem(Item("Barley"), 5);
            Assert.Equal("Barley doesn't grow here", text.text);
            InventoryGui.instance.Hide();
            TakeDown(tree);
        }

        private int m_problems;

        // The tree built by the player, its move-in scene already seen, and its sproti once the spawner brought him.
        private (SprotiTree, SprotiAI) PlaceTree(Vector3 site)
        {
            m_problems = Game.Problems.Count;
            RecipeUnlock.MarkMoveInSeen(Game.Player);
            TreeLimit.Forced = true;
            var tree = Game.PlaceTree(site + new Vector3(0f, 0f, 6f));
            TreeLimit.Forced = false;
            Assert.True(Until(() => tree.GetSproti(), 200), "no sproti");
            var sproti = tree.GetSproti();
            Assert.True(Until(() => SprotiAI.IsInsideTree(Zdo(sproti)) && Thought(sproti) == "", 50));
            Game.Player.GetInventory().RemoveAll();
            return (tree, sproti);
        }

        // Takes the tree down and lets the server's 2 s later answer on trees and nurseries come in before the next test;
        // nothing on the way was worth a warning (a failed search only logs its error).
        private void TakeDown(SprotiTree tree)
        {
            tree.GetComponent<WearNTear>().Remove();
            Game.Frames(22, 0.1f);
            RecipeUnlock.Forget(Game.Player);
            Game.Player.GetInventory().RemoveAll();
            Assert.Empty(Game.Problems.Skip(m_problems));
        }

        // Tills the ground with the cultivator, standing a few steps away.
        private static void Till(Vector3 at)
        {
            Game.Player.transform.position = at + new Vector3(0f, 0f, -3f);
            Game.Hold("Cultivator");
            Assert.True(Game.Player.SetSelectedPiece(ZNetScene.instance.GetPrefab("cultivate_v2").GetComponent<Piece>()));
            GameCamera.instance.Aim(at);
            Game.Player.UpdatePlacementGhost(false);
            Assert.True(Game.Player.TryPlacePiece(Game.Player.GetSelectedPiece()), "not tilled: " + Game.Player.m_placementStatus);
        }

        // A ripe crop, as a grown plant leaves it.
        private static Pickable Crop(string prefab, SprotiTree tree, Vector3 local)
            => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), tree.transform.TransformPoint(local), Quaternion.identity).GetComponent<Pickable>();

        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);

        private static ZDO Zdo(SprotiAI sproti) => sproti.GetComponent<ZNetView>().GetZDO();

        private static string Thought(SprotiAI sproti) => SprotiAI.GetThought(Zdo(sproti));

        private static ItemDrop[] DropsNear(SprotiTree tree)
            => ItemDrop.s_instances.Where(d => d && Utils.DistanceXZ(d.transform.position, tree.transform.position) < 15f).ToArray();

        private static bool IsCultivated(Vector3 point) => Heightmap.FindHeightmap(point).IsCultivated(point);

        // The ground vertices within the tree's work radius.
        private static Vector3[] Vertices(SprotiTree tree)
        {
            var c = tree.transform.position;
            int r = Mathf.CeilToInt(tree.Radius);
            return Enumerable.Range(-r, 2 * r + 1).SelectMany(x => Enumerable.Range(-r, 2 * r + 1), (x, z) => new Vector3(Mathf.Round(c.x) + x, c.y, Mathf.Round(c.z) + z))
                .Where(v => Utils.DistanceXZ(v, c) <= tree.Radius).ToArray();
        }

        private static int Cultivated(SprotiTree tree) => Vertices(tree).Count(IsCultivated);

        // Steps frames until the condition holds, at most the given number.
        private static bool Until(Func<bool> condition, int frames)
        {
            for (int i = 0; i < frames && !condition(); i++)
            {
                Game.Frames(1);
            }
            return condition();
        }
    }
}
