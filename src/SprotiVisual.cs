/*
 * Swaps a creature's Visual node for the Sproti model from the embedded "sproti" asset bundle.
 * Replace takes the first material of the old renderers as a template, destroys the old Visual,
 * builds Visual, then Rig, then the model, and gives the model game materials copied from that
 * template. It then attaches the glow to the leaf, sets the eye node and the capsule collider, and
 * adds the puppet to the rig. When the bundle or the model is missing, the creature keeps its
 * collider, eye and glow but shows no model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace Sproti;

// Replaces a creature's vanilla visual with the model the asset bundle
// carries. The Visual node is scaled up and holds the Rig, which holds the
// model; the glowing leaf twig (Model/Sproti2_Twig/Sproti2_Leaf) anchors
// the light.
internal static class SprotiVisual
{
    private const float ModelHeight = 0.8f;
    private const float Scale = 1.68f;
    public const float Height = 1.11216f;
    public const float ColliderRadius = 0.35f;

    public const string ModelName = "Model";

    private const string BundleName = "sproti";
    private const string ModelPrefab = "Sproti2";
    private const string LeafMaterial = "Sproti2_Leaf"; // the emissive part
    private const string LeafPath = "Model/Sproti2_Twig/Sproti2_Leaf";

    public static void Replace(GameObject creature)
    {
        Transform old = creature.transform.Find("Visual");
        // The template is taken before the old Visual is destroyed; it is null when no old
        // renderer has a material. Find expects a child named Visual.
        Material body = old.GetComponentsInChildren<Renderer>(true)
            .Select(r => r.sharedMaterial).FirstOrDefault(m => m);
        UnityEngine.Object.DestroyImmediate(old.gameObject);

        foreach (Type removed in new[] { typeof(FootStep), typeof(LevelEffects) })
        {
            Component c = creature.GetComponent(removed);
            if (c) UnityEngine.Object.DestroyImmediate(c);
        }

        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(creature.transform, false);
        // Every node below is scaled by 1.68, so the eye at rig position (0, 0.5, 0.2) sits at (0,
        // 0.84, 0.336) from the creature's origin before rotation.
        visual.transform.localScale = Vector3.one * Scale;
        visual.AddComponent<Animator>();

        Transform rig = Node("Rig", visual.transform, Vector3.zero);

        GameObject prefab = LoadModel();
        if (prefab)
        {
            GameObject model = UnityEngine.Object.Instantiate(prefab, rig, false);
            // The fixed name lets LeafPath resolve from the rig.
            model.name = ModelName;
            SprotiFace.RemoveMeshes(model.transform);
            UseGameMaterials(model, body);
        }

        Transform eye = Node("Eye", rig, new Vector3(0, 0.5f, 0.2f));
        Transform leaf = rig.Find(LeafPath);
        // Without the leaf, such as when no model loaded, the glow hangs on the rig itself.
        SprotiGlow.Add(leaf ? leaf : rig);

        creature.GetComponent<Character>().m_eye = eye;

        CapsuleCollider collider = creature.GetComponent<CapsuleCollider>();
        collider.radius = ColliderRadius;
        collider.height = Height;
        // Centering the capsule at half height, 0.55608, puts its bottom at the creature's origin.
        collider.center = new Vector3(0, Height * 0.5f, 0);

        rig.gameObject.AddComponent<SprotiPuppet>();
    }

    private static GameObject LoadModel()
    {
        // Loads the bundle on every call. The textures are taken before Unload(false), which
        // releases the bundle but keeps the assets already loaded.
        AssetBundle bundle = AssetUtils.LoadAssetBundleFromResources(
            BundleName, typeof(SprotiVisual).Assembly);
        GameObject model = bundle ? bundle.LoadAsset<GameObject>(ModelPrefab) : null;
        if (bundle)
        {
            SprotiFace.LoadTextures(bundle);
            bundle.Unload(false); // instantiated objects live on
        }
        if (!model) Sproti.Log.LogError(
            "model " + ModelPrefab + " not found in asset bundle " + BundleName + "; Sproti is invisible");
        return model;
    }

    // Copies the bundle's materials onto the game's template material; the
    // leaf glows, the face body and the rest get their own emission.
    private static void UseGameMaterials(GameObject model, Material template)
    {
        if (!template)
        {
            Sproti.Log.LogWarning("no template material, model keeps the bundle's materials");
            return;
        }
        Dictionary<Material, Material> converted = new Dictionary<Material, Material>();
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            Material material = renderer.sharedMaterial;
            if (!material) continue;
            bool faceBody = renderer.name == "Sproti2_Body" && SprotiFace.DefaultGlow;

            // Shared materials are converted once; the face body gets its own.
            if (faceBody || !converted.TryGetValue(material, out Material m))
            {
                m = new Material(template)
                {
                    name = material.name,
                    shaderKeywords = new string[0],
                };
                m.mainTexture = material.mainTexture;
                m.mainTextureScale = material.mainTextureScale;
                m.mainTextureOffset = material.mainTextureOffset;
                m.color = material.color;
                m.SetFloat("_Glossiness", material.GetFloat("_Glossiness"));
                m.SetFloat("_Metallic", material.GetFloat("_Metallic"));

                if (material.name == LeafMaterial)
                {
                    SprotiGlow.MakeEmissive(m);
                }
                else if (faceBody)
                {
                    SprotiGlow.MakeFaceEmissive(m, SprotiFace.DefaultGlow);
                    renderer.sharedMaterial = m;
                    // Skipping the cache keeps the face body's material apart from every other
                    // renderer.
                    continue;
                }
                else
                {
                    SprotiGlow.MakeBodyEmissive(m);
                }
                converted.Add(material, m);
            }
            renderer.sharedMaterial = m;
        }
    }

    private static Transform Node(string name, Transform parent, Vector3 localPosition)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }
}
