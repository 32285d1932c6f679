// Sproti's ways: danger, watching his chests, waiting for a chest, ownership and removal, orphans, his face.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    /// <summary>
    /// There is no Dispose here: With builds the tree and takes it down inside each test, in a
    /// finally block.
    /// </summary>
    public class WaysTests
    {
        // Another player's session: what it owns, requests reach as that peer.
        private const long OtherPeer = 99;
        // Where each test builds the tree, from its site.
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 6f);

        [Fact]
        public void MonsterSendsHimIntoTheTreeUntilThirtySecondsAfterTheLastAlarm()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                Game.Put(tree.GetInput(), "Cultivator", 1);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "Cultivator", 5f), "he goes cultivating");
                Vector3 away = (sproti.transform.position - Game.Player.transform.position).normalized;
                // The greydwarf spawns 6 m beyond him, on the side away from the player.
                var monster = Game.Spawn("Greydwarf", sproti.transform.position + away * 6f);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "!", 3f), "a greydwarf alarms him");
                // outside he first faces where it comes from
                Assert.True(Facing(sproti, monster.transform.position) > 0.9f, "faces the greydwarf");
                Game.Seconds(1.2f);
                // 1.2 s after the alarm he is still outside, and within 2.5 s more he is in.
                Assert.False(Game.IsInsideTree(sproti));
                Assert.True(Game.Until(() => Game.IsInsideTree(sproti), 2.5f), "fades into the tree");
                ZNetScene.instance.Destroy(monster);
                // it is gone, yet he stays hidden until 30 s after he last sensed it
                Game.Frames(130, 0.2f);
                Assert.True(Game.IsInsideTree(sproti));
                Assert.True(Alarmed(sproti));
                Assert.True(Game.Until(() => !Alarmed(sproti), 6f, 0.2f), "feels safe again");
                // and looks for work at once, not at his next look around minutes later
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "Cultivator", 3f), "back to work");
            });
        }

        [Fact]
        public void OnlyMonstersAndTheirAttacksAlarmHim()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                // no frame passes here, so he senses nothing: each alarm comes from what is handed to him
                var monster = Game.Spawn("Greydwarf", sproti.transform.position + new Vector3(3f, 0f, 0f)).GetComponent<Character>();
                var deer = Game.Spawn("Deer", sproti.transform.position + new Vector3(4f, 0f, 0f)).GetComponent<Character>();
                // BaseAI.IsEnemy is his "is a monster"
                monster.GetComponent<MonsterAI>().m_sleeping = true;
                Assert.False(sproti.IsEnemy(monster));
                monster.GetComponent<MonsterAI>().m_sleeping = false;
                Assert.True(sproti.IsEnemy(monster));
                // None of these factions counts as an enemy.
                foreach (var faction in new[] { Character.Faction.Players, Character.Faction.AnimalsVeg, Character.Faction.Dverger,
                    Character.Faction.PlayerSpawned, Character.Faction.TrainingDummy })
                {
                    monster.m_faction = faction;
                    Assert.False(sproti.IsEnemy(monster), faction.ToString());
                }
                // The faction goes back to a monster one for the checks that follow.
                monster.m_faction = Character.Faction.ForestMonsters;
                monster.m_aiSkipTarget = true;
                Assert.False(sproti.IsEnemy(monster));
                monster.m_aiSkipTarget = false;
                monster.SetTamed(true);
                Assert.False(sproti.IsEnemy(monster));
                monster.SetTamed(false);
                // A dead monster, a deer given a monster faction, and the player are none of them
                // enemies.
                monster.m_dead = true;
                deer.m_faction = Character.Faction.ForestMonsters;
                Assert.False(sproti.IsEnemy(monster) || sproti.IsEnemy(deer) || sproti.IsEnemy(Game.Player));
                monster.m_dead = false;
                // a player's hit, a burn, a heal, an animal's projectile: no alarm
                var burn = new HitData { m_hitType = HitData.HitType.Burning };
                burn.m_damage.m_fire = 3f;
                var slap = new HitData(5f) { m_hitType = HitData.HitType.PlayerHit };
                slap.SetAttacker(Game.Player);
                sproti.m_character.Damage(burn);
                // Negative damage heals.
                sproti.m_character.Damage(new HitData(-2f));
                sproti.m_character.Damage(slap);
                // This is a projectile's noise, coming from a deer.
                BaseAI.DoProjectileHitNoise(sproti.transform.position, 5f, deer);
                Assert.False(Alarmed(sproti));
                // the burn was his body's own business, once
                Assert.Equal(sproti.m_character.GetMaxHealth() - 3f, sproti.m_character.GetHealth());
                var bite = new HitData(1f) { m_hitType = HitData.HitType.EnemyHit };
                bite.SetAttacker(monster);
                foreach (var alarm in new Action[]
                {
                    () => sproti.m_character.Damage(bite),
                    () => sproti.m_character.Damage(new HitData(1f) { m_hitType = HitData.HitType.Turret }),
                    () => BaseAI.DoProjectileHitNoise(sproti.transform.position, 5f, monster),
                })
                {
                    // The alarm is cleared before each cause, so each one is seen on its own.
                    sproti.SetAlerted(false);
                    alarm();
                    Assert.True(Alarmed(sproti));
                }
                ZNetScene.instance.Destroy(monster.gameObject);
                ZNetScene.instance.Destroy(deer.gameObject);
            });
        }

        [Fact]
        public void OpeningHisChestBringsHimOutToWatch()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                var chest = tree.GetInput();
                Game.Use(chest);
                // He steps out within 1 s of the chest opening.
                Assert.True(Game.Until(() => !Game.IsInsideTree(sproti) && Game.ThoughtOf(sproti) == "?", 1f), "steps out");
                // every client's puppet faces whom his ZDO names
                Assert.Equal(Game.Player.GetZDOID(), sproti.m_nview.GetZDO().GetZDOID("sproti_look_at"));
                Game.Seconds(4f);
                // After a few seconds, the puppet's look target follows what the ZDO names.
                Assert.Same(Game.Player, sproti.transform.Find("Visual/Rig").GetComponent<SprotiPuppet>().LookTarget);
                Assert.False(Game.IsInsideTree(sproti));
                InventoryGui.instance.Hide();
                Game.Seconds(2.5f);
                // 2.5 s after the chest closed he is still out, and he is back in before 3.5 s.
                Assert.False(Game.IsInsideTree(sproti));
                Assert.True(Game.Until(() => Game.IsInsideTree(sproti) && Game.ThoughtOf(sproti) == "", 1f), "back in 3 s after the chest closed");
                // The look target is cleared once he is back in.
                Assert.True(sproti.m_nview.GetZDO().GetZDOID("sproti_look_at").IsNone());
                // a chest changed while he watched sends him to work (one open as he gets in is none of his business)
                Game.Seconds(0.5f);
                Game.Use(chest);
                Assert.True(Game.Until(() => !Game.IsInsideTree(sproti), 1f));
                Game.Put(chest, "Cultivator", 1);
                InventoryGui.instance.Hide();
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "Cultivator", 3f), "goes cultivating");
            });
        }

        [Fact]
        public void ABusyChestMakesHimWaitThenGoOnOrGoHome()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                // a field a few steps from the seed chest
                Vector3 field = site + new Vector3(7f, 0f, 6f);
                // This makes cultivated ground with a 1.5 m radius, 7 m east of the tree.
                Heightmap.Paint(field, 1.5f, TerrainModifier.PaintType.Cultivate, 1f);
                var chest = tree.GetInput();
                Game.Put(chest, "CarrotSeeds", 5);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "plant:Carrot", 3f), "heads out to plant");
                // opened while he is on his way: he waits at the spot, facing the chest
                Game.Use(chest);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "?", 6f), "waits");
                Game.Seconds(1f);
                // Nothing is planted while he waits.
                Assert.Equal(0, Plants(field));
                Assert.True(Facing(sproti, chest.transform.position) > 0.9f, "faces the chest");
                InventoryGui.instance.Hide();
                // at his next look, a second later: no new search, no walk to the chest
                Assert.True(Game.Until(() => Plants(field) == 1, 1.1f), "goes on planting");
                // busy for 20 s: he walks home, and plants once it is free
                Game.Use(chest);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "?", 2f));
                // 90 frames of 0.2 s make 18 s, and he is still waiting. Within 2 s more the 20 s
                // run out.
                Game.Frames(90, 0.2f);
                Assert.Equal("?", Game.ThoughtOf(sproti));
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "home", 2f), "gives up after 20 s");
                InventoryGui.instance.Hide();
                Assert.True(Game.Until(() => Plants(field) > 1, 5f), "plants once it is free");
            });
        }

        [Fact]
        public void HeAsksTheOwnerForWhatHeWorksOn()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                var crop = Game.Spawn("Pickable_Carrot", site + new Vector3(4f, 0f, 6f)).GetComponent<Pickable>();
                var output = tree.GetOutput();
                // The crop belongs to another peer.
                crop.m_nview.GetZDO().SetOwner(OtherPeer);
                // a carrot stored in his harvest chest sends him looking
                Game.Put(output, "Carrot", 1);
                // The harvest chest does too, so he must ask its owner.
                output.m_nview.GetZDO().SetOwner(OtherPeer);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "harvest:Carrot", 3f), "heads out to harvest");
                // the owner hands over the chest nobody uses, never the crop: 5 s without it and he gives up
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "home", 10f), "gives up");
                // The chest was handed over, but the crop was not.
                Assert.True(output.m_nview.IsOwner());
                Assert.Equal(OtherPeer, crop.m_nview.GetZDO().GetOwner());
                Assert.True(crop.CanBePicked());
                // nor a chest in use: the other player has the seed chest open
                var input = tree.GetInput();
                Game.Use(input);
                input.m_nview.GetZDO().SetOwner(OtherPeer);
                // Asking for a chest another player has open changes nothing.
                OwnershipRpc.Request(input.m_nview);
                Assert.Equal(OtherPeer, input.m_nview.GetZDO().GetOwner());
                // Ownership is taken back so the crop can be destroyed and the tree taken down.
                input.m_nview.ClaimOwnership();
                crop.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(crop.gameObject);
            });
        }

        [Fact]
        public void TakingTheTreeDownReachesEveryOwner()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                var input = tree.GetInput();
                var output = tree.GetOutput();
                Game.Put(output, "Wood", 3);
                ZDO outputZdo = output.m_nview.GetZDO();
                // The harvest chest belongs to another peer.
                outputZdo.SetOwner(OtherPeer);
                // a request passed on three times is dropped by a peer that does not own the chest
                output.m_nview.InvokeRPC(ZNetView.Everybody, "Sproti_Remove", 3);
                Game.Frames(1);
                // The chest is still there, because the request was dropped.
                Assert.True(output);
                // A real take-down removes the chest the other peer owns, along with its ZDO, and
                // drops its 3 wood.
                Game.TakeDown(tree, 2);
                Assert.False(tree || sproti || input || output);
                Assert.Null(ZDOMan.instance.GetZDO(outputZdo.m_uid));
                Assert.Equal(3, Dropped("Wood", outputZdo.GetPosition()));
            });
        }

        [Fact]
        public void OrphansGoOnceTheirTreeIsGoneAndItsPlaceLoaded()
        {
            var site = Game.NewSite();
            // the tree just inside a zone's corner: his home across the north border, the seed chest across the east one
            float east = ZoneSystem.GetZonePos(ZoneSystem.GetZone(site)).x + 32f;
            // The tree stands 1 m short of that border.
            Vector3 at = new Vector3(east - 1f, 32f, 31f);
            With(at, (sproti, tree) =>
            {
                // This is the move-in scene, found at his position.
                var moveIn = Object.FindObjectsOfType<FreedSproti>().Single(f => f.transform.position == sproti.transform.position);
                ZDO him = sproti.m_nview.GetZDO(), chest = tree.GetInput().m_nview.GetZDO();
                Game.Put(tree.GetInput(), "Wood", 3);
                // the tree vanishes without being taken down (deleted elsewhere): no removal requests go out
                ZNetScene.instance.Destroy(tree.gameObject);
                Assert.True(Game.Until(() => !moveIn, 3f), "the move-in scene ends");
                // only his place loaded, not the tree's: gone and unloaded look alike, he stays
                Game.Player.transform.position = new Vector3(at.x, 32f, 100f);
                // 30 frames of 0.25 s make 7.5 s.
                Game.Frames(30, 0.25f);
                Assert.True(sproti && him.IsValid());
                // only the seed chest's place loaded: two checks would have removed it
                Game.Player.transform.position = new Vector3(east + 74f, 32f, 0f);
                // 70 frames of 0.25 s make 17.5 s.
                Game.Frames(70, 0.25f);
                Assert.True(chest.IsValid());
                // all loaded: he goes at his next check, the chest at its second
                Game.Player.transform.position = at + new Vector3(0f, 0f, -6f);
                Assert.True(Game.Until(() => !him.IsValid(), 6f, 0.1f), "Sproti goes");
                // 3 s after he goes the chest is still there, since it goes at its second check.
                Game.Frames(30, 0.1f);
                Assert.True(chest.IsValid());
                Assert.True(Game.Until(() => !chest.IsValid(), 10f, 0.1f), "the chest goes");
                Assert.Equal(3, Dropped("Wood", chest.GetPosition()));
            }, moveIn: true);
        }

        [Fact]
        public void HisFaceShowsHowHeFares()
        {
            var site = Game.NewSite();
            With(site + Ahead, (sproti, tree) =>
            {
                // He is idling at the start.
                Assert.Equal("Idling", Face(sproti));
                var chest = tree.GetInput();
                Game.Use(chest);
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "?", 1f));
                Assert.Equal("Judging", Face(sproti));
                Game.Put(chest, "Cultivator", 1);
                InventoryGui.instance.Hide();
                Assert.True(Game.Until(() => Game.ThoughtOf(sproti) == "Cultivator", 3f));
                Assert.Equal("Working", Face(sproti));
                // A turret hit alarms him, as checked earlier.
                sproti.m_character.Damage(new HitData(1f) { m_hitType = HitData.HitType.Turret });
                Game.Frames(1);
                Assert.Equal("Fleeing", Face(sproti));
                Assert.True(sproti.transform.Find("Visual/Rig").GetComponent<SprotiPuppet>().Scared);
                // his tree taken down while he is out: sad, though still alarmed, he fades away
                Game.TakeDown(tree);
                Assert.True(Alarmed(sproti));
                Assert.Equal("Judging", Face(sproti));
                Assert.Equal("", Game.ThoughtOf(sproti));
                Assert.True(Game.Until(() => !sproti, 4f), "fades and goes");
            });
        }

        // Builds the tree (one more, whatever earlier tests left standing), waits until its spawner brought him
        // and he is in, runs the job, then takes the tree down and clears what the test gave.
        private static void With(Vector3 at, Action<SprotiAI, SprotiTree> job, bool moveIn = false)
        {
            // The player stands here, 6 m back along z from the tree.
            Vector3 stand = at + new Vector3(0f, 0f, -6f);
            Game.Player.transform.position = stand;
            // These frames let the player's place load before building.
            Game.Frames(2);
            try
            {
                var (tree, sproti) = Game.PlaceTreeWithSproti(at, 3f, moveIn);
                Game.Frames(2);
                job(sproti, tree);
            }
            finally
            {
                InventoryGui.instance.Hide();
                // The player goes back to the tree so its place is loaded and it can be found.
                Game.Player.transform.position = stand;
                Game.Frames(2);
                // The tree is looked up by place, since the job may have taken it down or it may
                // have loaded as a new object.
                var tree = SprotiTree.FindAt(at);
                var sproti = tree ? tree.GetSproti() : null;
                if (tree)
                {
                    Game.TakeDown(tree, 0);
                }
                // This waits up to 4 s for him to go.
                Game.Until(() => !sproti, 4f);
                Game.ClearPlayer();
            }
        }

        /// <summary>
        /// This reads the alert flag on his ZDO.
        /// </summary>
        private static bool Alarmed(SprotiAI sproti) => sproti.m_nview.GetZDO().GetBool(ZDOVars.s_alert);

        // How squarely he faces the point, 1 straight at it.
        private static float Facing(SprotiAI sproti, Vector3 point)
        {
            Vector3 to = point - sproti.transform.position;
            // Height is ignored, so only his turn counts.
            to.y = 0f;
            return Vector3.Dot(sproti.transform.forward, to.normalized);
        }

        // The expression whose texture his body shows.
        private static string Face(SprotiAI sproti) => Game.FaceTexture(sproti)?.Replace("Sproti2_Wood_", "");

        private static int Plants(Vector3 field)
            => Object.FindObjectsOfType<Plant>().Count(plant => Vector3.Distance(plant.transform.position, field) < 3f);

        /// <summary>
        /// Drops without a prefab are skipped, and only those within 2 m of the point count.
        /// </summary>
        private static int Dropped(string item, Vector3 near)
            => ItemDrop.s_instances.Where(drop => drop.m_itemData.m_dropPrefab && drop.m_itemData.m_dropPrefab.name == item
                && Vector3.Distance(drop.transform.position, near) < 2f).Sum(drop => drop.m_itemData.m_stack);
    }
}
