// Regrowth: felled trees' stumps grow back inside the area of a tree with the Regrowth perk.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    /// <summary>
    /// Each test builds its own tree. Dispose takes down every tree it recorded, even after a
    /// failure.
    /// </summary>
    public class RegrowthTests : IDisposable
    {
        private readonly List<Vector3> m_built = new List<Vector3>();

        // After each test, failed ones too: its tree down, the player emptied.
        public void Dispose() => Game.TakeDownTrees(m_built, tree => Game.TakeDown(tree, 2));

        [Fact]
        public void AFelledBeechInARegrowthTreesAreaStandsAgain()
        {
            var site = Game.NewSite();
            var tree = Build(site + new Vector3(0f, 0f, 5f));
            BuyRegrowth(tree);
            // The inside spot is 6 m from the tree and the outside spot 16 m.
            Vector3 inside = tree.transform.position + new Vector3(6f, 0f, 0f), outside = inside + new Vector3(10f, 0f, 0f);
            // An odd scale is used so the regrown beech can be checked for the felled one's size.
            Fell(inside, 1.1f);
            Fell(outside, 1f);
            Assert.Equal("Tree is regenerating", Stump(inside).GetComponent<HoverText>().GetHoverText());
            Assert.Equal(Localization.instance.Localize("$prop_treestump"), Stump(outside).GetComponent<HoverText>().GetHoverText());

            // The first check draws the sapling's grow time; once it has passed the beech stands again at its size.
            Check();
            // The first check only draws the timer, so nothing grows yet.
            Assert.NotNull(Stump(inside));
            Later(5001f);
            Assert.Null(Stump(inside));
            Assert.Equal(Vector3.one * 1.1f, Beech(inside).transform.localScale);
            Assert.NotNull(Stump(outside));
        }

        [Fact]
        public void StumpsAreHeldBack()
        {
            var site = Game.NewSite();
            var tree = Build(site + new Vector3(0f, 0f, 5f));
            Vector3 at = tree.transform.position;
            // There are three stumps: one in the open, one under a roof, and one near a sapling.
            Vector3 plain = at + new Vector3(6f, 0f, -3f), roofed = at + new Vector3(-6f, 0f, -3f), crowded = at + new Vector3(0f, 0f, -7f);
            foreach (var spot in new[] { plain, roofed, crowded })
            {
                Fell(spot, 1f);
            }
            // Rotated 90 degrees about x, the wall lies flat 3 m above the roofed stump.
            var roof = Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), roofed + new Vector3(0f, 3f, -1f), Quaternion.Euler(90f, 0f, 0f));
            // The sapling is 2 m from the crowded stump.
            var sapling = Game.Spawn("Beech_Sapling", crowded + new Vector3(2f, 0f, 0f));

            // Without the perk nothing regrows, and the stumps keep the game's hover.
            Later(5001f);
            Assert.All(new[] { plain, roofed, crowded }, spot => Assert.NotNull(Stump(spot)));
            Assert.Equal(Localization.instance.Localize("$prop_treestump"), Stump(plain).GetComponent<HoverText>().GetHoverText());

            // A timer drawn under a tree that is then taken down is drawn anew once a rebuilt tree gains the perk.
            BuyRegrowth(tree);
            Check();
            Game.TakeDown(tree, 2);
            // The timer drawn before the take-down runs out here, with no tree standing.
            Later(5001f);
            tree = Build(at);
            BuyRegrowth(tree);
            Check();
            // The stump still stands: time that passed before the rebuild doesn't count, because
            // the timer was just drawn anew.
            Assert.NotNull(Stump(plain));
            Later(5001f);
            Assert.Null(Stump(plain));

            // A roof or a plant too close holds a stump back until it is gone.
            Assert.NotNull(Stump(roofed));
            Assert.NotNull(Stump(crowded));
            ZNetScene.instance.Destroy(roof);
            ZNetScene.instance.Destroy(sapling);
            // Their timers ran out already, so one check with the roof and sapling gone regrows
            // both.
            Check();
            Assert.Null(Stump(roofed));
            Assert.Null(Stump(crowded));
        }

        // The tree placed as a player builds it, remembered for taking it down.
        private SprotiTree Build(Vector3 at)
        {
            var tree = Game.PlaceTree(at);
            // The position is recorded right away, so Dispose takes the tree down even if the test
            // fails.
            m_built.Add(tree.transform.position);
            return tree;
        }

        // Buys the perk at the tree's panel with its costs in hand.
        private static void BuyRegrowth(SprotiTree tree)
        {
            // The inventory is emptied first so exactly the cost is in hand.
            Game.Player.GetInventory().RemoveAll();
            Game.Give("Acorn", 10);
            Game.Give("YmirRemains", 3);
            Game.Give("Silver", 8);
            Game.BuyPerk(tree, "Sproti_PerkRegrowth");
            InventoryGui.instance.Hide();
            Assert.True(tree.HasPerk(TreePerks.Perk.Regrowth));
        }

        // A beech of that size felled by damage, as an axe does.
        private static void Fell(Vector3 at, float scale)
        {
            var beech = Game.Spawn("Beech1", at);
            beech.GetComponent<ZNetView>().SetLocalScale(Vector3.one * scale);
            // 1000 damage fells a beech in one hit, and the frame lets the stump appear.
            beech.GetComponent<TreeBase>().Damage(new HitData(1000f));
            Game.Frames(1);
        }

        // One round of the stumps' ten-second checks; where Sproti walks meanwhile doesn't matter, so the frames may be long.
        private static void Check() => Game.Frames(11, 1f);

        // Lets the game's clock run on, then checks.
        private static void Later(float seconds)
        {
            // Net time is moved forward instead of waiting, so long grow times pass at once.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
            Check();
        }

        /// <summary>
        /// Stumps are found by place, since a stump stands within 0.1 m of where its beech was
        /// felled.
        /// </summary>
        private static TreeRegrowth Stump(Vector3 at)
            => Object.FindObjectsOfType<TreeRegrowth>().FirstOrDefault(stump => Vector3.Distance(stump.transform.position, at) < 0.1f);

        private static TreeBase Beech(Vector3 at)
            => Object.FindObjectsOfType<TreeBase>().FirstOrDefault(beech => Vector3.Distance(beech.transform.position, at) < 0.1f);
    }
}
