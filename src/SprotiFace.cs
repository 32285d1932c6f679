/*
 * Drives the face for four expressions. LoadTextures fills static wood and glow texture arrays
 * from an asset bundle, and each instance poses the rig's SprotiPuppet and swaps the body
 * renderer's textures through a MaterialPropertyBlock. LoadTextures must run before Set; otherwise
 * Set finds null textures and only poses the puppet. RemoveMeshes deletes direct children whose
 * names start with the eye or mouth prefixes.
 */
using System.Linq;
using UnityEngine;

namespace Sproti;

/// <summary>The face texture and pose shown for each expression.</summary>
internal class SprotiFace
{
    public enum Expression { Working, Fleeing, Judging, Idling }
    public enum Style { Valheim, HD }

    /// <summary>
    /// Order must match the enum, because the pose tables are read by position here while the
    /// texture arrays use (int)Expression; for example, Judging is index 2, giving arm lift -45,
    /// tilt -20 and roll -25.
    /// </summary>
    static readonly Expression[] All = { Expression.Working, Expression.Fleeing, Expression.Judging, Expression.Idling };
    // How far the arms are raised per expression.
    static readonly float[] ArmLifts = { -10, 30, -45, 20 };
    // How far the leaves tilt per expression.
    static readonly float[] LeafTilts = { 0, 0, -20, 0 };
    // How far the leaves roll per expression.
    static readonly float[] LeafRolls = { 0, 0, -25, 25 };
    static readonly string[] MeshPrefixes = { "Sproti2_Eye_", "Sproti2_Mouth_" };

    public const string BodyPart = "Sproti2_Body";
    const string TexturePrefix = "Sproti2_Wood_";
    const string GlowPrefix = "Sproti2_Glow_";
    /// <summary>
    /// One slot per expression, indexed by (int)Expression; a slot stays null when the bundle lacks
    /// that asset.
    /// </summary>
    static readonly Texture2D[] s_textures = new Texture2D[All.Length];
    static readonly Texture2D[] s_glows = new Texture2D[All.Length];

    /// <summary>
    /// The Working glow, since Working is slot 0.
    /// </summary>
    public static Texture2D DefaultGlow => s_glows[0];

    readonly SprotiPuppet m_puppet;
    readonly Renderer m_body;
    readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();
    /// <summary>
    /// Null until the first Set, so the first call always applies.
    /// </summary>
    Expression? m_current;

    public SprotiFace(Transform rig)
    {
        m_puppet = rig ? rig.GetComponent<SprotiPuppet>() : null;
        var body = rig ? rig.Find("Model/" + BodyPart) : null;
        m_body = body ? body.GetComponent<Renderer>() : null;
    }

    public static void LoadTextures(AssetBundle bundle)
    {
        // The face style setting chooses the assets with an "_HD" suffix, such as
        // Sproti2_Wood_Judging_HD, or the plain ones.
        var hd = Sproti.FaceStyle.Value == Style.HD ? "_HD" : "";
        foreach (var expression in All)
        {
            var texture = bundle.LoadAsset<Texture2D>(TexturePrefix + expression + hd);
            if (!texture) Sproti.Log.LogWarning($"face texture {TexturePrefix}{expression}{hd} not found in asset bundle");
            s_textures[(int)expression] = texture;
            var glow = bundle.LoadAsset<Texture2D>(GlowPrefix + expression + hd);
            if (!glow) Sproti.Log.LogWarning($"glow texture {GlowPrefix}{expression}{hd} not found in asset bundle");
            s_glows[(int)expression] = glow;
        }
    }

    public static void RemoveMeshes(Transform model)
    {
        // ToList snapshots the children first, because destroying them while enumerating the
        // transform would change the sequence being walked.
        foreach (var part in model.Cast<Transform>().ToList())
        {
            if (MeshPrefixes.Any(prefix => part.name.StartsWith(prefix)))
            {
                Object.DestroyImmediate(part.gameObject);
            }
        }
    }

    public void Set(Expression expression)
    {
        // A repeated call with the same expression returns early, so calling this every frame
        // costs almost nothing.
        if (m_current == expression) return;
        m_current = expression;
        if (m_puppet)
        {
            var i = System.Array.IndexOf(All, expression);
            m_puppet.ArmLift = ArmLifts[i];
            m_puppet.LeafTilt = LeafTilts[i];
            m_puppet.LeafRoll = LeafRolls[i];
            m_puppet.ArmForward = expression == Expression.Working ? 45f : 0f;
            m_puppet.Scared = expression == Expression.Fleeing;
        }

        var texture = s_textures[(int)expression];
        var glow = s_glows[(int)expression];
        // Without a body renderer or a texture for this expression, only the pose changes.
        if (!(m_body && texture)) return;
        // Reads the existing block first, so other overrides already on the renderer are kept.
        m_body.GetPropertyBlock(m_block);
        // A property block overrides the material wholesale, so emission must name the map itself.
        m_block.SetTexture("_MainTex", texture);
        // Falls back to the wood texture when no glow map was loaded.
        m_block.SetTexture("_EmissionMap", glow ? glow : texture);
        m_body.SetPropertyBlock(m_block);
    }
}
