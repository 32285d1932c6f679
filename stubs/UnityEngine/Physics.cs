// Stand-in for Unity's physics: colliders as plain shapes in world space (transform scale applied), the queries
// (Raycast, RaycastAll, OverlapSphere, CheckSphere, CheckCapsule) over the enabled colliders of active objects,
// layers with Valheim's names, and Rigidbody as data. No simulation.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's physics queries by measuring rays, spheres and capsules against each collider's
/// world-space shape through that shape's nearest point. Mesh colliders count as their bounding
/// box, and there is no simulation.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
[System.Flags]
public enum RigidbodyConstraints
{
    /// <summary>
    /// Only FreezeAll is defined here, while Unity's enum also has None and the per-axis position
    /// and rotation members.
    /// </summary>
    FreezeAll = 126
}

public struct LayerMask
{
    static readonly string[] s_names =
    {
        "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character", "piece", "terrain", "item",
        "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net", "character_ghost", "hitbox", "character_noenv",
        "smoke", "vehicle", "Default_small", "viewblock", "pathblocker", "WaterVolume", "blocker", null, null, null, null
    };
    public static int NameToLayer(string layerName) => System.Array.IndexOf(s_names, layerName);
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
}

public abstract class Collider : Component
{
    // Every collider made; queries skip destroyed, disabled and inactive ones.
    internal static readonly List<Collider> s_all = new List<Collider>();
    protected Collider() => s_all.Add(this);

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    /// <summary>
    /// Unity gives empty bounds for a disabled collider or one on an inactive object; these stubs
    /// compute the bounds from the shape regardless.
    /// </summary>
    public abstract Bounds bounds { get; }

    // The world-space shape: Valid is false when there is none (a mesh collider without mesh);
    // Closest gives the shape's point nearest p (p itself inside).
    internal abstract bool Valid { get; }
    internal abstract Vector3 Closest(Vector3 p);
    internal float Distance(Vector3 p) => (Closest(p) - p).magnitude;

    // A ray (unit d) marched by the distance to the convex shape, which never oversteps it. The ray misses once
    // the shape's nearest point falls behind it; from inside it does not hit, as in Unity.
    internal bool Cast(Vector3 o, Vector3 d, float maxDistance, out float t, out Vector3 normal)
    {
        (t, normal) = (0f, Vector3.zero);
        for (int i = 0; i < 200 && t <= maxDistance; i++)
        {
            var p = o + d * t;
            var toShape = Closest(p) - p;
            if (toShape.magnitude < 1e-4f) return i > 0 || toShape != Vector3.zero;
            if (Vector3.Dot(toShape, d) <= 0f) return false;
            t += toShape.magnitude;
            normal = -toShape.normalized;
        }
        return false;
    }

    internal float MaxScale
    {
        get
        {
            var s = transform.lossyScale;
            return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
    }
    internal static Vector3 Toward(Vector3 p, Vector3 c, float r) => (p - c).magnitude <= r ? p : c + (p - c).normalized * r;
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    Vector3 C => transform.TransformPoint(center);
    float R => radius * MaxScale;
    internal override bool Valid => true;
    internal override Vector3 Closest(Vector3 p) => Toward(p, C, R);
    public override Bounds bounds => new Bounds(C, Vector3.one * (2f * R));
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;   // 0 = X, 1 = Y, 2 = Z axis

    // The world segment between the cap centres and the world radius.
    void Segment(out Vector3 a, out Vector3 b, out float r)
    {
        var s = transform.lossyScale;
        var axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
        r = radius * Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
        var w = transform.rotation * axis * Mathf.Max(height * Mathf.Abs(s[direction]) * 0.5f - r, 0f);
        var c = transform.TransformPoint(center);
        (a, b) = (c - w, c + w);
    }
    internal override bool Valid => true;
    internal override Vector3 Closest(Vector3 p)
    {
        Segment(out var a, out var b, out float r);
        return Toward(p, Physics.OnSegment(p, a, b), r);
    }
    public override Bounds bounds
    {
        get
        {
            Segment(out var a, out var b, out float r);
            var bb = new Bounds(a, Vector3.one * (2f * r));
            bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            return bb;
        }
    }
}

// Oriented boxes: BoxCollider, and MeshCollider by its mesh's bounds.
public abstract class BoxShapeCollider : Collider
{
    internal abstract Bounds Local { get; }
    Vector3 C => transform.TransformPoint(Local.center);
    Vector3 Half
    {
        get
        {
            var h = Vector3.Scale(Local.extents, transform.lossyScale);
            return new Vector3(Mathf.Abs(h.x), Mathf.Abs(h.y), Mathf.Abs(h.z));
        }
    }

