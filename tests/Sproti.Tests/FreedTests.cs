// Freed from a nest and the move-in scene: the freed sproti's lines, faces and sounds, and what each scene teaches.
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    public class FreedTests
    {
        // Seeds whose first Random.value is below and above the nest's 0.25 chance.
        private const int Lucky = 6;
        private const int Unlucky = 1;

        [Fact]
        public void SmashedNestFreesSprotiWhoTeachesTheTree()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            RecipeUnlock.Forget(player);
            Game.Hold("Hammer");
            var nest = site + new Vector3(0f, 0f, 5f);
            // The seed is set right before the hit, so the nest's roll here succeeds.
            SmashNest(nest, Lucky);

            // Six metres beyond the nest as the player sees it, on the ground, facing the player.
            var freed = Freed();
            Vector3 away = freed.transform.position - nest;
            Assert.Equal(ZoneSystem.instance.GetGroundHeight(nest), freed.transform.position.y, 3);
            // Flattened only after the height check, so the 6 m is measured along the ground.
            away.y = 0f;
            Assert.Equal(6f, away.magnitude, 2);
            // The player stands at the site and the nest is 5 m along +z, so "beyond the nest"
            // means within 30° of forward.
            Assert.InRange(Vector3.Angle(away, Vector3.forward), 0f, 30f);
            Vector3 toPlayer = site - freed.transform.position;
            toPlayer.y = 0f;
            // The player offset is flattened as well, so only the heading is compared, to within
            // 1°.
            Assert.InRange(Vector3.Angle(freed.transform.forward, toPlayer), 0f, 1f);

            // He appears after 2 s with the loot sound.
            Game.Seconds(1.9f);
            Assert.Null(Chat.instance.FindNpcText(freed.gameObject));
            Game.Seconds(0.2f);
            Assert.Contains(Object.FindObjectsOfType<ZSFX>(), sound => sound.name.StartsWith("sfx_lootspawn"));
            AssertLine(freed, "$sproti_freed_1", "Idling");

            // A line stays 10 s.
            Game.Seconds(9.8f);
            AssertLine(freed, "$sproti_freed_1", "Idling");
            Game.Seconds(0.3f);
            AssertLine(freed, "$sproti_freed_2", "Working");

            // Use skips only the line shown: two presses before the next frame skip one line.
            Game.Use(freed);
            player.Interact(freed.gameObject, false, false);
            Game.Frames(1);
            AssertLine(freed, "$sproti_freed_3", "Judging");
            player.Interact(freed.gameObject, false, false);
            Game.Frames(1);
            AssertLine(freed, "$sproti_freed_4", "Working");
            // The tree is still unknown while the fourth line shows; it is learned only on the
            // last press.
            Assert.False(RecipeUnlock.IsKnown(player));

            // After the last line the player learns the tree, and a second later he is gone.
            player.Interact(freed.gameObject, false, false);
            Game.Frames(1);
            Assert.True(RecipeUnlock.IsKnown(player));
            // The flag on the player's ZDO is what other players' nests read (see the second
            // test).
            Assert.True(player.m_nview.GetZDO().GetBool("sproti_knows_tree"));
            Assert.Contains(ZNetScene.instance.GetPrefab("Sproti_Tree").GetComponent<Piece>(), player.m_buildPieces.m_availablePieces);
            // The line goes at once on the last press; the object itself lingers until about 1 s
            // later.
            Assert.Null(Chat.instance.FindNpcText(freed.gameObject));
            Game.Seconds(1.1f);
            // A destroyed Unity object compares as false.
            Assert.False(freed);

            Game.ClearPlayer();
        }

        [Fact]
        public void NobodyIsFreedWhenEveryoneNearKnowsTheTreeOrTheRollFails()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            RecipeUnlock.Forget(player);
            // The roll fails with this seed even though the player does not know the tree.
            SmashNest(site + new Vector3(0f, 0f, 5f), Unlucky);
            Assert.Empty(Object.FindObjectsOfType<FreedSproti>());

            RecipeUnlock.Learn(player);
            // The roll succeeds with this seed, but the only player near already knows the tree.
            SmashNest(site + new Vector3(5f, 0f, 5f), Lucky);
            Assert.Empty(Object.FindObjectsOfType<FreedSproti>());

            // Another player's knowledge is read from the flag on his ZDO.
            var other = Game.Spawn("Player", site + new Vector3(-5f, 0f, 0f));
            SmashNest(site + new Vector3(-5f, 0f, 5f), Lucky);
            var freed = Freed();
            // Cleared so that the Freed() call and the emptiness check below see only new sprotis.
            ZNetScene.instance.Destroy(freed.gameObject);
            other.GetComponent<ZNetView>().GetZDO().Set("sproti_knows_tree", true);
            SmashNest(site + new Vector3(-10f, 0f, 5f), Lucky);
            // One frame passes before the check, so the sproti destroyed above is no longer found.
            Game.Frames(1);
            Assert.Empty(Object.FindObjectsOfType<FreedSproti>());

            ZNetScene.instance.Destroy(other);
            RecipeUnlock.Forget(player);
        }

        [Fact]
        public void NewTreeMoveInSceneTeachesTheNursery()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            // Off to the side, so that the tree's spot and the player lie apart as seen from the house.
            var tree = Game.PlaceTree(site + new Vector3(6f, 0f, 0f));

            // The move-in sproti waits at the house's home spot, facing the player.
            var freed = Freed();
            // He stands on the home spot to within a centimetre.
            Assert.Equal(0f, Vector3.Distance(tree.HomePosition, freed.transform.position), 2);
            // This is 0.1 s past the 2 s appearance.
            Game.Seconds(2.1f);
            AssertLine(freed, "$sproti_movein_1", "Idling");
            Assert.InRange(Facing(freed, player.transform.position), 0f, 1f);

            // The second line is silence for 1.5 s, the sproti turned towards the tree's spot until the third line is done.
            player.Interact(freed.gameObject, false, false);
            Game.Frames(1);
            AssertLine(freed, null, "Idling");
            // At 1.4 s the silence still holds; after another 0.2 s (1.6 s > 1.5 s) the next line
            // shows.
            Game.Seconds(1.4f);
            AssertLine(freed, null, "Idling");
            Assert.InRange(Facing(freed, tree.transform.position), 0f, 1f);
            Game.Seconds(0.2f);
            AssertLine(freed, "$sproti_movein_2", "Judging");
            Assert.InRange(Facing(freed, tree.transform.position), 0f, 1f);
            player.Interact(freed.gameObject, false, false);
            Game.Frames(1);
            AssertLine(freed, "$sproti_movein_3", "Working");
            // Within 2 s of the third line showing, he faces the player again.
            Game.Seconds(2f);
            Assert.InRange(Facing(freed, player.transform.position), 0f, 1f);

            // The nursery is taught with the fifth line, the move-in marked as seen at the end, with the pop.
            Skip(freed, 2);
            AssertLine(freed, "$sproti_movein_5", "Idling");
            Assert.True(RecipeUnlock.IsNurseryKnown(player));
            Assert.False(RecipeUnlock.HasSeenMoveIn(player));
            // Two more presses end the scene.
            Skip(freed, 2);
            Assert.True(RecipeUnlock.HasSeenMoveIn(player));
            Assert.Contains(Object.FindObjectsOfType<ZSFX>(), sound => sound.name.StartsWith("sfx_pickable_pick") && sound.GetPitchModifier() == 2f);
            Game.Seconds(1.1f);
            Assert.False(freed);

            // Zero frames, because the freed sproti is already gone.
            Game.TakeDown(tree, 0);
            Game.ClearPlayer();
        }

        [Fact]
        public void AbortedMoveInTeachesNothing()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            var tree = Game.PlaceTree(site + new Vector3(0f, 0f, 6f));
            var freed = Freed();
            Game.Seconds(2.1f);
            // The silence counts as a line for Use, so four presses run 1 → silence → 2 → 3 → 4.
            Skip(freed, 4);
            AssertLine(freed, "$sproti_movein_4", "Working");

            // The tree removed: the scene ends at once and the nursery stays unknown.
            Game.TakeDown(tree);
            Assert.Null(Chat.instance.FindNpcText(freed.gameObject));
            Game.Seconds(1.1f);
            Assert.False(freed);
            Assert.False(RecipeUnlock.IsNurseryKnown(player));
            Assert.False(RecipeUnlock.HasSeenMoveIn(player));

            Game.ClearPlayer();
        }

        // The player's hit destroys a nest at the spot, with the nest's roll seeded.
        private static void SmashNest(Vector3 at, int seed)
        {
            var nest = Game.Spawn("Spawner_GreydwarfNest", at);
            // The damage is large enough that one hit destroys the nest, as checked below.
            var hit = new HitData(1000f) { m_point = at };
            hit.SetAttacker(Game.Player);
            // Seeded right before Damage, so the nest's roll draws the seed's first Random.value.
            Random.InitState(seed);
            nest.GetComponent<Destructible>().Damage(hit);
            Assert.True(nest.GetComponent<Destructible>().m_destroyed);
        }

        /// <summary>
        /// Fails when there is no freed sproti and when there is more than one.
        /// </summary>
        private static FreedSproti Freed() => Assert.Single(Object.FindObjectsOfType<FreedSproti>());

        // Presses Use on each line shown, as a player reads on.
        private static void Skip(FreedSproti freed, int lines)
        {
            for (int i = 0; i < lines; i++)
            {
                Game.Player.Interact(freed.gameObject, false, false);
                Game.Frames(1);
            }
        }

        // The line shown over him (null for none) and his face texture.
        private static void AssertLine(FreedSproti freed, string line, string face)
        {
            // With no text shown, ?. yields null, which matches an expected null line.
            Assert.Equal(line, Chat.instance.FindNpcText(freed.gameObject)?.m_text);
            Assert.Equal("Sproti2_Wood_" + face, Game.FaceTexture(freed));
        }

        // Degrees between where his body faces and the point.
        private static float Facing(FreedSproti freed, Vector3 point)
        {
            // Measured on the Visual child rather than the root, and flattened so that only the
            // heading counts.
            Transform visual = freed.transform.Find("Visual");
            Vector3 to = point - visual.position;
            to.y = 0f;
            return Vector3.Angle(visual.forward, to);
        }
    }
}
