// Stand-in for Unity's AssetBundle: reads the placeholder bundle's text format, one entry a line ('#' comments):
//   go <path>[ pos x y z][ rot x y z][ scale x y z][ +Component[=material] ...]   a GameObject at a '/' path
//   tex <name> <width> <height>                                                   a blank Texture2D
//   mat <name>[ <texture>]                                                        a Material
// Root GameObjects are the bundle's prefabs: active, under an inactive holder, so Instantiate gives active clones.
// Renderers get the named material (made blank if not declared) or a blank one; mesh filters, skinned renderers
// and mesh colliders a blank unit cube mesh, so bounds follow the object's scale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    static readonly HashSet<string> s_loaded = new HashSet<string>();
    readonly List<Object> m_assets = new List<Object>();
    readonly Dictionary<string, GameObject> m_objects = new Dictionary<string, GameObject>();
    GameObject m_holder;
    string m_key;

    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        var key = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(binary));
        // As in Unity, the same bundle loads again only once it is unloaded.
        if (!s_loaded.Add(key))
        {
            Debug.LogError("The AssetBundle can't be loaded because another AssetBundle with the same files is already loaded.");
            return null;
        }
        var bundle = new AssetBundle { m_key = key, name = "bundle" };
        bundle.Parse(Encoding.UTF8.GetString(binary));
        return bundle;
    }

    void Parse(string text)
    {
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToList();
        foreach (var t in lines.Where(t => t[0] == "tex")) m_assets.Add(new Texture2D(int.Parse(t[2]), int.Parse(t[3])) { name = t[1] });
        foreach (var t in lines.Where(t => t[0] == "mat")) MaterialNamed(t[1]).mainTexture = t.Length > 2 ? LoadAsset<Texture2D>(t[2]) : null;
        m_holder = new GameObject("AssetBundle holder");
        m_holder.SetActive(false);
        foreach (var t in lines.Where(t => t[0] == "go"))
        {
            var go = At(t[1]);
            for (int i = 2; i < t.Length; i++)
            {
                if (t[i] == "pos" || t[i] == "rot" || t[i] == "scale")
                {
                    var v = new Vector3(F(t[i + 1]), F(t[i + 2]), F(t[i + 3]));
                    if (t[i] == "pos") go.transform.localPosition = v;
                    else if (t[i] == "rot") go.transform.localEulerAngles = v;
                    else go.transform.localScale = v;
                    i += 3;
                }
                else if (t[i].StartsWith("+")) Add(go, t[i].Substring(1).Split('='));
            }
        }
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    Material MaterialNamed(string n)
    {
        var m = LoadAsset<Material>(n);
        if (!m) m_assets.Add(m = new Material(Shader.Find("Standard")) { name = n });
        return m;
    }

    // The object at a path, made with its parents as needed; first segments are the bundle's prefabs.
    GameObject At(string path)
    {
        if (m_objects.TryGetValue(path, out var go)) return go;
        int slash = path.LastIndexOf('/');
        go = new GameObject(path.Substring(slash + 1));
        go.transform.SetParent(slash < 0 ? m_holder.transform : At(path.Substring(0, slash)).transform, false);
        if (slash < 0) m_assets.Add(go);
        return m_objects[path] = go;
    }

    void Add(GameObject go, string[] spec)
    {
        var type = typeof(Object).Assembly.GetType("UnityEngine." + spec[0]);
        if (type == null || !typeof(Component).IsAssignableFrom(type))
        {
            Debug.LogWarning("asset bundle: unknown component " + spec[0]);
            return;
        }
        var c = go.AddComponent(type);
        if (c is Renderer r) r.sharedMaterial = MaterialNamed(spec.Length > 1 ? spec[1] : "Default-Material");
        if (!(c is MeshFilter || c is SkinnedMeshRenderer || c is MeshCollider)) return;
        var mesh = go.GetComponent<MeshFilter>()?.sharedMesh ?? Cube(go.name);
        if (c is MeshFilter mf) mf.sharedMesh = mesh;
        if (c is SkinnedMeshRenderer smr) smr.sharedMesh = mesh;
        if (c is MeshCollider mc) mc.sharedMesh = mesh;
    }

    Mesh Cube(string n)
    {
        var v = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f)).ToArray();
        var mesh = new Mesh { name = n, vertices = v };
        m_assets.Add(mesh);
        return mesh;
    }

    public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
    // Asset names match without case, as in Unity.
    public Object LoadAsset(string name, Type type)
        => m_assets.FirstOrDefault(a => a && type.IsInstanceOfType(a) && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));

    // Unload(true) also destroys what was loaded from the bundle; Unload(false) leaves it alive.
    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects)
        {
            m_assets.ForEach(DestroyImmediate);
            DestroyImmediate(m_holder);
        }
        s_loaded.Remove(m_key);
        DestroyImmediate(this);
    }
}
