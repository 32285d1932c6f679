// Stand-in for Valheim's helpers and effects: Utils, the string hash (StringExtensionMethods), GlobalKeys,
// EffectList, ZSFX (sounds: their volume and pitch, no audio) and CamShaker.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    // "Beech_Sapling(Clone)" and "Beech_Sapling (1)" are "Beech_Sapling".
    public static string GetPrefabName(string name)
    {
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static Camera GetMainCamera() => GameCamera.instance ? GameCamera.instance.m_camera : null;
}

public static class StringExtensionMethods
{
    // A hash that is the same in every run (string.GetHashCode is not): FNV-1a over the characters.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost
}

// Effects made together: each enabled prefab instantiated at the point.
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || !effect.m_prefab || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale)
            {
                go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            }
            if (effect.m_attach && baseParent)
            {
                go.transform.SetParent(baseParent, true);
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}

// A sound; it plays nothing, keeps its volume and pitch and removes itself after m_lifetime.
public class ZSFX : MonoBehaviour
{
    public float m_lifetime = 2f;
    private float m_volumeModifier = 1f;
    private float m_pitchModifier = 1f;
    private float m_age;

    private void Update()
    {
        if ((m_age += Time.deltaTime) >= m_lifetime)
        {
            Object.Destroy(gameObject);
        }
    }

    public void SetVolumeModifier(float volume) => m_volumeModifier = volume;
    public float GetVolumeModifier() => m_volumeModifier;
    public void SetPitchModifier(float pitch) => m_pitchModifier = pitch;
    public float GetPitchModifier() => m_pitchModifier;
}

public class CamShaker : MonoBehaviour
{
}
