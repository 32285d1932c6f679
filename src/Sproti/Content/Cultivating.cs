/*
 * Paints cultivated soil in a circle around a SprotiTree, using two paint-only clones of the
 * vanilla cultivate_v2 terrain op: a 1.5 m brush for whole spots and a 0.5 m brush for single
 * vertices. CreatePrefab must run first. If it fails, every public entry point returns without
 * painting. FindSpots is a coroutine that walks a 3 m grid around the tree. For each grid point,
 * Paintable decides which of its 3x3 vertices still need work, and FindStand picks a clear vertex
 * to stand on. CultivateAt later maps a stand back to its grid point with SpotOf, rechecks it, and
 * paints. Painting skips protected ground, building surroundings, the house path and the door
 * path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Sproti
{
	internal static class Cultivating
	{
		public const string CultivatorItem = "Cultivator";

		private const string VanillaOp = "cultivate_v2";
		private const string OpPrefab = "Sproti_Cultivate";

		/// <summary>
		/// Used both as the big brush size and as the margin added to the tree radius when
		/// searching, so spots near the edge still reach it.
		/// </summary>
		private const float PaintRadius = 1.5f;
		private const string SmallOpPrefab = "Sproti_CultivateSmall";
		private const float SmallPaintRadius = 0.5f;
		private const int SpotStep = 3;  // grid distance between spots
		/// <summary>
		/// Per-vertex distance to a building that excludes that vertex.
		/// </summary>
		private const float BuildingDistance = 1.5f;
		private const float HouseRadius = 2.5f;
		/// <summary>
		/// The standing check tests a 0.4 m sphere centred 0.5 m up, so the space from 0.1 m to 0.9
		/// m above the ground must be clear.
		/// </summary>
		private const float StandHeight = 0.5f;
		private const float StandRadius = 0.4f;

		private static TerrainOp s_op;       // paints a whole spot
		private static TerrainOp s_smallOp;  // paints single vertices
		/// <summary>
		/// Kept only so its place effect can play when painting.
		/// </summary>
		private static Piece s_vanillaPiece;

		/// <summary>
		/// Includes piece_nonsolid while StandMask does not, so non-solid pieces count as nearby
		/// buildings but never block a standing spot.
		/// </summary>
		private static int SpaceMask => LayerMask.GetMask(
			"Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
		private static int StandMask => LayerMask.GetMask(
			"Default", "static_solid", "Default_small", "piece");

		public static void CreatePrefab()
		{
			s_op = CreateOp(OpPrefab, PaintRadius);
			// The small op is only cloned if the big one succeeded, so both are null when the
			// vanilla prefab is missing.
			s_smallOp = s_op ? CreateOp(SmallOpPrefab, SmallPaintRadius) : null;
			if (s_op)
			{
				s_vanillaPiece = PrefabManager.Cache.GetPrefab<GameObject>(VanillaOp).GetComponent<Piece>();
			}
		}

		private static TerrainOp CreateOp(string name, float paintRadius)
		{
			GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, VanillaOp);
			if (clone == null || !clone.GetComponent<TerrainOp>())
			{
				Sproti.Log.LogWarning("terrain op cultivate_v2 not found, Sproti cannot cultivate");
				return null;
			}

			// Paint only, no children and no piece
			foreach (Transform child in clone.transform.Cast<Transform>().ToList())
			{
				UnityEngine.Object.DestroyImmediate(child.gameObject);
			}
			UnityEngine.Object.DestroyImmediate(clone.GetComponent<Piece>());

			TerrainOp op = clone.GetComponent<TerrainOp>();
			TerrainOp.Settings settings = op.m_settings;
			// With smoothing, levelling and raising off, the op only paints and leaves the terrain
			// height alone.
			settings.m_smooth = false;
			settings.m_level = false;
			settings.m_raise = false;
			settings.m_paintRadius = paintRadius;
			settings.m_halfOffset = false;
			return op;
		}

		/// <summary>
		/// Returns the first item whose drop prefab is named Cultivator, or null if the inventory
		/// has none.
		/// </summary>
		public static ItemDrop.ItemData FindCultivator(Inventory inventory)
		{
			return inventory.GetAllItems()
				.FirstOrDefault(item => item.m_dropPrefab && item.m_dropPrefab.name == CultivatorItem);
		}

		/// <summary>
		/// Collects a standing spot for every grid point around the tree that still
		/// needs cultivating and is not blocked, pausing when the search budget runs out.
		/// </summary>
		public static IEnumerator FindSpots(SprotiTree tree, Func<Vector3, bool> blocked, List<Vector3> spots)
		{
			// Without both ops the coroutine ends at once and leaves spots unchanged.
			if (!s_op || !s_smallOp)
			{
				yield break;
			}

			Vector3 center = tree.transform.position;
			// Grid points are anchored at the rounded tree position, the same anchor SpotOf uses
			// to map a stand back.
			int cx = Mathf.RoundToInt(center.x);
			int cz = Mathf.RoundToInt(center.z);
			float radius = tree.Radius;
			float reach = radius + PaintRadius;
			// Example: a radius of 10 gives a reach of 11.5 and steps = ceil(3.83) = 4. That is a
			// 9x9 grid out to 12 m, and the distance test trims its corners.
			int steps = Mathf.CeilToInt(reach / SpotStep);

			for (int x = -steps; x <= steps; x++)
			{
				for (int z = -steps; z <= steps; z++)
				{
					// When SearchBudget reports it is spent, waits one frame. If the tree was
					// destroyed in the meantime, the search stops.
					if (SearchBudget.Exhausted)
					{
						yield return null;
						if (!tree)
						{
							yield break;
						}
					}

					Vector3 spot = new Vector3(cx + x * SpotStep, 0, cz + z * SpotStep);
					if (Utils.DistanceXZ(spot, center) > reach)
					{
						continue;
					}
					if (!ZoneSystem.instance.GetGroundHeight(spot, out float height))
					{
						continue;
					}
					spot.y = height;

					// Here only whether any vertex is paintable matters; the whole flag is worked
					// out again in CultivateAt.
					List<Vector3> work = Paintable(spot, tree, out bool whole);
					if (work.Count == 0)
					{
						continue;
					}
					if (!FindStand(spot, out Vector3 stand) || blocked(stand))
					{
						continue;
					}

					// Stores the stand position, not the grid point.
					spots.Add(stand);
				}
			}
		}

		/// <summary>
		/// The grid point nearest a standing spot.
		/// </summary>
		private static Vector3 SpotOf(Vector3 stand, Vector3 center)
		{
			int cx = Mathf.RoundToInt(center.x);
			int cz = Mathf.RoundToInt(center.z);
			// Example: with cx 100 and stand.x 104, (104 - 100) / 3 rounds to 1, giving x 103. A
			// stand is at most 1 m from its spot, so rounding always recovers it.
			int x = cx + Mathf.RoundToInt((stand.x - cx) / SpotStep) * SpotStep;
			int z = cz + Mathf.RoundToInt((stand.z - cz) / SpotStep) * SpotStep;
			Vector3 spot = new Vector3(x, 0f, z);
			spot.y = ZoneSystem.instance.GetGroundHeight(spot);
			return spot;
		}

		/// <summary>
		/// The vertex nearest the spot that has room to stand on and is not inside a solid.
		/// </summary>
		private static bool FindStand(Vector3 spot, out Vector3 stand)
		{
			// Nearest first: the spot itself at distance 0, then the four edge neighbours at 1,
			// then the corners at about 1.41.
			foreach (Vector3 vertex in Vertices(spot).OrderBy(v => Utils.DistanceXZ(v, spot)))
			{
				stand = vertex;
				stand.y = ZoneSystem.instance.GetGroundHeight(vertex);
				if (!Physics.CheckSphere(stand + Vector3.up * StandHeight, StandRadius, StandMask,
					QueryTriggerInteraction.Ignore) && !Planting.InsideSolid(stand))
				{
					return true;
				}
			}
			stand = spot;
			return false;
		}

		/// <summary>
		/// The 3x3 vertices around a point.
		/// </summary>
		private static IEnumerable<Vector3> Vertices(Vector3 spot)
		{
			for (int x = -1; x <= 1; x++)
			{
				for (int z = -1; z <= 1; z++)
				{
					yield return spot + new Vector3(x, 0f, z);
				}
			}
		}

		/// <summary>
		/// True if a vertex within the radius with a loaded Heightmap is not cultivated yet.
		/// </summary>
		private static bool NeedsWork(Vector3 spot, Vector3 center, float radius)
		{
			// A cheap test run before the ground, path and building checks in Paintable.
			foreach (Vector3 vertex in Vertices(spot))
			{
				Heightmap heightmap = Heightmap.FindHeightmap(vertex);
				if (heightmap && Utils.DistanceXZ(vertex, center) <= radius && !heightmap.IsCultivated(vertex))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The vertices around the spot that can still be cultivated. Vertices that are
		/// protected, on a path, near a building, inside a solid, outside the radius or
		/// without a loaded Heightmap are left out, and then the spot is not painted whole.
		/// </summary>
		private static List<Vector3> Paintable(Vector3 spot, SprotiTree tree, out bool whole)
		{
			List<Vector3> work = new List<Vector3>();
			whole = false;
			Vector3 center = tree.transform.position;
			if (!NeedsWork(spot, center, tree.Radius))
			{
				return work;
			}
			// The flag starts true, and any vertex that gets excluded clears it.
			whole = true;

			long creator = tree.GetComponent<Piece>().GetCreator();
			// The per-vertex building test runs only when something counts as a building within 3
			// m of the spot.
			bool building = NearBuilding(spot, SpotStep, tree);
			foreach (Vector3 vertex in Vertices(spot))
			{
				Vector3 ground = vertex;
				ground.y = ZoneSystem.instance.GetGroundHeight(vertex);
				if (Protected(ground, creator) ||
					SprotiHouse.OnPath(tree.transform.InverseTransformPoint(ground), 0f) ||
					DoorPath.Covers(tree.transform, ground) ||
					(building && NearBuilding(ground, BuildingDistance, tree)) ||
					Planting.InsideSolid(ground))
				{
					whole = false;
					continue;
				}
				Heightmap heightmap = Heightmap.FindHeightmap(vertex);
				if (!heightmap || Utils.DistanceXZ(vertex, center) > tree.Radius)
				{
					whole = false;
					continue;
				}
				// Already cultivated vertices are left out of work but keep whole true, so the big
				// brush may repaint them.
				if (!heightmap.IsCultivated(vertex))
				{
					work.Add(ground);
				}
			}
			return work;
		}

		public static bool CultivateAt(SprotiTree tree, Vector3 stand)
		{
			if (!s_op || !s_smallOp)
			{
				return false;
			}

			// Paintable is evaluated again rather than reused from FindSpots, so the choice
			// reflects the ground at painting time.
			Vector3 spot = SpotOf(stand, tree.transform.position);
			List<Vector3> work = Paintable(spot, tree, out bool whole);
			if (work.Count == 0)
			{
				return false;
			}

			// A whole spot gets one 1.5 m op at its centre. Otherwise each remaining vertex gets
			// its own 0.5 m op, so excluded vertices stay untouched.
			if (whole)
			{
				UnityEngine.Object.Instantiate(s_op.gameObject, spot, Quaternion.identity);
			}
			else
			{
				foreach (Vector3 vertex in work)
				{
					UnityEngine.Object.Instantiate(s_smallOp.gameObject, vertex, Quaternion.identity);
				}
			}

			if (s_vanillaPiece)
			{
				s_vanillaPiece.m_placeEffect.Create(spot, Quaternion.identity);
			}
			return true;
		}

		/// <summary>
		/// Cultivates every vertex of the house circle, except the door path and protected ground.
		/// </summary>
		public static void CultivateUnderHouse(SprotiTree tree)
		{
			if (!s_smallOp)
			{
				return;
			}

			long creator = tree.GetComponent<Piece>().GetCreator();
			Vector3 center = tree.transform.position;
			// Bounding square of the house circle. Example: a centre.x of 10.3 gives x from 7 to
			// 13, and the distance test keeps only the circle.
			for (int x = Mathf.FloorToInt(center.x - HouseRadius);
				x <= Mathf.CeilToInt(center.x + HouseRadius); x++)
			{
				for (int z = Mathf.FloorToInt(center.z - HouseRadius);
					z <= Mathf.CeilToInt(center.z + HouseRadius); z++)
				{
					Vector3 vertex = new Vector3(x, 0f, z);
					if (Utils.DistanceXZ(vertex, center) > HouseRadius ||
						DoorPath.Covers(tree.transform, vertex))
					{
						continue;
					}
					vertex.y = ZoneSystem.instance.GetGroundHeight(vertex);
					if (Protected(vertex, creator))
					{
						continue;
					}
					UnityEngine.Object.Instantiate(s_smallOp.gameObject, vertex, Quaternion.identity);
				}
			}
		}

		/// <summary>
		/// Under water, in a no-build location or under a ward the creator has no access to.
		/// </summary>
		private static bool Protected(Vector3 ground, long creator)
		{
			// Ground below the zone's water level counts as protected.
			return ground.y < ZoneSystem.instance.m_waterLevel ||
				Location.IsInsideNoBuildLocation(ground) ||
				!Planting.CreatorHasWardAccess(creator, ground);
		}

		private static bool NearBuilding(Vector3 point, float distance, SprotiTree tree)
		{
			foreach (Collider collider in Physics.OverlapSphere(point, distance, SpaceMask,
				QueryTriggerInteraction.Ignore))
			{
				if (IsPlayerBuilding(collider, tree))
				{
					return true;
				}
			}
			return false;
		}

		private static bool IsPlayerBuilding(Collider collider, SprotiTree tree)
		{
			Piece piece = collider.GetComponentInParent<Piece>();
			// The tree itself, plants and TreeChest pieces never count as buildings.
			if (!piece || piece.gameObject == tree.gameObject ||
				piece.GetComponent<Plant>() || piece.GetComponent<TreeChest>())
			{
				return false;
			}

			// These fences and stake walls, matched by piece name, do not count as buildings.
			switch (piece.m_name)
			{
				case "$piece_woodfence":
				case "$piece_stonefence":
				case "$piece_woodfencegate":
				case "$piece_stakewall":
				case "$piece_dvergr_stake_wall":
				case "$piece_BlackwoodStakewall":
					return false;
			}

			return piece.IsPlacedByPlayer();
		}

		// Registers the terrain ops with the ObjectDB, once each
		[HarmonyLib.HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
		private static class RegisterOp
		{
			private static void Prefix(ObjectDB __instance)
			{
				// Runs before every UpdateRegisters. The Contains check keeps repeated calls from
				// adding an op twice, and null ops are skipped.
				foreach (TerrainOp op in new[] { s_op, s_smallOp })
				{
					if (op && !__instance.m_terrainOps.Contains(op))
					{
						__instance.m_terrainOps.Add(op);
					}
				}
			}
		}
	}
}
