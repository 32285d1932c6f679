/*
 * Fades a rig by swapping each renderer between its original shared material and a transparent
 * copy made at construction, scaling the copy's colour alpha and emission by the current alpha.
 * Snap jumps to an end state, while Update steps alpha at one full fade per duration. Both then
 * apply the value to the renderers, to the rig's active state and to any SprotiGlow. The
 * transparent copies belong to this object and are released by Destroy.
 */
using UnityEngine;

namespace Sproti;

/// Fades his model in and out of sight. One <see cref="Update"/> drives both the per-material
/// transparency and the lantern glow that accompanies it.
internal class SprotiFade
{
    /// <summary>
    /// Seconds for a full fade from shown to hidden or back.
    /// </summary>
    public const float Duration = 1.5f;
    /// <summary>
    /// Standard shader _Mode value for the Fade blend mode.
    /// </summary>
    private const float FadeMode = 2f;
    /// <summary>
    /// Unity's Transparent render queue, drawn after opaque geometry.
    /// </summary>
    private const int TransparentQueue = 3000;
    private const string EmissionKeyword = "_EMISSION";
    private const string EmissionColor = "_EmissionColor";

    private readonly float m_duration;
    private readonly GameObject m_rig;
    private readonly SprotiGlow m_glow;
    private readonly Renderer[] m_renderers;
    private readonly Material[] m_opaque;
    private readonly Material[] m_transparent;
    private float m_alpha = 1f;

    public SprotiFade(Transform rig, float duration = Duration)
    {
        m_duration = duration;
        if (!rig)
        {
            // With no rig, the material arrays and m_rig stay null, so Apply and Destroy return
            // early.
            m_renderers = new Renderer[0];
            return;
        }

        m_rig = rig.gameObject;
        m_glow = rig.GetComponentInChildren<SprotiGlow>(true);
        m_renderers = rig.GetComponentsInChildren<Renderer>(true);
        m_opaque = new Material[m_renderers.Length];
        m_transparent = new Material[m_renderers.Length];
        for (var i = 0; i < m_renderers.Length; i++)
        {
            m_opaque[i] = m_renderers[i].sharedMaterial;
            m_transparent[i] = Transparent(m_opaque[i]);
        }
    }

    public float Alpha => m_alpha;

    public void Destroy()
    {
        if (m_transparent == null) return;
        foreach (var material in m_transparent) Object.Destroy(material);
    }

    /// Jumps straight to fully shown or fully hidden.
    public void Snap(bool visible)
    {
        m_alpha = visible ? 1f : 0f;
        Apply();
    }

    /// Moves one step towards fully shown or fully hidden.
    public void Update(bool visible, float dt)
    {
        var target = visible ? 1f : 0f;
        // Returns once the target is reached, so a settled fade does no work.
        if (m_alpha == target) return;
        // dt / m_duration is the step: with 1.5 s and dt 0.1 s, alpha moves about 0.067, so a full
        // fade takes 15 such steps.
        m_alpha = Mathf.MoveTowards(m_alpha, target, dt / m_duration);
        Apply();
    }

    void Apply()
    {
        if (!m_rig) return;
        // At zero alpha the whole rig is deactivated; any positive alpha shows it.
        m_rig.SetActive(m_alpha > 0f);
        if (m_glow) m_glow.Alpha = m_alpha;
        var opaque = m_alpha >= 1f;
        for (var i = 0; i < m_renderers.Length; i++)
        {
            if (opaque)
            {
                // Full alpha restores the original material, so the object renders opaque again
                // instead of alpha-blended.
                m_renderers[i].sharedMaterial = m_opaque[i];
                continue;
            }

            var material = m_transparent[i];
            var color = material.color;
            color.a = m_alpha;
            material.color = color;
            if (material.IsKeywordEnabled(EmissionKeyword))
            {
                // Emission is scaled from the original material's colour, not the copy's, so
                // successive steps do not compound the dimming.
                material.SetColor(EmissionColor, m_opaque[i].GetColor(EmissionColor) * m_alpha);
            }
            m_renderers[i].sharedMaterial = material;
        }
    }

    private static Material Transparent(Material opaque)
    {
        // Copying the opaque material keeps its textures and colours before the blend state is
        // changed.
        var material = new Material(opaque) { name = opaque.name + "_Fade" };
        material.SetFloat("_Mode", FadeMode);
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.renderQueue = TransparentQueue;
        return material;
    }
}
