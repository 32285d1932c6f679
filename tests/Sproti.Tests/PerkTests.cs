// The tree's perks: bought at its crafting panel, applied to the tree, paid back when it is taken down.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Sproti.Tests
{
    /// <summary>
    /// Each test builds its own tree at a fresh site. xUnit calls Dispose after every test, so no
    /// key, tree or item carries over to the next one.
    /// </summary>
    public class PerkTests : IDisposable
    {
        private const string Radius = "Sproti_PerkRadius", Chests = "Sproti_PerkChests", Regrowth = "Sproti_PerkRegrowth";

        /// <summary>
        /// These are positions rather than trees, because a tree that unloads and loads again is a
        /// new object at the same place.
        /// </summary>
        private readonly List<Vector3> m_built = new List<Vector3>();

        // After each test, failed ones too: the panel shut, the keys off, its tree down, the player emptied.
        public void Dispose()
        {
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoBuildCost);
            Game.TakeDownTrees(m_built, tree => TakeDown(tree));
        }

        [Fact]
        public void BuyingAPerkAtTheTreesPanelUnlocksIt()
        {
            var site = Game.NewSite();
            var tree = Build(site);
            var gui = InventoryGui.instance;

            // Other stations list no perks.
            var bench = CraftingStation.m_allStations.Find(s => s.m_name == "$piece_workbench" && Vector3.Distance(s.transform.position, site) < 10f);
            // This puts the player one metre in front of the workbench, close enough to use it.
            Game.Player.transform.position = bench.transform.position - Vector3.forward;
            Game.Use(bench);
            Assert.DoesNotContain(gui.m_availableRecipes, r => r.Recipe.m_item.name.StartsWith("Sproti_Perk"));
            gui.Hide();

            // A cultivator above level 1 is refused before crafting starts; the inventory is full, its items known.
            var upgraded = Game.Give("Cultivator", 1, 2);
            Array.ForEach(new[] { "FineWood", "Iron", "Acorn", "YmirRemains", "Silver" }, item => Game.Give(item, 1));
            // Hammers don't stack, so one per empty slot leaves no room at all. Buying must still
            // work with a full inventory.
            Game.Give("Hammer", Game.Player.GetInventory().GetEmptySlots());
            Game.OpenPanel(tree);
            Assert.Equal(new[] { Chests, Radius, Regrowth }, gui.m_availableRecipes.Select(r => r.Recipe.m_item.name).OrderBy(n => n));
            Game.SelectRecipe(Radius);
            // A perk is never carried, so its tooltip shows no weight.
            Assert.DoesNotContain("$item_weight", gui.m_recipeTooltip);
            gui.OnCraftPressed();
            // The purchase is refused, so no crafting was started.
            Assert.Null(gui.m_craftRecipe);
            Assert.Equal(Localization.instance.Localize("$msg_sproti_perk_level1"), Game.CenterMessage);

            // With a level 1 one it is bought: paid, unlocked, never in the inventory, and no longer listed.
            Game.Player.GetInventory().RemoveItem(Game.Player.GetInventory().GetAllItems().Last());
            Game.Give("Cultivator", 1);
            Assert.Equal(0, Game.Player.GetInventory().GetEmptySlots());
            Game.BuyPerk(tree, Radius);
            // Perks is a bit mask, and only the radius bit is set.
            Assert.Equal((int)TreePerks.Perk.Radius, tree.Perks);
            // Only the level 2 cultivator is left, so the level 1 one paid for the perk.
            Assert.Equal(new[] { upgraded }, Game.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Cultivator"));
            Assert.DoesNotContain(Game.Player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name.StartsWith("Sproti_Perk"));
            // A perk that has been bought drops off the list.
            Assert.Equal(new[] { Chests, Regrowth }, gui.m_availableRecipes.Select(r => r.Recipe.m_item.name).OrderBy(n => n));
        }

        [Fact]
        public void PerksWorkOnTheTreeAndOnOneLoadedLater()
        {
            var site = Game.NewSite();
            var tree = Build(site);
            BuyRadiusAndChests(tree);
            string hover = tree.GetComponent<CraftingStation>().GetHoverText();
            Assert.Contains("Bigger work area", hover);
            Assert.Contains("Storage expansion", hover);
            // Only perks that were bought show on the hover.
            Assert.DoesNotContain("Regrowth", hover);
            AssertApplied(tree);

            // Away and back: the tree and its chests load afresh from their prefabs.
            Vector3 at = tree.transform.position;
            Game.Player.transform.position = site + new Vector3(500f, 0f, 0f);
            // 500 m away is far enough for the tree to unload, as the next line checks.
            Game.Frames(3);
            Assert.Null(SprotiTree.FindAt(at));
            Game.Player.transform.position = site;
            Game.Frames(3);
            var loaded = SprotiTree.FindAt(at);
            // This is a new object with the perks still applied, so they come from what was saved
            // with the tree.
            Assert.NotSame(tree, loaded);
            AssertApplied(loaded);
        }

        [Fact]
        public void TakingTheTreeDownPaysThePerksBack()
        {
            var site = Game.NewSite();
            var tree = Build(site);
            BuyRadiusAndChests(tree);
            // The empty inventory shows that every cost was taken.
            Assert.Empty(Game.Player.GetInventory().GetAllItems());
            // The cultivator paid for the radius, and the fine wood and iron for the chests. Each
            // cost comes back whole.
            Assert.Equal(new[] { "Cultivator:1", "FineWood:20", "Iron:4" }, TakeDown(tree));
        }

        [Fact]
        public void HowAPerkWasPaidDecidesWhatComesBack()
        {
            var site = Game.NewSite();
            var tree = Build(site);

            // Free with the NoCraftCost key: the cultivator stays.
            Game.Give("Cultivator", 1);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
            Game.BuyPerk(tree, Radius);
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);
            // The cultivator stayed. With nothing paid, the radius perk gives nothing back at
            // take-down.
            Assert.Single(Game.Player.GetInventory().GetAllItems());
            Game.Player.GetInventory().RemoveAll();

            // Paid with cheated items; the regrowth perk then gets a proper payment from elsewhere.
            Game.Give("FineWood", 20).m_cheated = true;
            // The iron is not cheated, yet it comes back as cheated: one cheated item marks the
            // whole chests refund.
            Game.Give("Iron", 4);
            Game.Give("Acorn", 10).m_cheated = true;
            Game.Give("YmirRemains", 3);
            Game.Give("Silver", 8);
            Game.BuyPerk(tree, Chests);
            Game.BuyPerk(tree, Regrowth);
            // An unlock marked paid for a perk already held counts as a proper payment. So the
            // cheated acorns come back uncheated.
            tree.GetComponent<ZNetView>().InvokeRPC("Sproti_Unlock", (int)TreePerks.Perk.Regrowth, 1 /* paid */, 0 /* hops */);

            // Where building is free the costs drop at once.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoBuildCost);
            // The free radius perk returns nothing, the chests costs all come back cheated, and
            // the regrowth costs come back as paid.
            Assert.Equal(new[] { "Acorn:10", "FineWood:20 cheated", "Iron:4 cheated", "Silver:8", "YmirRemains:3" }, TakeDown(tree));
        }

        [Fact]
        public void AnUnlockFollowsAMovedOwnerForThreeHops()
        {
            var site = Game.NewSite();
            var tree = Build(site);
            var nview = tree.GetComponent<ZNetView>();

            // Each arrival is seen; before the first ones are handled the tree's ownership moves on to another peer.
            var functions = (Dictionary<int, Delegate>)typeof(ZNetView).GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(nview);
            var handle = (Action<long, int, int, int>)functions["Sproti_Unlock".GetStableHashCode()];
            var hops = new List<int>();
            int moves = 4;
            nview.Register<int, int, int>("Sproti_Unlock", (sender, perk, payment, hop) =>
            {
                hops.Add(hop);
                // moves counts the arrivals at which ownership shifts away before the handler
                // runs.
                if (hops.Count <= moves)
                {
                    // The owner id plus one is always a different peer.
                    nview.GetZDO().SetOwner(nview.GetZDO().GetOwner() + 1);
                }
                handle(sender, perk, payment, hop);
            });

            // Moving on at every arrival: passed on three times, then dropped.
            nview.InvokeRPC("Sproti_Unlock", (int)TreePerks.Perk.Chests, 1 /* paid */, 0 /* hops */);
            // There are four arrivals: the first plus three passes. The fourth is not passed on.
            Assert.Equal(new[] { 0, 1, 2, 3 }, hops);
            // The perk never landed.
            Assert.Equal(0, tree.Perks);

            // Moved once: the unlock lands at the new owner.
            hops.Clear();
            moves = 1;
            nview.InvokeRPC("Sproti_Unlock", (int)TreePerks.Perk.Chests, 1, 0);
            // There are two arrivals: the first is passed on and the second is handled.
            Assert.Equal(new[] { 0, 1 }, hops);
            Assert.Equal((int)TreePerks.Perk.Chests, tree.Perks);
        }

        // The tree placed as a player builds it, the player's inventory emptied.
        private SprotiTree Build(Vector3 site)
        {
            var tree = Game.PlaceTree(site + new Vector3(0f, 0f, 5f));
            // The position is recorded right away, so Dispose takes the tree down even if the test
            // fails later.
            m_built.Add(tree.transform.position);
            // The inventory is emptied so later checks count only what the test gives.
            Game.Player.GetInventory().RemoveAll();
            return tree;
        }

        // The radius and the chests perks bought with their costs in hand.
        private static void BuyRadiusAndChests(SprotiTree tree)
        {
            Game.Give("Cultivator", 1);
            Game.Give("FineWood", 20);
            Game.Give("Iron", 4);
            Game.BuyPerk(tree, Radius);
            Game.BuyPerk(tree, Chests);
        }

        private static void AssertApplied(SprotiTree tree)
        {
            Assert.Equal(12f, tree.Radius);
            Assert.All(tree.GetComponentsInChildren<CircleProjector>(true), marker => Assert.Equal(12f, marker.m_radius));
            var area = tree.GetComponentInChildren<EffectArea>(true);
            // This is the collider's world radius: its local radius times the scale, compared to
            // three decimals.
            Assert.Equal(12f, area.GetComponent<CapsuleCollider>().radius * area.transform.lossyScale.x, 3);
            foreach (var chest in new[] { tree.GetInput(), tree.GetOutput() })
            {
                Assert.Equal((6, 4), (chest.m_width, chest.m_height));
                // Free slots plus items equal 24, the 6 by 4 grid, so every slot is usable.
                Assert.Equal(24, chest.GetInventory().GetEmptySlots() + chest.GetInventory().NrOfItems());
            }
        }

        // Takes the tree down with the hammer's removal and collects what drops there, as "item:amount[ cheated]".
        private static string[] TakeDown(SprotiTree tree)
        {
            InventoryGui.instance.Hide();
            Vector3 at = tree.transform.position;
            // A test may have moved ownership to another peer, so it is taken back before removal.
            tree.GetComponent<ZNetView>().ClaimOwnership();
            Game.TakeDown(tree, 2);
            var drops = ItemDrop.s_instances.Where(d => Vector3.Distance(d.transform.position, at) < 3f).ToList();
            // Drops are grouped by name and cheated flag, so a cheated and an honest stack of one
            // item show apart. Stacks are summed.
            var found = drops.GroupBy(d => (d.m_itemData.m_dropPrefab.name, d.m_itemData.m_cheated))
                .Select(g => g.Key.name + ":" + g.Sum(d => d.m_itemData.m_stack) + (g.Key.m_cheated ? " cheated" : ""))
                .OrderBy(s => s).ToArray();
            // The drops are destroyed so a later take-down nearby doesn't count them again.
            drops.ForEach(d => ZNetScene.instance.Destroy(d.gameObject));
            return found;
        }
    }
}
