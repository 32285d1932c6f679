using System.Collections.Generic;
using UnityEngine;

namespace Sproti;

/// The lantern at the centre of his leaf, strongest after dark.
internal class SprotiGlow : MonoBehaviour
{
    /// <summary>Night emission of the body materials.</summary>
    private const float BodyEmission = 0.15f;

    /// The night emission of the face materials.
    private const float FaceEmission = 2f;

    /// Reach of the lantern glow, in metres.
    private const float Range = 4f;

    /// Seconds the glow takes to settle at night and fade out by day.
    private const float Transition = 10f;

    private static readonly Vector3 LeafCentre = new Vector3(0.12f, -0.03f, 0f);

    /// <summary>Warm cream.</summary>
    private static readonly Color GlowColor = new Color(1f, 0.97f, 0.9f);

    static readonly List<Material> s_bodyMaterials = new List<Material>();
    static readonly List<Material> s_faceMaterials = new List<Material>();

    /// <summary>
    /// Below zero means not yet set, so the first update jumps straight to day or night instead of
    /// fading.
    /// </summary>
    private static float s_night = -1f;
    private static int s_frame = -1;

    private const float DayIntensity = 0.6f;

    private const float NightIntensity = 1.8f;

    /// <summary>Strength of the leaf's own emission.</summary>
    private const float LeafEmission = 0.6f;

    public float Alpha = 1f;

    private Light m_light;

    public static void Add(Transform leaf)
    {
        var glow = new GameObject("Glow");
        glow.transform.SetParent(leaf, false);
        glow.transform.localPosition = LeafCentre;
        var light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = GlowColor;
        light.range = Range;
        light.intensity = DayIntensity;
        light.shadows = LightShadows.None;
        glow.AddComponent<SprotiGlow>();
    }

    public static void MakeEmissive(Material material)
    {
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_EmissionMap", material.mainTexture);
        material.SetColor("_EmissionColor", GlowColor * LeafEmission);
    }

    public static void MakeBodyEmissive(Material material)
    {
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_EmissionMap", material.mainTexture);
        // Starts black; UpdateNight sets the night emission for every registered body material.
        material.SetColor("_EmissionColor", Color.black);
        s_bodyMaterials.Add(material);
    }

    public static void MakeFaceEmissive(Material material, Texture emissionMap)
    {
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_EmissionMap", emissionMap);
        material.SetColor("_EmissionColor", Color.black);
        s_faceMaterials.Add(material);
    }

    private void Awake()
    {
        m_light = GetComponent<Light>();
    }

    private void Update()
    {
        UpdateNight();
        // E.g. halfway to night gives 1.2, then scaled by the fade, so a hidden model casts no
        // light.
        m_light.intensity = Mathf.Lerp(DayIntensity, NightIntensity, s_night) * Alpha;
    }

    /// <summary>Drives the glow of every Sproti from one place, once per frame.</summary>
    private static void UpdateNight()
    {
        // Shared across all instances: only the first Update in a frame advances the state and
        // recolours the materials.
        if (s_frame == Time.frameCount) return;
        s_frame = Time.frameCount;
        var target = EnvMan.IsNight() ? 1f : 0f;
        // A full change takes Transition seconds, e.g. 0.1 per second from day to night.
        s_night = s_night < 0f ? target : Mathf.MoveTowards(s_night, target, Time.deltaTime / Transition);
        // At full night, body emission is GlowColor × 0.15 and face emission GlowColor × 2.
        var emission = GlowColor * (BodyEmission * s_night);
        foreach (var material in s_bodyMaterials) material.SetColor("_EmissionColor", emission);
        var face = GlowColor * (FaceEmission * s_night);
        foreach (var material in s_faceMaterials) material.SetColor("_EmissionColor", face);
    }
}
