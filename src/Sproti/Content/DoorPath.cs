using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Sproti
{
	/// <summary>
	/// Paints a stone path in front of Sproti's door. It is made of three elliptic rings whose
	/// paint strength fades towards the edge.
	/// </summary>
	internal static class DoorPath
	{
		private const string VanillaOp = "paved_road_v2";
		private const float PaintRadius = 0.5f;
		private const float CentreAhead = 0.8f;
		private const float HalfWidth = 1f;
		private const float HalfLength = 1f;

		// One op per ring
		private static TerrainOp[] s_ops;

		// Ellipse distance and paint strength: full stone near the door,
		// fading out towards the edge.
		private static readonly (float distance, float level)[] Rings =
		{
			(0.7f, 1f), (1f, 0.6f), (1.3f, 0.55f)
		};

		public static void CreatePrefab()
		{
			s_ops = new TerrainOp[Rings.Length];
			for (int i = 0; i < Rings.Length; i++)
			{
				GameObject clone = PrefabManager.Instance.CreateClonedPrefab("Sproti_Pave" + i, VanillaOp);
				if (clone == null || !clone.GetComponent<TerrainOp>())
				{
					Sproti.Log.LogWarning("terrain op paved_road_v2 not found, no path in front of Sproti's door");
					// A failure on any ring drops all rings, so a path is either painted in full
					// or not at all.
					s_ops = null;
					return;
				}

				// Paint only, no children and no piece
				foreach (Transform child in clone.transform.Cast<Transform>().ToList())
				{
					Object.DestroyImmediate(child.gameObject);
				}
				Object.DestroyImmediate(clone.GetComponent<Piece>());

				TerrainOp op = clone.GetComponent<TerrainOp>();
				TerrainOp.Settings settings = op.m_settings;
				settings.m_smooth = false;
				settings.m_level = false;
				settings.m_raise = false;
				settings.m_halfOffset = false;
				settings.m_paintRadius = PaintRadius;
				// Each ring's clone paints with that ring's strength.
				settings.m_paintStrength = Rings[i].level;
				s_ops[i] = op;
			}
		}

		private static Vector3 Centre => SprotiHouse.DoorOffset + Vector3.forward * CentreAhead;

		/// <summary>
		/// Paints the stone path in front of the door, each vertex with the op of
		/// the innermost ring it falls into.
		/// </summary>
		public static void Pave(Transform tree)
		{
			if (s_ops == null)
			{
				return;
			}

			Vector3 centre = tree.TransformPoint(Centre);
			// The outer ring reaches 1 x 1.3 = 1.3 m from the centre. The loop's bounding square
			// covers it.
			float reach = Mathf.Max(HalfWidth, HalfLength) * Rings[Rings.Length - 1].distance;

			for (int x = Mathf.FloorToInt(centre.x - reach); x <= Mathf.CeilToInt(centre.x + reach); x++)
			{
				for (int z = Mathf.FloorToInt(centre.z - reach); z <= Mathf.CeilToInt(centre.z + reach); z++)
				{
					Vector3 vertex = new Vector3(x, 0, z);
					float distance = EllipseDistance(tree, vertex);
					// Rings are in ascending order, so the first match is the innermost ring. A
					// result of -1 means the vertex lies outside all rings.
					int ring = System.Array.FindIndex(Rings, r => distance <= r.distance);
					if (ring < 0)
					{
						continue;
					}

					vertex.y = ZoneSystem.instance.GetGroundHeight(vertex);
					Object.Instantiate(s_ops[ring].gameObject, vertex, Quaternion.identity);
				}
			}
		}

		/// <summary>
		/// Distance from the centre in ellipse units, 1 on the footprint's own edge,
		/// along the tree's local axes.
		/// </summary>
		private static float EllipseDistance(Transform tree, Vector3 world)
		{
			Vector3 centre = tree.TransformPoint(Centre);
			// Removes the tree's rotation, so width and length follow the door's axes.
			Vector3 local = tree.InverseTransformDirection(
				new Vector3(world.x - centre.x, 0f, world.z - centre.z));
			// Example: 0.5 m to the side and 0.5 m ahead gives about 0.71. That just misses 0.7
			// and lands in the 0.6-strength ring.
			return new Vector2(local.x / HalfWidth, local.z / HalfLength).magnitude;
		}

		/// <summary>
		/// True where the door path lies.
		/// </summary>
		public static bool Covers(Transform tree, Vector3 vertex)
		{
			// Uses the same outer limit as Pave, so everything Pave paints counts as covered.
			return EllipseDistance(tree, vertex) <= Rings[Rings.Length - 1].distance;
		}

		[HarmonyLib.HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
		private static class RegisterOp
		{
			private static void Prefix(ObjectDB __instance)
			{
				// When the prefabs failed to build, s_ops is null and nothing is registered.
				foreach (TerrainOp op in s_ops ?? new TerrainOp[0])
				{
					if (!__instance.m_terrainOps.Contains(op))
					{
						__instance.m_terrainOps.Add(op);
					}
				}
			}
		}
	}
}
