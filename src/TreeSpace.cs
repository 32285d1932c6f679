using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Sproti
{
    /// <summary>
    /// The placement checks for the tree piece: free room around it, and distance from other
    /// players' areas.
    /// </summary>
    internal static class TreeSpace
    {
        // The room a tree needs around a point a little above where it stands.
        private const float FreeRadius = 3f;
        private const float CentreHeight = 1f;

        /// <summary>
        /// Holds at most 256 hits per query, and the query reports no more than that.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[256];
        private static readonly int StaticSolid = LayerMask.NameToLayer("static_solid");

        /// <summary>
        /// Why the tree's ghost is refused where it stands, if it is, so that TryPlacePiece
        /// can refuse it too and say why.
        /// </summary>
        private static string s_blocked;

        private static bool IsTree(GameObject ghost)
        {
            if (!ghost)
            {
                return false;
            }

            Piece piece = ghost.GetComponent<Piece>();
            // Matched by the piece's name token, the same one Refuse checks.
            return piece != null && piece.m_name == "$piece_sproti_tree";
        }

        /// <summary>
        /// Whether nothing solid stands around the spot.
        /// </summary>
        private static bool HasRoom(Vector3 position)
        {
            // One up with radius three: the sphere reaches from two below the ground point to four
            // above it.
            Vector3 centre = position + Vector3.up * CentreHeight;
            int count = Physics.OverlapSphereNonAlloc(centre, FreeRadius, s_hits);

            for (int i = 0; i < count; i++)
            {
                if (IsObstacle(s_hits[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The exclusions are tested first, so a piece, plant or pickable on the static_solid layer
        /// still doesn't block.
        /// </summary>
        private static bool IsObstacle(Collider collider)
        {
            // Triggers, pickables, pieces and plants never stand in a tree's way.
            if (collider.isTrigger ||
                collider.GetComponentInParent<Pickable>() ||
                collider.GetComponentInParent<Piece>() ||
                collider.GetComponentInParent<Plant>())
            {
                return false;
            }

            return collider.gameObject.layer == StaticSolid ||
                   collider.GetComponentInParent<Destructible>() ||
                   collider.GetComponentInParent<MineRock>() ||
                   collider.GetComponentInParent<MineRock5>();
        }

        /// <summary>
        /// Whether another player's tree or nursery stands too close to the spot.
        /// </summary>
        internal static bool NearForeignArea(Player player, Vector3 position, float radius)
        {
            // Trees and nurseries built by this player never count.
            long builder = player.GetPlayerID();

            // Invalid trees are skipped. Distance is measured across the ground, and areas are too
            // close when their centres are nearer than the two radii together.
            return SprotiTree.Instances.Any(tree =>
                    tree.IsValid && tree.GetComponent<Piece>().GetCreator() != builder &&
                    Utils.DistanceXZ(tree.transform.position, position) < SprotiTree.PerkRadius + radius) ||
                NurseryMarker.All.Any(marker =>
                    marker.Creator != builder &&
                    Utils.DistanceXZ(marker.transform.position, position) < TreeNursery.Radius + radius);
        }

        private static string Problem(Player player, Vector3 position)
        {
            if (!HasRoom(position))
            {
                return "$msg_sproti_needs_room";
            }
            // Room is checked first, so its message wins when both apply. Because the tree's own
            // perk radius is passed, trees of different builders must stand at least twice
            // PerkRadius apart.
            return NearForeignArea(player, position, SprotiTree.PerkRadius) ? "$msg_sproti_foreign_area" : null;
        }

        /// <summary>
        /// Turns the tree's ghost red where the tree may not stand.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class RedGhost
        {
            /// <summary>
            /// Runs before other postfixes, so they already see the invalid status.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Player __instance)
            {
                GameObject ghost = __instance.m_placementGhost;
                Player.PlacementStatus status = __instance.m_placementStatus;

                // Only a ghost the game found valid is checked, so the game's own reason stays.
                // Any other ghost clears s_blocked, so an old reason can't refuse a later
                // placement.
                s_blocked = IsTree(ghost) && status == Player.PlacementStatus.Valid
                    ? Problem(__instance, ghost.transform.position)
                    : null;

                if (s_blocked != null)
                {
                    __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                    __instance.SetPlacementGhostValid(false);
                }
            }
        }

        /// <summary>
        /// Refuses to place the tree where its ghost was turned red, and says why.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class Refuse
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Both the stored reason and the invalid status are required, so a ghost that was
                // made valid again is placed normally.
                if (s_blocked != null && piece && piece.m_name == "$piece_sproti_tree" &&
                    __instance.m_placementStatus == Player.PlacementStatus.Invalid)
                {
                    __instance.Message(MessageHud.MessageType.Center, s_blocked);
                    __result = false;
                    // Skips the original TryPlacePiece, which then reports false.
                    return false;
                }
                return true;
            }
        }
    }
}