    internal override Vector3 Closest(Vector3 p)
    {
        Vector3 c = C, e = Half;
        var rot = transform.rotation;
        var q = Quaternion.Inverse(rot) * (p - c);
        return c + rot * new Vector3(Mathf.Clamp(q.x, -e.x, e.x), Mathf.Clamp(q.y, -e.y, e.y), Mathf.Clamp(q.z, -e.z, e.z));
    }
    public override Bounds bounds
    {
        get
        {
            Vector3 c = C, e = Half;
            var rot = transform.rotation;
            var b = new Bounds(c, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                b.Encapsulate(c + rot * Vector3.Scale(e, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
            }
            return b;
        }
    }
}

public class BoxCollider : BoxShapeCollider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds Local => new Bounds(center, size);
    internal override bool Valid => true;
}

/// <summary>
/// Queries see the oriented box of the mesh's bounds here, whereas Unity tests against the mesh's
/// triangles, or its convex hull when the collider is convex.
/// </summary>
public class MeshCollider : BoxShapeCollider
{
    public Mesh sharedMesh { get; set; }
    internal override Bounds Local => sharedMesh.bounds;
    internal override bool Valid => sharedMesh;
    public override Bounds bounds => Valid ? base.bounds : new Bounds(transform.position, Vector3.zero);
}

public class Rigidbody : Component
{
    public RigidbodyConstraints constraints { get; set; }
    public Vector3 linearVelocity { get; set; }
    /// <summary>
    /// Setting position moves the transform at once here; in Unity the transform follows the body
    /// only after the next physics step.
    /// </summary>
    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }
    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }
}

public static class Physics
{
    public const int DefaultRaycastLayers = -5;
    public const int AllLayers = -1;
    public static bool queriesHitTriggers { get; set; } = true;

    internal static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        return ab.sqrMagnitude < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
    }

    // Colliders a query sees: layer in the mask, the trigger rule, enabled, shaped, on an active object.
    static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        Collider.s_all.RemoveAll(c => c.m_destroyed);
        return Collider.s_all.ToArray().Where(c => (layerMask & (1 << c.gameObject.layer)) != 0 && c.enabled
            && (triggers || !c.isTrigger) && c.Valid && c.gameObject.activeInHierarchy);
    }

    // Hits nearest first; a ray starting inside a collider does not hit it, as in Unity.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = new List<RaycastHit>();
        var d = direction.normalized;
        foreach (var c in Candidates(d == Vector3.zero ? 0 : layerMask, queryTriggerInteraction))
        {
            if (c.Cast(origin, d, maxDistance, out float t, out var n) && t <= maxDistance)
            {
                hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            }
        }
        return hits.OrderBy(h => h.distance).ToArray();
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = all.FirstOrDefault();
        return all.Length > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius).ToArray();
    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
        System.Array.Copy(found, results, Mathf.Min(found.Length, results.Length));
        return Mathf.Min(found.Length, results.Length);
    }
    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Any(c => c.Distance(position) <= radius);
    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Any(c => SegmentDistance(c, start, end) <= radius);

    // Distance from a segment to a convex shape is convex along the segment: a ternary search finds its least.
    static float SegmentDistance(Collider c, Vector3 a, Vector3 b)
    {
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 40 && hi - lo > 1e-5f; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (c.Distance(Vector3.LerpUnclamped(a, b, m1)) <= c.Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2;
            else lo = m1;
        }
        return Mathf.Min(c.Distance(Vector3.LerpUnclamped(a, b, (lo + hi) / 2f)), Mathf.Min(c.Distance(a), c.Distance(b)));
    }
}
