// The seven console commands, typed into the game's console: find, reload the config, and the cheat ones.
using System.IO;
using System.Linq;
using SprotiExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    public class CommandTests
    {
        [Fact]
        public void CommandsFindReloadTeachAndCallSprotiForth()
        {
            // NewSite boots the shared game on first use and moves the player 1000 m further along
            // x than the last test's site, so trees left by other tests are out of the search.
            var site = Game.NewSite();
            var player = Game.Player;

            // Find lists the player's own trees, the nearest pinged at the player's height.
            Assert.Equal(new[] { "sproti trees: 0" }, Typed("sproti_findtree"));
            // Marked seen before the tree is placed, so placing it starts no move-in scene and no
            // FreedSproti stands at the house when the free and move-in scenes are counted later.
            RecipeUnlock.MarkMoveInSeen(player);
            var tree = Game.PlaceTree(site + new Vector3(6f, 0f, 0f));
            // Lifting the player 2 m shows that the ping takes the player's height, not the
            // tree's: the expected ping point below has y 2.
            player.transform.position = site + Vector3.up * 2f;
            // Coordinates print without decimals: on a site at x 3000 the line reads "Sproti (own)
            // at 3006 0".
            Assert.Equal(new[] { "sproti trees: 1", $"Sproti (own) at {site.x + 6f:0} 0" }, Typed("sproti_findtree"));
            var ping = Chat.instance.m_worldTexts.Last();
            Assert.Equal(Talker.Type.Ping, ping.m_type);
            Assert.Equal(0f, Vector3.Distance(site + new Vector3(6f, 2f, 0f), ping.m_position), 2);
            player.transform.position = site;
            Assert.Equal(new[] { "sproti nurseries: 0" }, Typed("sproti_findnursery"));

            // Another player's tree is listed only with cheats on.
            var zdo = tree.GetComponent<ZNetView>().GetZDO();
            // Any creator ID other than the player's makes the tree someone else's; with cheats on
            // it is listed without "(own)".
            zdo.Set(ZDOVars.s_creator, 4242L);
            Assert.Equal(new[] { "sproti trees: 0" }, Typed("sproti_findtree"));
            Host.Command("devcommands");
            Assert.Contains($"Sproti at {site.x + 6f:0} 0", Typed("sproti_findtree"));
            // The creator is set back so the removal at the end treats the tree as the player's
            // own.
            zdo.Set(ZDOVars.s_creator, player.GetPlayerID());

            // Reload reads the edited file: the values change, their change events fire, the house loses its sapling.
            int changed = 0;
            // Exactly one event is expected: HopVolume goes from 1 to 0.5 once, on reload.
            System.EventHandler count = (_, __) => changed++;
            Sproti.HopVolume.SettingChanged += count;
            string file = Sproti.Instance.Config.ConfigFilePath;
            // The replacements match the exact text of the saved lines; if the file's formatting
            // differs, nothing changes and the asserts fail.
            File.WriteAllText(file, File.ReadAllText(file).Replace("HopVolume = 1", "HopVolume = 0.5").Replace("HouseSapling = true", "HouseSapling = false"));
            Assert.Equal(new[] { "Sproti config reloaded" }, Typed("sproti_reload_config"));
            Assert.Equal(0.5f, Sproti.HopVolume.Value);
            Sproti.HopVolume.SettingChanged -= count;
            Assert.Equal(1, changed);
            Assert.False(tree.transform.Find("Sproti_House/Vanilla_Oak_Sapling").gameObject.activeSelf);
            // The values are set back in memory so the later steps see the defaults again.
            Sproti.HopVolume.Value = 1f;
            Sproti.HouseSapling.Value = true;

            // Remove forgets the tree, the nursery and the move-in; add teaches the tree again.
            RecipeUnlock.LearnNursery(player);
            Host.Command("sproti_recipe_remove");
            Assert.False(RecipeUnlock.IsKnown(player) || RecipeUnlock.IsNurseryKnown(player) || RecipeUnlock.HasSeenMoveIn(player));
            Host.Command("sproti_recipe_add");
            Assert.True(RecipeUnlock.IsKnown(player));
            Assert.False(RecipeUnlock.IsNurseryKnown(player));

            // Free and move-in: each scene 3 m ahead of the camera.
            GameCamera.instance.ClearAim();
            Game.Frames(1);
            Host.Command("sproti_free");
            Host.Command("sproti_movein");
            // A freed sproti shows his first line only after 2 s.
            Game.Seconds(2.1f);
            var spot = site + Vector3.forward * 3f;
            // Select is lazy: the position asserts run only when OrderBy enumerates the lines
            // below.
            var lines = Object.FindObjectsOfType<FreedSproti>().Select(freed =>
            {
                Assert.Equal(0f, Vector3.Distance(spot, freed.transform.position), 2);
                return Chat.instance.FindNpcText(freed.gameObject).m_text;
            });
            // Sorting the lines makes the check independent of the order FindObjectsOfType
            // returns.
            Assert.Equal(new[] { "$sproti_freed_1", "$sproti_movein_1" }, lines.OrderBy(line => line));

            foreach (var freed in Object.FindObjectsOfType<FreedSproti>())
            {
                ZNetScene.instance.Destroy(freed.gameObject);
            }
            // The second devcommands turns cheats off again, which the other test requires at its
            // start.
            Host.Command("devcommands");
            Game.TakeDown(tree, 0);
            Game.ClearPlayer();
            // After TakeDown with zero frames and ClearPlayer, one frame lets the removal finish.
            Game.Frames(1);
        }

        [Fact]
        public void CheatCommandsAreRefusedWithoutCheats()
        {
            var site = Game.NewSite();
            var player = Game.Player;
            Assert.False(Console.instance.IsCheatsEnabled());
            foreach (var command in new[] { "sproti_recipe_add", "sproti_free", "sproti_movein" })
            {
                Assert.Equal(new[] { "'" + command + "' is not valid in the current context." }, Typed(command));
            }
            Assert.False(RecipeUnlock.IsKnown(player));
            RecipeUnlock.Learn(player);
            // Only the outcome is checked: the tree is still known after the refused remove.
            Typed("sproti_recipe_remove");
            Assert.True(RecipeUnlock.IsKnown(player));
            // A frame passes so any sproti a refused command had spawned would be found.
            Game.Frames(1);
            Assert.Empty(Object.FindObjectsOfType<FreedSproti>());

            RecipeUnlock.Forget(player);
        }

        // The lines the console shows for a typed command.
        private static string[] Typed(string line)
        {
            // Lines are taken past the buffer's earlier length: if it held 5 lines and the command
            // adds 2, those 2 are returned.
            var buffer = Console.instance.m_chatBuffer;
            int before = buffer.Count;
            Host.Command(line);
            return buffer.Skip(before).ToArray();
        }
    }
}
