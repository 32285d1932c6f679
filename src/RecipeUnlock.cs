using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Sproti
{
    /// <summary>
    /// Per-player knowledge of Sproti's tree and nursery. A player learns these pieces explicitly.
    /// The tree's known state is mirrored onto the player's ZDO so that other clients can read it.
    /// </summary>
    internal static class RecipeUnlock
    {
        public const string PieceName = "$piece_sproti_tree";
        private const string KnowsKey = "sproti_knows_tree";
        private const string MoveInKey = "sproti_move_in_seen";

        public static bool IsKnown(Player player) => player.m_knownRecipes.Contains(PieceName);

        public static bool IsNurseryKnown(Player player) => player.m_knownRecipes.Contains("$sproti_nursery");

        public static bool HasSeenMoveIn(Player player) =>
            player.m_customData.ContainsKey(MoveInKey);

        public static void MarkMoveInSeen(Player player)
        {
            // Only the key's presence matters. The stored value is never read.
            player.m_customData[MoveInKey] = "1";
        }

        public static void Learn(Player player) => LearnPiece(player, "Sproti_Tree");

        public static void LearnNursery(Player player) => LearnPiece(player, "Sproti_NurseryMarker");

        private static void LearnPiece(Player player, string prefab)
        {
            // Without a ZNetScene or a matching prefab, nothing is learned and the call does
            // nothing.
            var prefabObject = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (!prefabObject) return;
            player.AddKnownPiece(prefabObject.GetComponent<Piece>());
            player.UpdateAvailablePiecesList();
        }

        public static void Forget(Player player)
        {
            player.m_knownRecipes.Remove(PieceName);
            player.m_knownRecipes.Remove("$sproti_nursery");
            player.m_customData.Remove(MoveInKey);
            // This call also triggers the mirror postfix, so the ZDO flag is cleared for other
            // clients.
            player.UpdateAvailablePiecesList();
        }

        /// <summary>
        /// Refreshes the mirrored ZDO flag whenever the player's known pieces may have changed.
        /// </summary>
        [HarmonyPatch]
        private static class MirrorOnChange
        {
            /// <summary>
            /// Each of these can change which pieces are known. Patching all of them keeps the
            /// mirrored flag current, including after a character reset.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), nameof(Player.AddKnownPiece));
                yield return AccessTools.Method(typeof(Player), nameof(Player.UpdateAvailablePiecesList));
                yield return AccessTools.Method(typeof(Player), nameof(Player.ResetCharacterKnownItems));
                yield return AccessTools.Method(typeof(Player), nameof(Player.ResetCharacter));
            }

            private static void Postfix(Player __instance) => Mirror(__instance);
        }

        private static void Mirror(Player player)
        {
            // Only the owner writes its own ZDO. Remote copies are skipped, and so are players
            // whose view is missing or not yet valid.
            if (!player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
            var zdo = player.m_nview.GetZDO();
            var known = IsKnown(player);
            // Writes only when the value differs, so the frequent postfix calls leave an unchanged
            // ZDO alone.
            if (zdo.GetBool(KnowsKey, false) != known) zdo.Set(KnowsKey, known);
        }

        /// <summary>
        /// True if any player in range does not know the tree. The local player's knowledge is
        /// read directly, other players' from their mirrored ZDO flag.
        /// </summary>
        public static bool AnyoneUnaware(Vector3 position, float range)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(position, range, players);
            foreach (var player in players)
                if (!(player == Player.m_localPlayer
                    ? IsKnown(player)
                    : player.m_nview.IsValid() && player.m_nview.GetZDO().GetBool(KnowsKey, false)))
                    return true;
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class NoAutoUnlock
        {
            // Our pieces never become known just by having their materials; they are learned explicitly.
            private static bool Prefix(Piece piece, Player.RequirementMode mode, ref bool __result)
            {
                // Only the IsKnown check for the tree and nursery is overridden. Every other mode
                // and piece runs the original.
                if (mode != Player.RequirementMode.IsKnown
                    || !piece || (piece.m_name != PieceName && piece.m_name != "$sproti_nursery")) return true;
                // Skipping the original keeps these pieces unknown until LearnPiece adds them.
                __result = false;
                return false;
            }
        }
    }
}
