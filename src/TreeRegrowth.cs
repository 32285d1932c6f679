using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Sproti
{
    /// <summary>
    /// A stump that grows back into a tree while a tree with the regrowth perk covers it.
    /// </summary>
    internal class TreeRegrowth : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// The saplings whose stumps regrow.
        /// </summary>
        internal static readonly List<Piece> Saplings = new List<Piece>();

        /// <summary>
        /// Set on the stump prefab by ConfigurePrefabs. Without it, the stump is never covered and
        /// never regrows.
        /// </summary>
        public Piece Sapling;

        // When the stump regrows, and when that time was set.
        private const string GrowAtKey = "sproti_regrow_at";
        /// <summary>
        /// Both keys hold ZNet time ticks. The grow time stays zero until the first check under
        /// cover.
        /// </summary>
        private const string GrowFromKey = "sproti_regrow_from";

        private ZNetView m_nview;

        /// <summary>
        /// Gives the stumps of every plantable tree a regrowth component, then measures
        /// the trees' spacing.
        /// </summary>
        public static void ConfigurePrefabs()
        {
            // Meant to run once, because every run adds the saplings to Saplings again.
            foreach (GameObject prefab in PrefabManager.Instance.GetPrefab("Cultivator")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces)
            {
                Plant plant = prefab.GetComponent<Plant>();
                Piece piece = prefab.GetComponent<Piece>();

                // Only saplings planted on plain ground from a single item.
                if (!plant || !piece || plant.m_needCultivatedGround || plant.m_attachDistance > 0f ||
                    piece.m_resources.Length != 1 || !piece.m_resources[0].m_resItem || plant.m_grownPrefabs.Length == 0)
                {
                    continue;
                }

                // Every grown form must be a tree that leaves a stump.
                if (!plant.m_grownPrefabs.All(
                        grown => grown && grown.GetComponent<TreeBase>() && grown.GetComponent<TreeBase>().m_stubPrefab))
                {
                    continue;
                }

                Saplings.Add(piece);

                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    TreeBase tree = grown ? grown.GetComponent<TreeBase>() : null;
                    // A stump shared by several saplings keeps the first sapling that claimed it.
                    if (tree && tree.m_stubPrefab && !tree.m_stubPrefab.GetComponent<TreeRegrowth>())
                    {
                        TreeRegrowth regrowth = tree.m_stubPrefab.AddComponent<TreeRegrowth>();
                        regrowth.Sapling = piece;
                    }
                }
            }

            // Must come after Saplings is filled. Reaches are kept once measured, and the height
            // cap used to measure them depends on every sapling.
            TreeSpacing.Prepare();
        }

        private void Awake()
        {
            // Only stumps with a valid view check for growth.
            m_nview = GetComponent<ZNetView>();
            if (m_nview && m_nview.IsValid())
            {
                // Checked every ten seconds rather than every frame.
                InvokeRepeating(nameof(CheckGrowth), 10f, 10f);
            }
        }

        /// <summary>
        /// Only read after Covered held, so the Min over it in CheckGrowth never sees an empty
        /// sequence.
        /// </summary>
        private IEnumerable<SprotiTree> Covering =>
            !Sapling ? Enumerable.Empty<SprotiTree>() : SprotiTree.Instances.Where(
                tree => tree.HasPerk(TreePerks.Perk.Regrowth) && tree.ContainsWorkPoint(transform.position));

        private bool Covered => Sapling && SprotiTree.Instances.Any(
            tree => tree.HasPerk(TreePerks.Perk.Regrowth) && tree.ContainsWorkPoint(transform.position));

        private void CheckGrowth()
        {
            // Only the owner grows the stump, so it is replaced by one tree rather than one per
            // client.
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !Covered)
            {
                return;
            }

            ZDO zdo = m_nview.GetZDO();
            long growAt = zdo.GetLong(GrowAtKey);

            DateTime now = ZNet.instance.GetTime();
            Plant plant = Sapling.GetComponent<Plant>();

            // A timer set before the earliest covering tree gained its perk is started anew.
            long covering = Covering.Min(
                tree => TreePerks.RegrowthSince(tree.GetComponent<ZNetView>().GetZDO()));

            // For example, a timer set at tick 100 under a tree that gained the perk at tick 150
            // is restarted. Covering trees that gained the perk later don't restart it.
            if (growAt == 0 || zdo.GetLong(GrowFromKey) < covering)
            {
                // A random time between the sapling's shortest and longest grow time, in seconds.
                growAt = now.AddSeconds(UnityEngine.Random.Range(plant.m_growTime, plant.m_growTimeMax)).Ticks;
                zdo.Set(GrowFromKey, now.Ticks);
                zdo.Set(GrowAtKey, growAt);
            }

            // Even when due, the stump waits until its area is loaded and the sapling could be
            // planted there. It is checked again ten seconds later.
            if (now.Ticks < growAt || !SprotiTree.IsLoaded(transform.position) ||
                !Planting.CanRegrowAt(Sapling, transform.position, transform))
            {
                return;
            }

            // One of the sapling's grown forms takes the stump's place.
            GameObject tree = Instantiate(
                plant.m_grownPrefabs[UnityEngine.Random.Range(0, plant.m_grownPrefabs.Length)],
                transform.position, transform.rotation);
            // The new tree takes the stump's scale.
            tree.GetComponent<ZNetView>().SetLocalScale(transform.localScale);
            tree.GetComponent<TreeBase>().Grow();
            // The stump is removed only after the tree is in place.
            m_nview.Destroy();
        }

        public string GetHoverName()
        {
            // Empty when uncovered, so nothing is shown.
            return Covered ? Localization.instance.Localize("$sproti_regenerating") : "";
        }

        public string GetHoverText()
        {
            return GetHoverName();
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// A covered stump says on hover that it is regrowing.
        /// </summary>
        [HarmonyPatch(typeof(HoverText), nameof(HoverText.GetHoverText))]
        private static class RegrowthHover
        {
            private static void Postfix(HoverText __instance, ref string __result)
            {
                TreeRegrowth regrowth = __instance.GetComponent<TreeRegrowth>();
                if (regrowth && regrowth.Covered)
                {
                    __result = regrowth.GetHoverText();
                }
            }
        }
    }
}
