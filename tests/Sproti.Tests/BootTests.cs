// Build and start: the plugin loaded by the chainloader, and the content it registers in the booted game.
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Sproti.Tests
{
    /// <summary>
    /// Each test calls Game.Boot before it reads the plugin's state or the scene's registers.
    /// </summary>
    public class BootTests
    {
        [Fact]
        public void PluginLoadBindsSettingsAndAppliesEveryPatch()
        {
            Game.Boot();
            Assert.NotNull(Sproti.Instance);
            // The settings file must hold every key in the form "Key = value", so a setting that
            // is not bound fails this loop.
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "de.ixtafen.valheim.sproti.cfg"));
            foreach (var key in new[] { "HopVolume", "ShowSproti", "ShowTreeAndNursery", "HouseSapling", "ShowStatus", "FaceStyle" })
            {
                Assert.Contains(key + " = ", config);
            }
            // HopVolume defaults to 1, and a value of 5 reads back as 2, so the setting is held at
            // no more than 2. The last step puts 1 back so that later tests see the default.
            Assert.Equal(1f, Sproti.HopVolume.Value);
            Sproti.HopVolume.Value = 5f;
            Assert.Equal(2f, Sproti.HopVolume.Value);
            Sproti.HopVolume.Value = 1f;

            // Every Harmony patch class of the mod patched its target.
            var patched = Harmony.GetAllPatchedMethods()
                .SelectMany(method => Harmony.GetPatchInfo(method).Owners).Distinct();
            Assert.Contains(Sproti.PluginGUID, patched);
            // Only HarmonyPatch attributes on a type itself are counted, since inherit is false,
            // so a type that carries the attribute only on its methods adds nothing.
            int patches = typeof(Sproti).Assembly.GetTypes().Count(type => type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            // For each patched method, this counts the distinct classes of this plugin among its
            // prefixes, postfixes and transpilers. A class that patches two methods counts twice:
            // one class on two targets gives applied 2 against patches 1, which is why the check
            // is >=.
            int applied = Harmony.GetAllPatchedMethods().Sum(method =>
            {
                var info = Harmony.GetPatchInfo(method);
                return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers)
                    .Where(patch => patch.owner == Sproti.PluginGUID).Select(patch => patch.PatchMethod.DeclaringType).Distinct().Count();
            });
            Assert.True(applied >= patches, $"{applied} patched of {patches}");
            Assert.Equal("Sproti's Tree", Localization.instance.Localize("$piece_sproti_tree"));
            // A problem recorded during boot fails the test even when every check above passed.
            Assert.Empty(Game.BootProblems);
        }

        [Fact]
        public void ContentIsRegistered()
        {
            Game.Boot();
            var tree = ZNetScene.instance.GetPrefab("Sproti_Tree");
            var piece = tree.GetComponent<Piece>();
            Assert.Equal("$piece_sproti_tree", piece.m_name);
            // The costs are compared in order, so they must be registered in exactly this
            // sequence.
            Assert.Equal(new[] { "ElderBark:25", "FineWood:10", "Acorn:1", "Bronze:2" },
                piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);
            // All four biome flags must be set, and no others.
            Assert.Equal(Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands,
                piece.m_onlyInBiome);
            Assert.True(piece.m_groundOnly);
            Assert.Equal(2000f, tree.GetComponent<WearNTear>().m_health);
            Assert.Equal("$piece_sproti_tree", tree.GetComponent<CraftingStation>().m_name);
            // Inactive children are included, so hidden markers also need a 10 m radius. With no
            // markers at all, this check still passes.
            Assert.All(tree.GetComponentsInChildren<CircleProjector>(true), marker => Assert.Equal(10f, marker.m_radius));
            Assert.Equal("Sproti_Creature", tree.GetComponent<CreatureSpawner>().m_creaturePrefab.name);
            Assert.NotNull(tree.transform.Find("Sproti_House"));

            // Both the tree and the nursery marker must be in the hammer's piece table.
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(tree, hammer.m_pieces);
            var nursery = ZNetScene.instance.GetPrefab("Sproti_NurseryMarker");
            Assert.Contains(nursery, hammer.m_pieces);
            Assert.Equal(new[] { "Hoe:1", "ElderBark:10", "BirchSeeds:6", "Wood:10" },
                nursery.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

            // Perk recipes are found by their crafting station's name. They are sorted by item
            // name so that the order of registration does not matter.
            var perks = ObjectDB.instance.m_recipes.Where(r => r.m_craftingStation && r.m_craftingStation.m_name == "$piece_sproti_tree");
            Assert.Equal(new[] { "Sproti_PerkChests", "Sproti_PerkRadius", "Sproti_PerkRegrowth" },
                perks.Select(r => r.m_item.name).OrderBy(n => n));
            foreach (var name in new[] { "Sproti_ChestInput", "Sproti_ChestOutput", "Sproti_Creature", "Sproti_Freed" })
            {
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
            }
            Assert.NotNull(ZNetScene.instance.GetPrefab("Sproti_Creature").GetComponent<SprotiAI>());
            var ops = ObjectDB.instance.m_terrainOps.Select(op => op.name).ToList();
            foreach (var name in new[] { "Sproti_Cultivate", "Sproti_CultivateSmall", "Sproti_Pave0", "Sproti_Pave1", "Sproti_Pave2" })
            {
                Assert.Contains(name, ops);
            }
            // Booting must add TreeRegrowth to the Beech1_Stub prefab.
            Assert.NotNull(ZNetScene.instance.GetPrefab("Beech1_Stub").GetComponent<TreeRegrowth>());
        }
    }
}
