// Map pins, the house's status display and lantern, and Sproti's looks: the pins, sprites, materials, lights and sounds computed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Sproti.Tests
{
    public class LooksTests
    {
        /// <summary>
        /// The length of one in-game day in seconds, used by SetDayTime.
        /// </summary>
        private const float Day = 1800f;

        [Fact]
        public void MapShowsTheBuildersSprotiTreeAndNurseryWhileLoaded()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out var sproti);
            // Sproti is inside: only the tree has a pin, from its embedded icon.
            Assert.Equal(new[] { (SprotiMap.TreeIcon, tree.transform.position) }, Pins());
            // Placed standing 6 m to its −x side, at 8, 0, 6 from the site.
            var nursery = Game.PlaceNursery(site + new Vector3(14f, 0f, 6f), new Vector3(-6f, 0f, 0f));
            Assert.Contains((SprotiMap.NurseryIcon, nursery.transform.position), Pins());

            // With a cultivator in his seed chest he comes out to work: his pin goes with him.
            Game.Put(tree.GetInput(), "Cultivator", 1);
            Game.Seconds(3f);
            var first = sproti.transform.position;
            Assert.Contains((SprotiMap.SprotiIcon, first), Pins());
            Game.Seconds(1f);
            // He has moved, and the next check shows his pin moved with him.
            Assert.NotEqual(first, sproti.transform.position);
            Assert.Contains((SprotiMap.SprotiIcon, sproti.transform.position), Pins());

            // Unloaded when the player goes far away, back when he returns (Sproti back inside), gone when removed.
            Game.Player.transform.position = site + new Vector3(500f, 0f, 0f);
            Game.Frames(2);
            Assert.Empty(Pins());
            Game.Player.transform.position = site;
            Game.Frames(2);
            Assert.Equal(new[] { SprotiMap.TreeIcon, SprotiMap.NurseryIcon }, Icons());
            // Found again because the tree was unloaded and loaded anew; the old reference may be
            // a destroyed object.
            Remove(SprotiTree.FindAt(tree.transform.position));
            Assert.Empty(Pins());
        }

        [Fact]
        public void PinsOnlyForTheBuilderAndPerSetting()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out _);
            var nursery = Game.PlaceNursery(site + new Vector3(14f, 0f, 6f), new Vector3(-6f, 0f, 0f));
            // The player opens the seed chest: Sproti steps out to watch.
            Game.Use(tree.GetInput());
            Game.Seconds(2f);
            Assert.Equal(new[] { SprotiMap.SprotiIcon, SprotiMap.TreeIcon, SprotiMap.NurseryIcon }, Icons());

            // MapMarker governs Sproti's pin and MapHomes governs the tree's and the nursery's;
            // each change is applied in the next frame.
            Sproti.MapMarker.Value = false;
            Game.Frames(1);
            Assert.Equal(new[] { SprotiMap.TreeIcon, SprotiMap.NurseryIcon }, Icons());
            Sproti.MapHomes.Value = false;
            Game.Frames(1);
            Assert.Empty(Pins());
            Sproti.MapMarker.Value = true;
            Sproti.MapHomes.Value = true;
            Game.Frames(1);
            Assert.Equal(3, Pins().Count);

            // Another player's tree, nursery and Sproti get none.
            var pieces = new[] { tree.GetComponent<Piece>(), nursery.GetComponent<Piece>() };
            // Any ID other than the player's makes them someone else's.
            System.Array.ForEach(pieces, piece => piece.SetCreator(Game.Player.GetPlayerID() + 1));
            Game.Frames(1);
            Assert.Empty(Pins());
            // Restored, because Remove finds the nursery by the player's ID.
            System.Array.ForEach(pieces, piece => piece.SetCreator(Game.Player.GetPlayerID()));
            // The seed chest opened above is still showing.
            InventoryGui.instance.Hide();
            Remove(tree);
        }

        [Fact]
        public void HouseShowsSprotisThoughtCultivatorAndLanternInVanillaLooks()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out var sproti);
            var house = tree.transform.Find("Sproti_House");

            // The vanilla looks cloned onto the house parts, the chests dressed, the materials given the game's textures.
            var door = ZNetScene.instance.GetPrefab("ashwood_door").transform.Find("Frame/high ").GetComponent<MeshFilter>().sharedMesh;
            Assert.Same(door, house.Find("Vanilla_ashwood_door_frame/Vanilla_ashwood_door_frame_Mesh").GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal("oak_log", house.Find("Sproti_Trunk").GetComponent<Renderer>().sharedMaterial.mainTexture.name);
            Assert.Equal("Planks5c_low", house.Find("Sproti_Floor").GetComponent<Renderer>().sharedMaterial.mainTexture.name);
            var output = tree.GetOutput();
            Assert.Null(output.transform.Find("New"));   // the wood chest's look
            Assert.Same(output.transform.Find("Sproti_Look/New/Open").gameObject, output.m_open);
            Assert.NotNull(tree.GetInput().transform.Find("Sproti_Look/default (4)"));

            // Sproti inside: his cultivator hangs on the house, nothing shows above it.
            var cultivator = house.Find("Vanilla_Cultivator").gameObject;
            var shown = house.Find("Sproti_Thought/Thought/Float").gameObject;
            var icon = shown.transform.Find("Icon").GetComponent<SpriteRenderer>();
            Assert.True(cultivator.activeSelf);
            Assert.False(shown.activeSelf);

            // Out cultivating: his cultivator goes with him and its icon shows, a little smaller than an item.
            Game.Put(tree.GetInput(), "Cultivator", 1);
            Game.Seconds(2.5f);
            Assert.Equal(("Cultivator", false), (Game.ThoughtOf(sproti), cultivator.activeSelf));
            Assert.Equal((true, Icon("Cultivator"), 1f), (icon.gameObject.activeInHierarchy, icon.sprite, icon.color.a));
            // The icon stands 0.8 units tall in the world, while an item icon stands 1 (see the
            // thought test).
            Assert.Equal(0.8f, icon.transform.localScale.y * icon.sprite.bounds.size.y, 3);

            // ShowStatus off: nothing at all above the house.
            Sproti.HouseStatus.Value = false;
            Game.Seconds(0.4f);
            Assert.False(shown.activeSelf);
            Sproti.HouseStatus.Value = true;

            // The lantern's light from the dvergr lantern: on at night only.
            var light = tree.transform.Find(SprotiHouse.LanternLightPath).gameObject;
            Assert.Single(light.GetComponentsInChildren<Light>(true));
            // 0.9 of a day is night and 0.5 is noon.
            SetDayTime(0.9f);
            Assert.True(light.activeSelf);
            SetDayTime(0.5f);
            Assert.False(light.activeSelf);
            Remove(tree);
        }

        [Fact]
        public void ThoughtShowsIconArrowOrTextAndFadesOut()
        {
            var site = Game.NewSite();
            var holder = new GameObject("thought test");
            holder.transform.position = site;
            var thought = SprotiThought.Add(holder.transform, 2f);
            var float_ = thought.transform.Find("Float");
            var icon = float_.Find("Icon").GetComponent<SpriteRenderer>();
            var arrow = float_.Find("ActionArrow").GetComponent<SpriteRenderer>();
            var text = float_.Find("Text").GetComponent<TMPro.TextMeshPro>();

            // Planting: the item's icon with a down arrow; harvesting: an up arrow; both with a glow behind.
            Think(thought, SprotiThought.Plant("CarrotSeeds"), 0.4f);
            Assert.Equal((Icon("CarrotSeeds"), "Sproti.icon_down.png", true), (icon.sprite, arrow.sprite.name, arrow.gameObject.activeSelf));
            Assert.NotNull(icon.transform.Find("Halo").GetComponent<SpriteRenderer>().sprite);
            Assert.Equal(1f, icon.transform.localScale.y * icon.sprite.bounds.size.y, 3);
            Think(thought, SprotiThought.Harvest("Carrot"), 0.1f);
            Assert.Equal((Icon("Carrot"), "Sproti.icon_up.png"), (icon.sprite, arrow.sprite.name));

            // Going home: the home icon, tinted, no arrow.
            Think(thought, SprotiThought.Home, 0.1f);
            Assert.Equal(("Sproti.state_icon_home.png", false), (icon.sprite.name, arrow.gameObject.activeSelf));
            Assert.True(icon.color.r < 1f);

            // "?" and "!" are text with a glow, in blue and in red.
            Think(thought, SprotiThought.Think, 0.1f);
            Assert.Equal(("?", false, true, true), (text.text, icon.gameObject.activeSelf, text.gameObject.activeSelf, float_.Find("TextGlow").gameObject.activeSelf));
            Assert.True(text.color.b > text.color.r);
            Think(thought, SprotiThought.Fear, 0.1f);
            Assert.Equal("!", text.text);
            Assert.True(text.color.r > text.color.b);

            // Thinking nothing, it fades out over 0.3 s.
            Think(thought, SprotiThought.None, 0.16f);
            // 0.16 s into a 0.3 s fade leaves about 1 − 0.16 / 0.3 ≈ 0.47 alpha.
            Assert.InRange(text.alpha, 0.4f, 0.6f);
            // By 0.32 s the fade is done and the float is hidden.
            Think(thought, SprotiThought.None, 0.16f);
            Assert.False(float_.gameObject.activeSelf);
            Object.Destroy(holder);
        }

        [Fact]
        public void RoofSaplingFollowsTheSettingLiveAndOnReload()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out _);
            // Turned off in the file and reloaded by the console command, the roof sapling hides; on again live.
            var sapling = tree.transform.Find("Sproti_House/Vanilla_Oak_Sapling").gameObject;
            Assert.True(sapling.activeSelf);
            var config = Path.Combine(Paths.ConfigPath, "de.ixtafen.valheim.sproti.cfg");
            // If the file lacks this exact text, nothing changes and the next check fails.
            File.WriteAllText(config, File.ReadAllText(config).Replace("HouseSapling = true", "HouseSapling = false"));
            SprotiExample.Host.Command("sproti_reload_config");
            // Both the setting and the sapling must be off after the reload.
            Assert.False(Sproti.HouseSapling.Value || sapling.activeSelf);
            Sproti.HouseSapling.Value = true;
            // Setting the value live takes effect without a reload.
            Assert.True(sapling.activeSelf);
            Remove(tree);
        }

        [Fact]
        public void SprotiHopsWithSoundAndFadesIntoHisTree()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out var sproti);
            var rig = sproti.transform.Find("Visual/Rig");
            var body = Game.BodyRenderer(sproti);

            // His model from the bundle, the face meshes gone, the game's material with the leaf glowing.
            Assert.Null(rig.Find("Model/Sproti2_Eye_L") ?? rig.Find("Model/Sproti2_Mouth_Idling"));
            Assert.True(rig.Find("Model/Sproti2_Twig/Sproti2_Leaf").GetComponent<Renderer>().sharedMaterial.IsKeywordEnabled("_EMISSION"));
            Assert.NotNull(rig.Find("Model/Sproti2_Twig/Sproti2_Leaf/Glow").GetComponent<Light>());
            // The rig is hidden while he is inside.
            Assert.Equal((false, "Sproti2_Wood_Idling"), (rig.gameObject.activeSelf, Game.FaceTexture(sproti)));

            // Out working, he hops: the landing sound at 0.6 x HopVolume and pitch 0.7, none at volume 0.
            Game.Put(tree.GetInput(), "Cultivator", 1);
            Sproti.HopVolume.Value = 0.5f;
            var sounds = Listen(4f);
            Assert.Equal((true, "Sproti2_Wood_Working"), (rig.gameObject.activeSelf, Game.FaceTexture(sproti)));
            Assert.NotEmpty(sounds);
            // 0.6 × HopVolume 0.5 gives a volume modifier of 0.3.
            Assert.All(sounds, s => Assert.Equal((0.3f, 0.7f), (s.GetVolumeModifier(), s.GetPitchModifier())));
            Sproti.HopVolume.Value = 0f;
            Assert.Empty(Listen(2f));
            Sproti.HopVolume.Value = 1f;

            // A greydwarf near: he stares at it in fright, then fades into the tree through transparent copies.
            var greydwarf = Game.Spawn("Greydwarf", sproti.transform.position + new Vector3(6f, 0f, 0f));
            var opaque = body.sharedMaterial;
            // The result is not checked here; the face check below fails if he never went in.
            Game.Until(() => Game.IsInsideTree(sproti), 5f);
            Assert.Equal("Sproti2_Wood_Fleeing", Game.FaceTexture(sproti));
            Game.Seconds(0.76f);
            var faded = body.sharedMaterial;
            // 3000 is Unity's Transparent render queue, where the fading copies are drawn.
            Assert.Equal((opaque.name + "_Fade", 3000, true), (faded.name, faded.renderQueue, faded.IsKeywordEnabled("_ALPHABLEND_ON")));
            Assert.InRange(faded.color.a, 0.4f, 0.6f);
            Assert.InRange(rig.GetComponentInChildren<SprotiGlow>().Alpha, 0.4f, 0.6f);
            Game.Seconds(0.8f);
            Assert.False(rig.gameObject.activeSelf);
            ZNetScene.instance.Destroy(greydwarf);
            Remove(tree);
        }

        [Fact]
        public void SprotiWatchesWithHisHeadTiltedAndGlowsAtNight()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out var sproti);
            var rig = sproti.transform.Find("Visual/Rig");
            var glow = rig.GetComponentInChildren<SprotiGlow>(true).GetComponent<Light>();
            SetDayTime(0.5f);

            // The player opens his seed chest: he steps out and looks up at him (the day's glow settled meanwhile).
            Game.Use(tree.GetInput());
            Game.Seconds(1.5f);
            // Eleven frames of 1 s each outlast the 10 s the glow takes to settle.
            Game.Frames(11, 1f);
            Assert.Equal("Sproti2_Wood_Judging", Game.FaceTexture(sproti));
            // Measured from 0.6 m above his root, flattened into an elevation angle in degrees.
            var toHead = Game.Player.GetHeadPoint() - (rig.parent.position + Vector3.up * 0.6f);
            float up = Mathf.Atan2(toHead.y, new Vector2(toHead.x, toHead.z).magnitude) * Mathf.Rad2Deg;
            Assert.InRange(up, 1f, 25f);
            float pitch = rig.localEulerAngles.x;
            // localEulerAngles.x runs from 0 to 360, so 355 reads as −5. Looking up is a negative
            // pitch equal to −up.
            Assert.Equal(-up, pitch > 180f ? pitch - 360f : pitch, 0);
            Assert.Equal(0.6f, glow.intensity, 2);
            var bark = rig.Find("Model/Sproti2_Arm_L").GetComponent<Renderer>().sharedMaterial;
            Assert.Equal(0f, bark.GetColor("_EmissionColor").r);

            // At night his leaf lantern and his body's glow grow over 10 s.
            SetDayTime(0.9f);
            Game.Frames(11, 1f);
            // The night glow is three times the day's 0.6.
            Assert.Equal(1.8f, glow.intensity, 2);
            Assert.True(bark.GetColor("_EmissionColor").r > 0.1f);
            // Back to noon and settled before the tree is removed.
            SetDayTime(0.5f);
            Game.Frames(11, 1f);
            InventoryGui.instance.Hide();
            Remove(tree);
        }

        [Fact]
        public void FaceStyleLoadsItsOwnTextures()
        {
            var site = Game.NewSite();
            var tree = Ready(site, out var sproti);
            var rig = sproti.transform.Find("Visual/Rig");
            var face = new SprotiFace(rig);
            foreach (var (style, suffix) in new[] { (SprotiFace.Style.HD, "_HD"), (SprotiFace.Style.Valheim, "") })
            {
                // What a restart with this style does: the bundle's face textures loaded again.
                Sproti.FaceStyle.Value = style;
                // Each style reloads the textures from the bundle, as a restart would.
                var bundle = Jotunn.Utils.AssetUtils.LoadAssetBundleFromResources("sproti", typeof(Sproti).Assembly);
                SprotiFace.LoadTextures(bundle);
                // Unload(false) frees the bundle but keeps the loaded textures in use.
                bundle.Unload(false);
                foreach (var expression in new[] { SprotiFace.Expression.Fleeing, SprotiFace.Expression.Working })
                {
                    face.Set(expression);
                    Assert.Equal("Sproti2_Wood_" + expression + suffix, Game.FaceTexture(sproti));
                    Assert.Equal("Sproti2_Glow_" + expression + suffix, Game.FaceTexture(sproti, "_EmissionMap"));
                }
            }
            Remove(tree);
        }

        // The tree built by the player 6 m ahead, with Sproti spawned in it; the move-in scene counts as seen.
        private static SprotiTree Ready(Vector3 site, out SprotiAI sproti)
        {
            SprotiTree tree;
            (tree, sproti) = Game.PlaceTreeWithSproti(site + new Vector3(0f, 0f, 6f), 2f);
            Game.Frames(2);
            return tree;
        }

        // Takes the nursery and the tree down with its chests and Sproti, and the player forgets what the tests taught him.
        private static void Remove(SprotiTree tree)
        {
            // Copied first, so taking a nursery down does not alter the sequence being looped
            // over.
            foreach (var nursery in NurseryMarker.Of(Game.Player.GetPlayerID()).ToList())
            {
                Game.TakeDown(nursery, 0);
            }
            Game.TakeDown(tree, 0);
            // Gives the tree, its chests and Sproti time to go before the player is cleared.
            Game.Seconds(3.5f);
            Game.ClearPlayer();
        }

        private static List<(string icon, Vector3 at)> Pins() =>
            Minimap.instance.m_pins.Select(p => (p.m_icon ? p.m_icon.name : null, p.m_pos)).ToList();

        /// <summary>
        /// Sorted by name length so the checks do not depend on the order pins were added. OrderBy
        /// is stable, so names of equal length keep the pin order.
        /// </summary>
        private static IEnumerable<string> Icons() => Pins().Select(p => p.icon).OrderBy(i => i.Length);

        private static Sprite Icon(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.GetIcon();

        // Shows the thought each frame, as the house does.
        private static void Think(SprotiThought thought, string what, float seconds)
        {
            // Frames counted as ceil(seconds / FrameTime), with Show called on every one.
            for (int i = 0; i < Mathf.CeilToInt(seconds / SprotiExample.Host.FrameTime); i++)
            {
                thought.Show(what);
                Game.Frames(1);
            }
        }

        // The landing sounds played over the time, not those still sounding.
        private static List<ZSFX> Listen(float seconds)
        {
            // Sounds already playing are taken out at the end, so only new landings count.
            var before = Object.FindObjectsOfType<ZSFX>();
            var heard = new HashSet<ZSFX>();
            // Sampled every 0.5 s while each sound lasts 2 s, so none is missed; 4 s gives 8
            // samples.
            for (float t = 0f; t < seconds; t += 0.5f)   // each sounds for 2 s
            {
                Game.Seconds(0.5f);
                heard.UnionWith(Object.FindObjectsOfType<ZSFX>().Where(s => s.name.StartsWith("sfx_land")));
            }
            return heard.Except(before).ToList();
        }

        // Moves the clock on to that fraction of the next day (0.5 noon, 0.9 night), as sleeping does.
        private static void SetDayTime(float fraction)
        {
            double now = ZNet.instance.GetTimeSeconds();
            // With now = 2000 and fraction 0.5: floor(2000 / 1800) × 1800 + 900 = 2700, which is
            // later. With 0.1 the result is 1980, so a day is added to reach 3780, and the clock
            // never goes back.
            double next = System.Math.Floor(now / Day) * Day + fraction * Day;
            ZNet.instance.SetNetTime(next > now ? next : next + Day);
            Game.Frames(1);
        }
    }
}
