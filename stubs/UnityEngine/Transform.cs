// Stand-in for Unity's Transform and RectTransform: the hierarchy with local and world placement.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    [System.NonSerialized] internal Transform m_parent;
    [System.NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;

    public Transform parent
    {
        get => m_parent;
        set => SetParent(value, true);
    }
    public int childCount => m_children.Count;
    public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    public bool IsChildOf(Transform parent) => this == parent || (m_parent != null && m_parent.IsChildOf(parent));

    // A path of child names separated by '/', each step among the direct children.
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            t = t?.m_children.FirstOrDefault(c => c.name == part);
        }
        return t;
    }

    /// <summary>
    /// Unlike Unity, re-parenting here sends no OnTransformParentChanged or
    /// OnTransformChildrenChanged messages; the only messages it can cause are the
    /// Awake/OnEnable/OnDisable that follow when activeInHierarchy changes.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (!p) p = null;
        if (p == m_parent) return;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        bool was = gameObject.activeInHierarchy;
        DetachFromParent();
        AttachTo(p);
        if (worldPositionStays)
        {
            (position, rotation) = (pos, rot);
            m_localScale = Div(scale, p == null ? Vector3.one : p.lossyScale);
        }
        if (gameObject.activeInHierarchy != was) gameObject.ActivationChanged(!was);
    }
    static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    internal void DetachFromParent()
    {
        m_parent?.m_children.Remove(this);
        m_parent = null;
    }
    // Links the hierarchy only: no placement kept, no activation messages.
    internal void AttachTo(Transform p)
    {
        m_parent = p;
        p?.m_children.Add(this);
    }

    public Vector3 localPosition
    {
        get => m_localPosition;
        set => m_localPosition = value;
    }
    public Quaternion localRotation
    {
        get => m_localRotation;
        set => m_localRotation = value.normalized;
    }
    public Vector3 localScale
    {
        get => m_localScale;
        set => m_localScale = value;
    }
    public Vector3 localEulerAngles
    {
        get => m_localRotation.eulerAngles;
        set => m_localRotation = Quaternion.Euler(value);
    }
    public Vector3 position
    {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
    }
    public Vector3 eulerAngles
    {
        get => rotation.eulerAngles;
        set => rotation = Quaternion.Euler(value);
    }
    // Unity's lossy scale: the scales up the chain multiplied, rotation's skew left out.
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) => (position, rotation) = (p, r);

    public Vector3 TransformPoint(Vector3 p) => TransformVector(p) + position;
    public Vector3 InverseTransformPoint(Vector3 p) => InverseTransformVector(p - position);
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v)
    {
        var q = m_localRotation * Vector3.Scale(m_localScale, v);
        return m_parent == null ? q : m_parent.TransformVector(q);
    }
    public Vector3 InverseTransformVector(Vector3 v)
        => Div(Quaternion.Inverse(m_localRotation) * (m_parent == null ? v : m_parent.InverseTransformVector(v)), m_localScale);

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
            return m_parent == null ? local : m_parent.localToWorldMatrix * local;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
}

public class RectTransform : Transform
{
    /// <summary>
    /// Here sizeDelta is only a stored value, unlike Unity's, which resizes the rect relative to
    /// its anchors; nothing in this stub reads it back for layout.
    /// </summary>
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
}
