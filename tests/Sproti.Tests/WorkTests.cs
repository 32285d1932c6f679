// Sproti's work: he cultivates, harvests into the harvest chest, plants from the seed chest, and the seed chest's advice.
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
            var cultivator = Game.Put(tree.GetInput(), "Cultivator", 1);

            Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "Cultivator", 3f));
            Assert.True(Game.Until(() => Cultivated(tree) >= before + 15, 6f), "cultivated " + (Cultivated(tree) - before));
            // Never the paved path at the door, where he starts.
            Assert.DoesNotContain(Vertices(tree), v => DoorPath.Covers(tree.transform, v) && IsCultivated(v));

            // Taking the cultivator out stops him at the next spot: he goes home and nothing more is tilled.
            tree.GetInput().GetInventory().RemoveItem(cultivator);
            Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "home", 2f));
            // Taken once he heads home; any later tilling would fail the check below.
            int stopped = Cultivated(tree);
            Assert.True(Game.Until(() => Game.IsInsideTree(sproti), 8f));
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
            Game.Put(tree.GetOutput(), "Turnip", 1);
            Assert.True(Game.Until(() => Game.ThoughtOf(sproti).StartsWith("harvest:"), 3f));
            Assert.Equal("harvest:Turnip", Game.ThoughtOf(sproti));
            Assert.True(Game.Until(() => output.CountItems("$item_carrot") == 1, 14f));
            // One turnip was put in and one was picked.
            Assert.Equal(2, output.CountItems("$item_turnip"));
            Assert.False(turnip.CanBePicked());
            Assert.False(carrot.CanBePicked());
            // Back inside with nothing left: out of his reach, and no crop of the fields, are left alone.
            Assert.True(Game.Until(() => Game.IsInsideTree(sproti), 10f));
            Assert.True(far.CanBePicked());
            Assert.True(dandelion.CanBePicked());
            // Everything he picked fit, so nothing was dropped.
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
            // Fills every empty slot with full Wood stacks, so nothing fits: with 8 empty slots
            // and a stack size of 50, that is 400 Wood.
            Game.Put(tree.GetOutput(), "Wood", output.GetEmptySlots() * ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            // Gives him 150 frames to react; with no room he must neither pick nor set a thought.
            Game.Frames(150);
            Assert.True(carrot.CanBePicked());
            Assert.Equal("", Game.ThoughtOf(sproti));

            // A carrot stack of another quality leaves room by count, so he picks; the carrot can't join it and stays on the ground.
            output.RemoveItem(output.GetAllItems()[0]);
            Game.Put(tree.GetOutput(), "Carrot", 49, 2);
            Assert.True(Game.Until(() => !carrot.CanBePicked(), 8f));
            // Still 49: the picked carrot went to the ground instead of joining a stack of another
            // quality.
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
            // With no local player the code runs as on a server; the finally restores the player
            // and reference position for the next test.
            Player.m_localPlayer = null;
            try
            {
                // Wood in the seed chest gives him nothing to plant; it only makes him look
                // around, so the carrot is what gets picked.
                Game.Put(tree.GetInput(), "Wood", 1);
                Assert.True(Game.Until(() => !crop.CanBePicked(), 8f));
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
            // Till leaves the player among the spots; this moves him back to the site, 6 m from
            // the tree.
            Game.Player.transform.position = site;
            Game.Put(tree.GetInput(), "CarrotSeeds", 12);

            Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "plant:Carrot", 3f));
            Assert.True(Game.Until(() => Game.IsInsideTree(sproti) && Game.ThoughtOf(sproti) == "", 18f));
            var plants = Object.FindObjectsOfType<Plant>().Where(p => p.name.StartsWith("sapling_carrot")).ToList();
            Assert.NotEmpty(plants);
            // Each plant uses exactly one seed from the chest.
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
                // Planted crops name the local player as their creator.
                Assert.Equal(Game.Player.GetPlayerID(), plant.GetComponent<Piece>().GetCreator());
            }
            TakeDown(tree);
        }

        [Fact]
        public void PlantsSaplingsIntoTheNursery()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            Game.PlaceNursery(tree.transform.position + new Vector3(0f, 0f, -14f), new Vector3(0f, 0f, 4f));
            Assert.True(tree.GetComponent<TreeNursery>().HasArea);

            Game.Put(tree.GetInput(), "BeechSeeds", 3);
            Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "plant:BeechSeeds", 3f));
            Assert.True(Game.Until(() => Game.IsInsideTree(sproti) && Game.ThoughtOf(sproti) == "", 30f));
            var saplings = Object.FindObjectsOfType<Plant>().Where(p => p.name.StartsWith("Beech_Sapling")).ToList();
            Assert.Equal(3, saplings.Count);
            foreach (var sapling in saplings)
            {
                Assert.True(tree.GetComponent<TreeNursery>().Contains(sapling.transform.position));
                Assert.All(saplings.Where(other => other != sapling), other =>
                    Assert.True(Utils.DistanceXZ(other.transform.position, sapling.transform.position) >= TreeSpacing.Distance(sapling, other)));
            }
            // The nursery's marker is not part of the tree, so it is taken down on its own.
            Game.TakeDown(Object.FindObjectsOfType<NurseryMarker>().Single(), 0);
            TakeDown(tree);
        }

        [Fact]
        public void NothingHeCanPlantLeavesHimInside()
        {
            var site = Game.NewSite();
            var (tree, sproti) = PlaceTree(site);
            // An empty chest: he looked when he arrived and stays in.
            Game.Frames(50);
            Assert.True(Game.IsInsideTree(sproti));

            // Barley doesn't grow in the meadows, even on tilled ground; saplings need a nursery.
            Till(tree.transform.TransformPoint(new Vector3(0f, 0f, -4f)));
            Game.Player.transform.position = site;
            Game.Put(tree.GetInput(), "Barley", 5);
            Game.Put(tree.GetInput(), "BeechSeeds", 5);
            // Checked every frame, so even a brief step outside or a passing thought fails the
            // test.
            for (int i = 0; i < 100; i++)
            {
                Game.Frames(1);
                Assert.True(Game.IsInsideTree(sproti));
                Assert.Equal("", Game.ThoughtOf(sproti));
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

            Game.Use(chest);
            // Cleared after opening, so only text from the puts below is checked.
            text.text = "";
            Game.Put(chest, "CarrotSeeds", 5);
            Assert.Equal("", text.text);
            Game.Put(chest, "Barley", 5);
            Assert.Equal("Barley doesn't grow here", text.text);
            // The same Barley again says nothing: each message comes once per opening.
            text.text = "";
            Game.Put(chest, "Barley", 5);
            Assert.Equal("", text.text);
            Game.Put(chest, "BeechSeeds", 5);
            // A different problem is still said in the same opening, so the once-only rule applies
            // to each kind of message.
            Assert.Equal("No active tree nursery", text.text);

            // Closed, nothing is said; opened again, it is said again.
            InventoryGui.instance.Hide();
            text.text = "";
            Game.Put(chest, "Barley", 5);
            Assert.Equal("", text.text);
            Game.Use(chest);
            Game.Put(chest, "Barley", 5);
            Assert.Equal("Barley doesn't grow here", text.text);
            InventoryGui.instance.Hide();
            TakeDown(tree);
        }

        private int m_problems;

        // The tree built 6 m ahead with Sproti in it, idle; what is logged from here on is checked when it is taken down.
        private (SprotiTree, SprotiAI) PlaceTree(Vector3 site)
        {
            // Only problems logged after this count are checked in TakeDown.
            m_problems = Game.Problems.Count;
            var (tree, sproti) = Game.PlaceTreeWithSproti(site + new Vector3(0f, 0f, 6f), 4f);
            Assert.True(Game.Until(() => Game.IsInsideTree(sproti) && Game.ThoughtOf(sproti) == "", 1f));
            // Nothing the player carried from an earlier test can end up in a chest.
            Game.Player.GetInventory().RemoveAll();
            return (tree, sproti);
        }

        // Takes the tree down and lets the server's 2 s later answer on trees and nurseries come in before the next test;
        // nothing on the way was worth a warning (a failed search only logs its error).
        private void TakeDown(SprotiTree tree)
        {
            Game.TakeDown(tree, 22, 0.1f);
            Game.ClearPlayer();
            Assert.Empty(Game.Problems.Skip(m_problems));
        }

        // Tills the ground with the cultivator, standing a few steps away.
        private static void Till(Vector3 at)
        {
            // Stands 3 m back along z so the tilled spot is within reach and in front.
            Game.Player.transform.position = at + new Vector3(0f, 0f, -3f);
            Game.Hold("Cultivator");
            Assert.True(Game.Player.SetSelectedPiece(ZNetScene.instance.GetPrefab("cultivate_v2").GetComponent<Piece>()));
            GameCamera.instance.Aim(at);
            // Places the ghost at the aim, so TryPlacePiece and the placement status use the new
            // position.
            Game.Player.UpdatePlacementGhost(false);
            Assert.True(Game.Player.TryPlacePiece(Game.Player.GetSelectedPiece()), "not tilled: " + Game.Player.m_placementStatus);
        }

        // A ripe crop, as a grown plant leaves it.
        private static Pickable Crop(string prefab, SprotiTree tree, Vector3 local)
            => Game.Spawn(prefab, tree.transform.TransformPoint(local)).GetComponent<Pickable>();

        private static ItemDrop[] DropsNear(SprotiTree tree)
            => ItemDrop.s_instances.Where(d => d && Utils.DistanceXZ(d.transform.position, tree.transform.position) < 15f).ToArray();

        private static bool IsCultivated(Vector3 point) => Heightmap.FindHeightmap(point).IsCultivated(point);

        // The ground vertices within the tree's work radius.
        private static Vector3[] Vertices(SprotiTree tree)
        {
            var c = tree.transform.position;
            int r = Mathf.CeilToInt(tree.Radius);
            // A grid of whole-metre points around the rounded centre, cut to the disc: a radius of
            // 4.5 gives r = 5, so 11 × 11 = 121 points before the cut.
            return Enumerable.Range(-r, 2 * r + 1).SelectMany(x => Enumerable.Range(-r, 2 * r + 1), (x, z) => new Vector3(Mathf.Round(c.x) + x, c.y, Mathf.Round(c.z) + z))
                .Where(v => Utils.DistanceXZ(v, c) <= tree.Radius).ToArray();
        }

        private static int Cultivated(SprotiTree tree) => Vertices(tree).Count(IsCultivated);
    }
}
