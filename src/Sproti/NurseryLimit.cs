/*
 * Keeps a client-side cache of whether each builder has a Sproti tree, a nursery, and a nursery
 * with a tree in range, filled by asking the server over a routed RPC. Get, Problem, Refused, the
 * selection patch and the removal coroutine all go through Ask, which stamps s_asked, marks the
 * builder pending and sends the builder id to the server. The server's RPC_Info scans its ZDOs and
 * replies with bit flags, which RPC_InfoAnswer decodes into s_info and uses to clear the pending
 * mark. The placement patch writes an optimistic entry that a "no nursery" answer may not undo for
 * a short grace period. Game.Start resets all of this shared state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Sproti;

internal static class NurseryLimit
{
	private const string RequestName = "Sproti_NurseryInfo";
	private const string AnswerName = "Sproti_NurseryInfoAnswer";
	/// <summary>
	/// Seconds after a local placement during which an answer reporting no nursery keeps the cached
	/// nursery and active values.
	/// </summary>
	private const float PlacedGrace = 5f;
	private const float RemovedDelay = 2f;
	/// <summary>
	/// Get re-asks once the last request is older than this many seconds.
	/// </summary>
	private const float RefreshTime = 10f;
	/// <summary>
	/// Refused asks again at most this often.
	/// </summary>
	private const float RefusedInterval = 2f;
	// How long to keep waiting for the server before trying again, so a lost request is not final.
	private const float AnswerTimeout = 5f;
	/// <summary>
	/// Bits of the answer int. For example, a tree in range of a nursery gives 1|2|4 = 7, and a
	/// tree alone gives 1.
	/// </summary>
	private const int TreeFlag = 1, NurseryFlag = 2, ActiveFlag = 4;

	internal struct Info
	{
		public bool HasTree, HasNursery, Active;
	}

	/// <summary>
	/// Last decoded answer per creator id.
	/// </summary>
	private static readonly Dictionary<long, Info> s_info = new();
	/// <summary>
	/// Time of the last request per creator. Ask reads it only for pending creators, and Ask always
	/// sets it before marking a creator pending.
	/// </summary>
	private static readonly Dictionary<long, float> s_asked = new();
	private static readonly HashSet<long> s_pending = new();

	/// <summary>
	/// float.MinValue keeps the grace check in RPC_InfoAnswer false until a nursery is placed.
	/// </summary>
	private static float s_placedTime = float.MinValue;
	/// <summary>
	/// Whether the last ghost setup had a nursery selected, so a request goes out only when the
	/// selection changes to a nursery.
	/// </summary>
	private static bool s_selected;

	[HarmonyPatch(typeof(Game), nameof(Game.Start))]
	private static class Register
	{
		private static void Postfix()
		{
			// May run more than once if the menu is reached again, so the registrations survive being repeated.
			ZRoutedRpc.instance.Register<long>(RequestName, RPC_Info);
			ZRoutedRpc.instance.Register<long, int>(AnswerName, RPC_InfoAnswer);
			s_info.Clear();
			s_asked.Clear();
			s_pending.Clear();
			s_placedTime = float.MinValue;
			s_selected = false;
		}
	}

	// Client: ask the server what this player's nursery situation is.
	internal static bool Get(long creator, out Info info)
	{
		// For example, a request at 100 and a call at 111 gives 11 > 10, so it asks again. Until
		// the first answer arrives it returns false; after that it returns the cached, possibly
		// stale, entry.
		if (!s_asked.TryGetValue(creator, out float asked) || Time.time - asked > RefreshTime)
		{
			Ask(creator);
		}
		return s_info.TryGetValue(creator, out info);
	}

	[HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
	private static class NurserySelected
	{
		private static void Postfix(Player __instance)
		{
			if (__instance != Player.m_localPlayer)
			{
				return;
			}
			Piece selected = __instance.GetSelectedPiece();
			bool nursery = __instance.InPlaceMode() && selected && selected.GetComponent<NurseryMarker>();
			if (nursery && !s_selected)
			{
				Ask(__instance.GetPlayerID());
			}
			s_selected = nursery;
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
	private static class Placed
	{
		private static void Postfix(Player __instance, Piece piece, bool __result)
		{
			// Only successful placements by the local player of a piece carrying NurseryMarker
			// count.
			if (__result && __instance == Player.m_localPlayer && piece && piece.GetComponent<NurseryMarker>())
			{
				s_placedTime = Time.time;
				// The new nursery has not synced to the server yet, so any cached answer must not be trusted.
				s_info[__instance.GetPlayerID()] = new Info { HasTree = true, HasNursery = true, Active = true };
			}
		}
	}

	[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
	private static class Removed
	{
		private static void Prefix(WearNTear __instance)
		{
			Player local = Player.m_localPlayer;
			if (!local || !__instance.m_nview || !__instance.m_nview.IsValid())
			{
				return;
			}
			NurseryMarker removedNursery = __instance.GetComponent<NurseryMarker>();
			// Clearing s_placedTime ends the grace period, so the delayed answer can report the
			// nursery as gone.
			if (removedNursery && removedNursery.Creator == local.GetPlayerID())
			{
				s_placedTime = float.MinValue;
				local.StartCoroutine(AskLater(removedNursery.Creator));
			}
			SprotiTree tree = __instance.GetComponent<SprotiTree>();
			// Warns whenever a tree whose TreeNursery reports an area is removed, whoever built
			// it.
			if (tree && tree.GetComponent<TreeNursery>().HasArea)
			{
				local.Message(MessageHud.MessageType.Center, "$msg_sproti_nursery_now_inactive");
			}
		}
	}

	private static System.Collections.IEnumerator AskLater(long creator)
	{
		// Waits RemovedDelay seconds, then forces a request that skips the pending check in Ask.
		yield return new WaitForSeconds(RemovedDelay);
		Ask(creator, true);
	}

	/// <summary>
	/// Returns a message key when the player already has a nursery, or null when none is known.
	/// Loaded markers are checked first, and the server cache is used only when none are loaded.
	/// </summary>
	internal static string Problem(Player player)
	{
		long creator = player.GetPlayerID();
		bool own = false, active = false;
		foreach (NurseryMarker marker in NurseryMarker.Of(creator))
		{
			own = true;
			active |= marker.IsActive;
		}
		if (!own)
		{
			if (!s_info.TryGetValue(creator, out Info info))
			{
				Ask(creator);
				// With no cached answer, it asks and returns a "checking" key instead of null.
				return "$msg_sproti_nursery_checking";
			}
			own = info.HasNursery;
			active = info.Active;
		}
		return own ? (active ? "$msg_sproti_nursery_exists" : "$msg_sproti_nursery_inactive_exists") : null;
	}

	// The server disagrees with this cached answer: refresh it rather than wait.
	internal static void Refused(Player player)
	{
		long creator = player.GetPlayerID();
		// Uses the shorter RefusedInterval, not RefreshTime, and >= instead of >.
		if (!s_asked.TryGetValue(creator, out float asked) || Time.time - asked >= RefusedInterval)
		{
			Ask(creator);
		}
	}

	private static void Ask(long creator, bool force = false)
	{
		// Without the RPC system nothing is recorded, so a later call tries again.
		if (ZRoutedRpc.instance == null)
		{
			return;
		}
		// For example, a request at 10 still pending at 13 is skipped, but at 16 (6 ≥ 5) it is
		// sent again. A forced call always sends.
		if (!force && s_pending.Contains(creator) && Time.time - s_asked[creator] < AnswerTimeout)
		{
			return;
		}
		s_asked[creator] = Time.time;
		s_pending.Add(creator);
		ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestName, creator);
	}

	// Server side: it alone has a copy of every zone's nurseries and trees.
	private static void RPC_Info(long sender, long creator)
	{
		int treeId = "Sproti_Tree".GetStableHashCode(), markerId = "Sproti_NurseryMarker".GetStableHashCode();
		List<Vector3> trees = new(), markers = new();
		// Checks every ZDO the server holds, so the cost grows with the object count.
		foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
		{
			int prefab = zdo.GetPrefab();
			if ((prefab != treeId && prefab != markerId) || zdo.GetLong(ZDOVars.s_creator) != creator)
			{
				continue;
			}
			(prefab == treeId ? trees : markers).Add(zdo.GetPosition());
		}
		// The nursery counts as active if any marker has any of the same creator's trees within
		// TreeNursery.MaxDistance on the XZ plane.
		bool active = markers.Exists(marker => trees.Exists(tree => Utils.DistanceXZ(marker, tree) <= TreeNursery.MaxDistance));
		int flags = (trees.Count > 0 ? TreeFlag : 0) | (markers.Count > 0 ? NurseryFlag : 0) | (active ? ActiveFlag : 0);
		ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerName, creator, flags);
	}

	private static void RPC_InfoAnswer(long sender, long creator, int flags)
	{
		// Clears the pending mark whatever the answer says, so Ask may send again right away.
		s_pending.Remove(creator);
		Info info = new()
		{
			HasTree = (flags & TreeFlag) != 0,
			HasNursery = (flags & NurseryFlag) != 0,
			Active = (flags & ActiveFlag) != 0,
		};
		// Right after a placement the server still reports no nursery, which must not undo the knowledge just gained.
		Player local = Player.m_localPlayer;
		// For example, a placement at 50 and an answer at 53 gives 3 ≤ 5, so the cached HasNursery
		// and Active are kept while HasTree comes from the server.
		if (local && creator == local.GetPlayerID() && !info.HasNursery && Time.time - s_placedTime <= PlacedGrace && s_info.TryGetValue(creator, out Info known))
		{
			info.HasNursery = known.HasNursery;
			info.Active = known.Active;
		}
		s_info[creator] = info;
	}
}
