using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Sproti
{
    /// <summary>
    /// How far apart trees have to be planted, measured across the ground from the
    /// colliders of the trees the saplings grow into.
    /// </summary>
    internal static class TreeSpacing
    {
        // The least reach any plant is given.
        private const float SaplingReach = 0.5f;

        // Added to the tallest grow radius and to every search radius.
        private const float HeightMargin = 0.5f;

        /// <summary>
        /// How far across the ground a plant's grown forms reach, at its smallest and
        /// largest scale.
        /// </summary>
        internal static float Reach(Plant plant)
        {
            // No plant reaches less than SaplingReach, even with no tree among its grown forms.
            float reach = SaplingReach;

            foreach (GameObject prefab in plant.m_grownPrefabs)
            {
                if (prefab && prefab.GetComponent<TreeBase>())
                {
                    // Both ends of the scale range are measured, and the larger reach is kept.
                    reach = Mathf.Max(reach,
                        PrefabReach(prefab, plant.m_minScale),
                        PrefabReach(prefab, plant.m_maxScale));
                }
            }

            return reach;
        }

        /// <summary>
        /// Measures every sapling's trees once, up front, rather than on the first ghost.
        /// </summary>
        internal static void Prepare()
        {
            foreach (Piece piece in TreeRegrowth.Saplings)
            {
                // The result is not used; the call fills the cache.
                Reach(piece.GetComponent<Plant>());
            }
        }

        /// <summary>
        /// Mesh points above this height don't count towards a tree's reach.
        /// </summary>
        private static float HeightLimit
        {
            get
            {
                // With no saplings the limit is 0 + 0.5. For example, a tallest grow radius of 2
                // gives a limit of 2.5.
                float tallest = TreeRegrowth.Saplings
                    .Select(piece => piece.GetComponent<Plant>().m_growRadius)
                    .DefaultIfEmpty(0f)
                    .Max();
                return tallest + HeightMargin;
            }
        }

        /// <summary>
        /// How far apart two plants have to stand.
        /// </summary>
        internal static float Distance(Plant first, Plant second)
        {
            // Each plant's grow radius must clear the other's reach. For example, grow radius 2
            // and reach 1.5 against grow radius 1 and reach 3 gives max(2 + 3, 1 + 1.5) = 5.
            return Mathf.Max(first.m_growRadius + Reach(second), second.m_growRadius + Reach(first));
        }

        /// <summary>
        /// How far to look for other plants that could stand too close to this one.
        /// </summary>
        internal static float SearchRadius(Plant plant, float maxGrowRadius)
        {
            // With no saplings, SaplingReach stands in for the widest neighbour.
            float widestNeighbour = TreeRegrowth.Saplings.Select(piece => Reach(piece.GetComponent<Plant>())).DefaultIfEmpty(SaplingReach).Max();
            // Covers both any neighbour's grow radius reaching this plant and this plant's grow
            // radius reaching the widest neighbour.
            return Mathf.Max(maxGrowRadius + Reach(plant), plant.m_growRadius + widestNeighbour) + HeightMargin;
        }

        private static readonly Dictionary<(GameObject, float), float> GrownReach = new Dictionary<(GameObject, float), float>();

        /// <summary>
        /// How far the enabled, active colliders of a prefab reach across the ground at the
        /// given scale; each result is kept.
        /// </summary>
        private static float PrefabReach(GameObject prefab, float scale)
        {
            // Cached per prefab and scale, so the cap in force at the first measurement is the one
            // used.
            if (GrownReach.TryGetValue((prefab, scale), out float known))
            {
                return known;
            }

            // For example, a limit of 2.5 at scale 0.5 gives a cap of 5 in prefab space.
            float cap = HeightLimit / scale; // unscaled prefab space
            float reach = 0f;

            // The layers whose colliders count.
            int layers = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Skips colliders whose layer bit is not in the mask.
                if (!collider.enabled || ((layers >> collider.gameObject.layer) & 1) == 0)
                {
                    continue;
                }

                bool activeChain = true;
                // Stops below the prefab root, so the root's own active flag is not considered. A
                // collider on the root itself always counts as active.
                for (Transform transform = collider.transform; transform != prefab.transform; transform = transform.parent)
                {
                    activeChain &= transform.gameObject.activeSelf;
                }
                if (!activeChain)
                {
                    continue;
                }

                // Maps collider-local space to prefab-local space, so the prefab's own placement
                // drops out.
                Matrix4x4 localToTree = prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;

                if (collider is MeshCollider mesh && mesh.sharedMesh && mesh.sharedMesh.isReadable)
                {
                    foreach (Vector3 point in mesh.sharedMesh.vertices)
                    {
                        Vector3 treeSpace = localToTree.MultiplyPoint3x4(point);
                        if (treeSpace.y <= cap)
                        {
                            // Distance from the prefab's vertical axis, ignoring height.
                            reach = Mathf.Max(reach, new Vector2(treeSpace.x, treeSpace.z).magnitude);
                        }
                    }
                    continue;
                }

                // Colliders whose points can't be read are measured by their bounds.
                Bounds bounds;
                // A mesh whose points can't be read falls back to the mesh's bounds.
                if (collider is MeshCollider meshCollider && meshCollider.sharedMesh)
                {
                    bounds = meshCollider.sharedMesh.bounds;
                }
                else if (collider is BoxCollider box)
                {
                    bounds = new Bounds(box.center, box.size);
                }
                else if (collider is SphereCollider sphere)
                {
                    bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                }
                else if (collider is CapsuleCollider capsule)
                {
                    // For example, radius 0.5 and height 3 along y give a size of (1, 3, 1).
                    Vector3 extent = Vector3.one * capsule.radius * 2f;
                    extent[capsule.direction] = Mathf.Max(capsule.height, extent[capsule.direction]);
                    bounds = new Bounds(capsule.center, extent);
                }
                else
                {
                    continue;
                }

                // Every corner of the bounds, carried into the tree's space.
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            Vector3 corner = localToTree.MultiplyPoint3x4(
                                bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                            reach = Mathf.Max(reach, new Vector2(corner.x, corner.z).magnitude);
                        }
            }

            // Back from prefab space to the grown size.
            reach *= scale;
            GrownReach.Add((prefab, scale), reach);
            return reach;
        }
    }
}
