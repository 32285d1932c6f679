// Building Sproti's Tree and his tree nursery: placement rules, the new home, hover and removal.
using System;
using System.Collections.Generic;
using System.Linq;
using SprotiExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    /// <summary>
    /// Building the tree and nursery, from the player's side, in a site of its own for each test.
    /// </summary>
    public class BuildingTests
    {
        [Fact]
        public void TreeIsLearnedRefusedWhereItMayNotStandAndPlacedWithItsCosts()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            var spot = site + V(0f, 5f);

            // Its materials and the hammer in hand do not teach it.
            Array.ForEach(new[] { "ElderBark", "FineWood", "Acorn", "Bronze" }, cost => Game.Give(cost, 1));
            Game.Hold("Hammer");
            // Recipes the player holds materials for could be taught here; the tree must still be
            // unknown.
            player.UpdateKnownRecipesList();
            Assert.False(RecipeUnlock.IsKnown(player));
            Assert.False(player.SetSelectedPiece(ZNetScene.instance.GetPrefab("Sproti_Tree").GetComponent<Piece>()));
            // Emptied, so the final check sees only what placing the tree left.
            player.GetInventory().RemoveAll();
            RecipeUnlock.Learn(player);

            // Triggers, pickables, plants and pieces around it never leave it without room.
            var trigger = Thing(spot, "static_solid", null);
            trigger.GetComponent<Collider>().isTrigger = true;
            Game.Spawn("Pickable_Dandelion", spot + Vector3.right);
            Game.Spawn("Beech_Sapling", spot - Vector3.right);
            var bench = Game.Spawn("piece_workbench", spot + V(0f, 2.5f));

            // Outside its four biomes, said before anything else (here: not on the ground).
            Heightmap.AddBiomeRegion(site, 10f, Heightmap.Biome.Swamp);
            Game.Aim("Sproti_Tree", spot);
            Refused(Player.PlacementStatus.WrongBiome, "$msg_wrongbiome");
            // Aimed at the bench top, the ghost is off the ground, yet the biome is still the
            // reason given.
            GameCamera.instance.Aim(bench.transform.position + Vector3.up * 0.5f);
            player.UpdatePlacementGhost(false);
            Assert.Equal(Player.PlacementStatus.WrongBiome, player.m_placementStatus);
            Heightmap.ClearBiomeRegions();

            // Solid things within 3 m leave no room.
            foreach (var obstacle in new[] { Thing(spot, "static_solid", null), Thing(spot, "Default", typeof(MineRock)), Thing(spot, "Default", typeof(MineRock5)),
                Game.Spawn("Spawner_GreydwarfNest", spot + V(3f, 0f)) })
            {
                // Obstacles stand 2 m beside the spot and the nest 3 m away; one at a time, each
                // refuses alone.
                Game.Aim("Sproti_Tree", spot);
                Refused(Player.PlacementStatus.Invalid, "$msg_sproti_needs_room");
                Object.Destroy(obstacle);
                // Destroy takes effect at the frame's end, so a frame passes before the next aim.
                Game.Frames(1);
            }

            // Another player's tree within 24 m, or nursery within 27 m.
            var foreign = OthersPiece("Sproti_Tree", spot + V(22f, 0f));
            Game.Aim("Sproti_Tree", spot);
            Refused(Player.PlacementStatus.Invalid, "$msg_sproti_foreign_area");
            Game.TakeDown(foreign);
            foreign = OthersPiece("Sproti_NurseryMarker", spot + V(-26f, 0f));
            Game.Aim("Sproti_Tree", spot);
            Refused(Player.PlacementStatus.Invalid, "$msg_sproti_foreign_area");
            Game.TakeDown(foreign);

            // A tree of the player's far away is known only to the server, which selecting the piece asks.
            var far = ZDOMan.instance.CreateNewZDO(site + V(300f, 300f), "Sproti_Tree".GetStableHashCode());
            far.Set(ZDOVars.s_creator, player.GetPlayerID());
            Game.Aim("Sproti_Tree", spot);
            Refused(Player.PlacementStatus.Invalid, "$msg_sproti_has_home");
            ZDOMan.instance.DestroyZDO(far);

            // Placed, it costs its materials and remembers its builder.
            var tree = Game.PlaceTree(spot);
            // Only the hammer remains: all four costs were taken.
            Assert.DoesNotContain(player.GetInventory().GetAllItems(), item => item.m_shared.m_name != "$item_hammer");
            Assert.Equal(player.GetPlayerID(), tree.GetComponent<Piece>().GetCreator());
            Assert.StartsWith("Sproti's Tree (Viking)", tree.GetComponent<CraftingStation>().GetHoverText());
            Game.TakeDown(tree);
            Object.Destroy(trigger);
            Cleanup();
        }

        [Fact]
        public void NewHomeGetsChestsPathFieldMoveInSprotiAndHoverTexts()
        {
            var site = Game.NewSite();
            var at = site + V(0f, 5f);
            // No-build ground 4 m beside the tree, 2.5 m in radius, so 2 m beside the tree lies in
            // it.
            var location = Location.Create(at + V(-4f, 0f), 2.5f);
            var tree = Game.PlaceTree(at);
            var foreign = OthersPiece("Sproti_Tree", site + V(40f, 5f)).GetComponent<SprotiTree>();
            Assert.True(FreedSproti.MoveInAt(tree));

            // Three rings of paving before the door, the path's centre 2.1 m ahead of the tree's.
            var ground = Heightmap.FindHeightmap(at);
            Assert.Equal(new[] { 1f, 0.6f, 0.55f, 0f }, new[] { V(0f, 2f), V(0f, 3f), V(1f, 2f), V(1f, 3f) }
                .Select(offset => (float)Math.Round(ground.GetPaintMask(at + offset).b, 2)));

            // The house circle is cultivated, but not the path, the no-build ground or beyond 2.5 m.
            Assert.Equal(new[] { true, true, true, false, false, false }, new[] { V(0f, -1f), V(2f, -1f), V(-1f, 1f),
                V(0f, 2f), V(-2f, 0f), V(3f, 0f) }.Select(offset => ground.IsCultivated(at + offset)));

            // The spawner brings Sproti, who starts inside his tree; another player's is that player's friend.
            Game.Seconds(1.2f);
            // 1.2 s gives the spawner time to bring Sproti.
            Assert.True(Game.IsInsideTree(tree.GetSproti()));
            Assert.Equal("Sproti", tree.GetSproti().GetComponent<Character>().GetHoverText());
            Assert.Equal("Astrid's friend Sproti", foreign.GetSproti().GetComponent<Character>().GetHoverText());
            Game.TakeDown(foreign);

            // Beyond use distance the tree only says so; within it, it offers its uses.
            var station = tree.GetComponent<CraftingStation>();
            Assert.EndsWith("Too far</color>", station.GetHoverText());
            // 3 m from the tree, within use distance.
            Game.Player.transform.position = site + V(0f, 2f);
            Assert.Equal("Sproti's Tree (Viking)\n[<color=yellow><b>E</b></color>] Improve\n[<color=yellow><b>Left Shift + E</b></color>] Show area",
                station.GetHoverText());

            // Alt+Use shows the work-area markers for 10 s, and so does holding a cultivator.
            Assert.True(Game.Player.Interact(tree.gameObject, false, true));
            Game.Frames(1);
            Assert.True(Markers(tree));
            // 20 frames of 0.5 s make the 10 s the markers stay.
            Game.Frames(20, 0.5f);
            Assert.False(Markers(tree));
            Game.Hold("Cultivator");
            Game.Frames(1);
            Assert.True(Markers(tree));

            // Loaded again, the tree spawns no second pair of chests.
            Game.Player.transform.position = site + V(500f, 0f);
            Game.Frames(2);
            Game.Player.transform.position = site;
            Game.Frames(2);
            Assert.Equal(2, Near(TreeChest.Instances, at).Count());

            // A builder who has seen the move-in does not get it again.
            Game.TakeDown(SprotiTree.FindAt(at));
            Game.Seconds(1.2f);
            RecipeUnlock.MarkMoveInSeen(Game.Player);
            tree = Game.PlaceTree(at);
            Assert.False(FreedSproti.MoveInAt(tree));
            Game.TakeDown(tree);
            Object.Destroy(location.gameObject);
            Cleanup();
        }

        [Fact]
        public void RemovingTheTreeTakesChestsAndSprotiWithIt()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            var at = site + V(0f, 5f);
            var tree = Game.PlaceTree(at);
            var nursery = Game.PlaceNursery(site + V(-5f, 2f));
            Game.Put(tree.GetInput(), "Resin", 3);
            Game.Put(tree.GetOutput(), "Bronze", 4);
            Game.Seconds(1.2f);
            var sproti = tree.SprotiId;
            Assert.NotNull(ZDOMan.instance.GetZDO(sproti));

            // A second tree is refused while the first stands.
            Game.Aim("Sproti_Tree", site + V(5f, 0f));
            Refused(Player.PlacementStatus.Invalid, "$msg_sproti_has_home");

            Game.TakeDown(tree);
            Assert.Equal(Localization.instance.Localize("$msg_sproti_nursery_now_inactive"), Game.CenterMessage);
            Assert.False(nursery.IsActive);
            Assert.Empty(Near(TreeChest.Instances, at));
            Assert.Equal(3, Dropped("$item_resin", at));
            Assert.Equal(4, Dropped("$item_bronze", at));
            Assert.Null(ZDOMan.instance.GetZDO(sproti));

            // Asked again 2 s later, the server lets the player build a tree again.
            Assert.Equal(Player.PlacementStatus.Invalid, player.m_placementStatus);
            Game.Seconds(2.2f);
            Assert.Equal(Player.PlacementStatus.Valid, player.m_placementStatus);
            Game.TakeDown(nursery);
            Cleanup();
        }

        [Fact]
        public void NurseryWidensTheWorkAreaWhileNearTheTree()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            var at = site + V(0f, 5f);
            var tree = Game.PlaceTree(at);

            // Learned in the move-in scene (see FreedTests), it is paid with a level 1 hoe: the better one stays.
            Game.Give("Hoe", 1, 2);
            var nursery = Game.PlaceNursery(site + V(-5f, 2f));
            Assert.Equal(0, player.GetInventory().CountItems("$item_hoe", 1));
            Assert.Equal(1, player.GetInventory().CountItems("$item_hoe", 2));
            Assert.True(tree.GetComponent<TreeNursery>().HasArea);
            // The nursery at (-5, 2) reaches the work point 18 m out but not 22 m.
            Assert.True(tree.ContainsWorkPoint(site + V(-18f, 2f)));
            Assert.False(tree.ContainsWorkPoint(site + V(-22f, 2f)));

            // With the regrowth perk bought at the tree, the hover has its line and Alt+Use shows the areas.
            Game.Give("Acorn", 10);
            Game.Give("YmirRemains", 3);
            Game.Give("Silver", 8);
            Game.BuyPerk(tree, "Sproti_PerkRegrowth", site + V(0f, 2f));
            InventoryGui.instance.Hide();
            Assert.Contains("+ Tree Nursery", tree.GetComponent<CraftingStation>().GetHoverText());
            Assert.Equal("Sproti's Tree Nursery (Viking)\n<color=#9fd27a>+ Regrowth</color>\n[<color=yellow><b>Left Shift + E</b></color>] Show area",
                nursery.GetHoverText());
            Assert.True(nursery.Interact(player, false, true));
            Game.Frames(1);
            Assert.True(Markers(tree));

            // Inactive without the tree (the server's word is kept 10 s), too far from a new one beyond 32 m.
            Game.TakeDown(tree);
            // 21 frames of 0.5 s are 10.5 s, past the 10 s the server's word is kept.
            Game.Frames(21, 0.5f);
            Assert.EndsWith("<color=red>Inactive (NO TREE)</color>", nursery.GetHoverText());
            // The new tree stands about 45 m from the nursery, beyond 32 m.
            player.transform.position = site + V(40f, 0f);
            tree = Game.PlaceTree(site + V(40f, 5f));
            Assert.EndsWith("<color=red>Inactive (TOO FAR)</color>", nursery.GetHoverText());
            Assert.Contains("<color=red>+ Tree Nursery (TOO FAR)</color>", tree.GetComponent<CraftingStation>().GetHoverText());
            Assert.False(tree.GetComponent<TreeNursery>().HasArea);
            // The inactive nursery still counts as the player's one nursery.
            PlaceNurseryRefused(site + V(45f, 0f), "$msg_sproti_nursery_inactive_exists");
            Game.TakeDown(tree);
            Game.TakeDown(nursery);
            // Forgets the bought perk by its recipe name.
            player.m_knownRecipes.Remove("$sproti_perk_regrowth");
            Cleanup();
        }

        [Fact]
        public void NurseryPlacementRefusals()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            var spot = site + V(-5f, 2f);
            PlaceNurseryRefused(spot, "$msg_sproti_nursery_no_home");

            // Entering the world anew, before the server has answered.
            global::Game.instance.Start();
            ZRoutedRpc.instance.Unregister("Sproti_NurseryInfo");
            PlaceNurseryRefused(spot, "$msg_sproti_nursery_checking");
            // Started again with the reply in place, so later asking works.
            global::Game.instance.Start();
            Game.Frames(1);

            // Only a level 1 hoe pays, unless building is free.
            var tree = Game.PlaceTree(site + V(0f, 5f));
            player.GetInventory().RemoveAll();
            Game.Give("Hoe", 1, 2);
            PlaceNurseryRefused(spot, "$msg_sproti_perk_level1");
            // Each of these commands toggles, so each is typed twice and cheats end off.
            Host.Command("devcommands");
            Host.Command("nocost");
            Assert.True(player.TryPlacePiece(player.GetSelectedPiece()));
            Host.Command("nocost");
            Host.Command("devcommands");
            Assert.False(Console.instance.IsCheatsEnabled());
            Game.Frames(1);
            // The nursery placed for free still counts, so a second one is refused.
            PlaceNurseryRefused(site + V(5f, 2f), "$msg_sproti_nursery_exists");
            Game.TakeDown(Near(NurseryMarker.All, spot).Single());

            // Beyond 32 m of the tree, and near another player's tree.
            player.transform.position = site + V(36f, 0f);
            PlaceNurseryRefused(site + V(36f, 5f), "$msg_sproti_nursery_distance");
            var foreign = OthersPiece("Sproti_Tree", site + V(36f, 5f));
            player.transform.position = site + V(10f, 0f);
            PlaceNurseryRefused(site + V(12f, 5f), "$msg_sproti_foreign_area");
            Game.TakeDown(foreign);
            Game.TakeDown(tree);
            Cleanup();
        }

        // Expects the ghost in that state, red unless valid, and placing it refused with the message.
        private static void Refused(Player.PlacementStatus status, string message)
        {
            var player = Game.Player;
            Assert.Equal(status, player.m_placementStatus);
            // The ghost is highlighted for every status but Valid.
            Assert.Equal(status != Player.PlacementStatus.Valid, player.m_placementGhost.GetComponent<Piece>().m_invalidPlacementHeightlight);
            // Cleared, so the message checked comes from this attempt alone.
            MessageHud.instance.m_messageCenterText.text = "";
            Assert.False(player.TryPlacePiece(player.GetSelectedPiece()));
            Assert.Equal(Localization.instance.Localize(message), Game.CenterMessage);
        }

        // A box on the layer, with the component if given, 2 m beside the spot.
        private static GameObject Thing(Vector3 spot, string layer, Type component)
        {
            var thing = new GameObject(layer, typeof(BoxCollider));
            thing.layer = LayerMask.NameToLayer(layer);
            thing.transform.position = spot + new Vector3(2f, 0.5f, 0f);
            // AddComponent returns the component; its gameObject is the same box.
            return component == null ? thing : thing.AddComponent(component).gameObject;
        }

        // A piece built by another player, as that player's game places it.
        private static Piece OthersPiece(string prefab, Vector3 at)
        {
            var player = Game.Player;
            // Placed under another ID and name, restored in finally even if placing throws.
            player.SetPlayerID(2000L, "Astrid");
            try
            {
                return player.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), at, Quaternion.identity).GetComponent<Piece>();
            }
            finally
            {
                player.SetPlayerID(1000L, "Viking");
            }
        }

        // The ghost is red for every refusal but the hoe's, which only placing checks.
        private static void PlaceNurseryRefused(Vector3 at, string message)
        {
            // The nursery costs a hoe; one is given so the lack of it is never the refusal.
            if (Game.Player.GetInventory().CountItems("$item_hoe") == 0)
            {
                Game.Give("Hoe", 1);
            }
            Game.AimNursery(at);
            // The level 1 hoe is checked only on placing, so the ghost stays valid.
            Refused(message == "$msg_sproti_perk_level1" ? Player.PlacementStatus.Valid : Player.PlacementStatus.Invalid, message);
        }

        private static Vector3 V(float x, float z) => new Vector3(x, 0f, z);

        private static IEnumerable<T> Near<T>(IEnumerable<T> things, Vector3 at) where T : Component
            => things.Where(thing => Utils.DistanceXZ(thing.transform.position, at) < 5f);

        private static int Dropped(string item, Vector3 at)
            => Near(ItemDrop.s_instances, at).Where(drop => drop.m_itemData.m_shared.m_name == item).Sum(drop => drop.m_itemData.m_stack);

        private static bool Markers(SprotiTree tree)
            => tree.GetComponentsInChildren<CircleProjector>(true).All(marker => marker.gameObject.activeInHierarchy);

        // Lets a removal's second asking run out, then forgets what the test gave and taught.
        private static void Cleanup()
        {
            // 5 frames of 0.5 s are 2.5 s, past the 2 s after which a removal asks again.
            Game.Frames(5, 0.5f);
            Game.ClearPlayer();
            Heightmap.ClearBiomeRegions();
        }
    }
}
