/*
 * Builds a small floating display above an entity. It holds a text line, an icon with a halo, an
 * action arrow with its own halo, and a glow behind the text, all under one "Float" child. Show
 * moves an alpha one frame's step toward shown or hidden on each call, and calls Apply to swap the
 * content when the thought string changes. LateUpdate turns that alpha into visibility, bobbing,
 * pulsing, camera facing and per-renderer transparency. The home, arrow and text-glow sprites are
 * made once and kept in static fields that every instance shares. Halos are built from each icon's
 * pixels and cached per icon sprite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Sproti
{
  /**
   * World-space thought over an entity: text for "?" or "!", otherwise an item or state icon
   * with a halo under it, and for planting or harvesting an action arrow at the lower right;
   * all of it bobs and pulses.
   */
  internal class SprotiThought : MonoBehaviour
  {
    /// <summary>
    /// Showing None fades out the current content, and once alpha reaches zero Apply clears it.
    /// </summary>
    public const string None = "";
    public const string Think = "?";
    public const string Fear = "!";
    public const string Home = "home";                                 // ItemDrop-free state icon
    private const string PlantPrefix = "plant:";                       // plant phase, down arrow
    private const string HarvestPrefix = "harvest:";                   // harvest phase, up arrow
    private static readonly Color GlowColor = new Color(1f, 0.9f, 0.55f, 0.5f);
    private static readonly Color HomeTint = new Color(0.72f, 0.71f, 0.68f);
    private const float IconSize = 1f;                                 // square in world units
    private const float CultivatorSize = 0.8f;                         // hoe reads small next to crops
    private const float TextSize = 11f;
    private const string TitleFont = "Valheim-Norsebold";
    private static readonly Color ThinkColor = new Color(0f, 0.48f, 0.65f);
    private static readonly Color FearColor = new Color(0.85f, 0.1f, 0.05f);
    private const float TextGlowSize = 1.1f;                           // glow square, world units
    private const int TextGlowPixels = 64;
    private const float HaloPadding = 0.4f;                            // halo margin past the icon
    private const float HaloStrength = 1f;
    private const float HaloAlphaThreshold = 0.1f;
    private const float ShowTime = 0.3f;
    const float BobHeight = 0.1f;
    const float BobSpeed = 1.5f;
    const float PulseAmount = 0.06f;                                   // 6% glow swell
    const float PulseSpeed = 2f;

    private static Sprite s_textGlow, s_home, s_arrowUp, s_arrowDown;
    private static readonly Dictionary<Sprite, Sprite> s_halos = new Dictionary<Sprite, Sprite>();

    /// <summary>
    /// Plant("X") gives "plant:X"; Apply strips the prefix, looks up item X and adds the down
    /// arrow.
    /// </summary>
    public static string Plant(string prefab) => PlantPrefix + prefab;
    public static string Harvest(string prefab) => HarvestPrefix + prefab;

    /// <param name="parent">over this transform, base height</param>
    /// <param name="height">local height, so child scales cannot push it around</param>
    /// <param name="size">square side, world units</param>
    public static SprotiThought Add(Transform parent, float height, float size = IconSize)
    {
      var objectThought = new GameObject("Thought");
      objectThought.transform.SetParent(parent, false);
      // local scale stacks the parent's, so correct for it
      var parentScale = parent.lossyScale.y;
      objectThought.transform.localPosition = new Vector3(0f, height / parentScale, 0f);
      objectThought.transform.localScale = Vector3.one * (size / parentScale);
      // AddComponent runs Awake at once, so the local position must be set before this line for
      // Awake to capture it as the bob base.
      return objectThought.AddComponent<SprotiThought>();
    }

    /// <summary>
    /// Only this child is toggled active, so the component itself keeps running while the thought
    /// is hidden.
    /// </summary>
    private Transform m_float;                                         // holds everything shown
    private SpriteRenderer m_icon, m_arrow, m_arrowHalo, m_halo, m_textGlow;
    private TextMeshPro m_text;
    private bool m_textReady;
    private Vector3 m_basePosition;
    private string m_shown = string.Empty;
    private float m_alpha;                                             // 0 off, 1 shown
    /// <summary>
    /// Random offset in 0 to 10 seconds so thoughts on different entities do not bob in step.
    /// </summary>
    private float m_phase;

    void Awake()
    {
      m_basePosition = transform.localPosition;
      m_phase = UnityEngine.Random.value * 10f;

      m_float = new GameObject("Float").transform;
      m_float.SetParent(transform, false);

      m_icon = new GameObject("Icon").AddComponent<SpriteRenderer>();
      m_icon.transform.SetParent(m_float, false);
      m_icon.sortingOrder = 1;
      if (!m_icon.sharedMaterial)
      {
        Sproti.Log.LogWarning("thought: no default sprite material, icons are invisible");
      }

      m_arrow = new GameObject("ActionArrow").AddComponent<SpriteRenderer>();
      m_arrow.transform.SetParent(m_float, false);
      // Sits at the lower right and slightly toward the camera, because the transform copies the
      // camera's rotation; the halos use +0.01 to sit behind.
      m_arrow.transform.localPosition = new Vector3(0.36f, -0.2f, -0.02f);
      m_arrow.transform.localScale = Vector3.one * 0.32f;
      m_arrow.sortingOrder = 2;

      m_arrowHalo = new GameObject("ActionArrowHalo").AddComponent<SpriteRenderer>();
      m_arrowHalo.transform.SetParent(m_arrow.transform, false);
      m_arrowHalo.transform.localPosition = new Vector3(0f, 0f, 0.01f);
      m_arrowHalo.sortingOrder = 1;
      m_arrowHalo.color = GlowColor;

      m_halo = new GameObject("Halo").AddComponent<SpriteRenderer>();
      m_halo.transform.SetParent(m_icon.transform, false);
      m_halo.color = GlowColor;

      // text glow: soft light underneath the letters
      m_textGlow = new GameObject("TextGlow").AddComponent<SpriteRenderer>();
      m_textGlow.transform.SetParent(m_float, false);
      m_textGlow.transform.localPosition = new Vector3(0f, 0f, 0.01f);
      m_textGlow.sprite = TextGlow();
      // Scales the 64-pixel, 64-per-unit glow sprite so it spans TextGlowSize: 1.1 / 1 = 1.1.
      m_textGlow.transform.localScale = Vector3.one * (TextGlowSize / m_textGlow.sprite.bounds.size.x);
      m_textGlow.color = GlowColor;

      // TMP must not come up in its Start(): no font yet. Show() does once one resolves
      var textObject = new GameObject("Text");
      // Created inactive so TextMeshPro's Start does not run before a font is assigned; Apply
      // activates it only after TextReady succeeds.
      textObject.SetActive(false);
      textObject.transform.SetParent(m_float, false);
      m_text = textObject.AddComponent<TextMeshPro>();
      m_text.fontSize = TextSize;
      m_text.alignment = TextAlignmentOptions.Center;
      m_text.textWrappingMode = TextWrappingModes.NoWrap;
      m_text.rectTransform.sizeDelta = Vector2.one;                    // world units
      m_text.sortingOrder = 1;
      Apply(None);

      m_float.gameObject.SetActive(false);
    }

    public void Show(string thought)
    {
      // While "?" or "!" is shown without a font, every call reapplies it until a font is found.
      var retext = ((thought == Think) || (thought == Fear)) && !m_textReady;   // font arrived
      if ((thought != m_shown) || retext)
      {
        // None is not applied here, so the old content stays visible while it fades and is only
        // cleared when alpha reaches zero.
        if (thought != None)
        {
          Apply(thought);
        }
      }
      var target = (thought == None) ? 0f : 1f;
      // A full fade takes ShowTime seconds; at 60 frames per second each call moves alpha about
      // 0.056.
      m_alpha = Mathf.MoveTowards(m_alpha, target, Time.deltaTime / ShowTime);
      if ((m_alpha <= 0f) && (m_shown != None))
      {
        Apply(None);
      }
    }

    void LateUpdate()
    {
      var alpha = m_alpha;
      var visible = alpha > 0f;
      if (m_float.gameObject.activeSelf != visible)
      {
        m_float.gameObject.SetActive(visible);
      }
      if (!visible)
      {
        return;
      }

      // bob around the base and pulse
      var phase = Time.time + m_phase;
      // Local offset times localScale.y comes out as 0.1 times the thought's world size, so a
      // 1-unit thought bobs plus or minus 0.1 units.
      transform.localPosition = m_basePosition + Vector3.up * (Mathf.Sin(phase * BobSpeed) * BobHeight * transform.localScale.y);
      // Swell runs between 0.94 and 1.06, faster than the bob.
      var swell = 1f + Mathf.Sin(phase * PulseSpeed) * PulseAmount;
      m_halo.transform.localScale = Vector3.one * swell;
      m_arrowHalo.transform.localScale = Vector3.one * swell;
      // The glow's base scale from Awake is recomputed here with the swell folded in.
      m_textGlow.transform.localScale = Vector3.one * (swell * TextGlowSize / m_textGlow.sprite.bounds.size.x);

      // always face the player
      var camera = Utils.GetMainCamera();
      if (camera)
      {
        // Copying the camera's rotation keeps the sprites and text flat to the view.
        transform.rotation = camera.transform.rotation;
      }

      // Glows peak at GlowColor's own alpha of 0.5, scaled by the fade.
      SetAlpha(m_halo, GlowColor.a * alpha);
      SetAlpha(m_arrowHalo, GlowColor.a * alpha);
      SetAlpha(m_textGlow, GlowColor.a * alpha);
      SetAlpha(m_icon, alpha);
      SetAlpha(m_arrow, alpha);
      m_text.alpha = alpha;
    }

    private static void SetAlpha(SpriteRenderer renderer, float alpha)
    {
      var color = renderer.color;
      color.a = alpha;
      renderer.color = color;
    }

    private void Apply(string thought)
    {
      m_shown = thought;
      // Only "?" and "!" are drawn as text; every other non-empty string is treated as an icon.
      var words = (thought == Think) || (thought == Fear);
      m_text.text = words ? thought : string.Empty;
      m_text.color = (thought == Fear) ? FearColor : ThinkColor;
      // Without a font the text and its glow stay hidden, and Show retries on later calls.
      var ready = words && TextReady();
      m_text.gameObject.SetActive(ready);
      m_textGlow.gameObject.SetActive(ready);

      var planting = thought.StartsWith(PlantPrefix, StringComparison.Ordinal);
      var harvesting = thought.StartsWith(HarvestPrefix, StringComparison.Ordinal);
      var prefab = planting ? thought.Substring(PlantPrefix.Length) :
          harvesting ? thought.Substring(HarvestPrefix.Length) : thought;
      // The icon is null for text, for None, or when the item lookup fails, and a null icon hides
      // the icon, its child halo and the arrow.
      var icon = (words || (thought == None)) ? null :
          (thought == Home) ? HomeSprite() : ItemSprite(prefab);
      m_icon.sprite = icon;
      m_icon.gameObject.SetActive(icon);
      m_arrow.gameObject.SetActive(icon && (planting || harvesting));  // plant down, harvest up
      if (icon && (planting || harvesting))
      {
        m_arrow.sprite = ActionArrow(planting);
        m_arrowHalo.sprite = Halo(m_arrow.sprite);
      }
      if (!icon)
      {
        return;
      }

      // scale the larger side of the sprite to IconSize, cultivator smaller
      var size = icon.rect.size / icon.pixelsPerUnit;
      // Compared against the whole thought, so only an unprefixed "Cultivator" gets the smaller
      // size. A 64x32 sprite at 100 per unit is 0.64 wide, giving a scale of 1 / 0.64 = 1.5625.
      var height = (thought == "Cultivator") ? CultivatorSize : IconSize;
      m_icon.transform.localScale = Vector3.one * (height / Mathf.Max(size.x, size.y));
      var color = (thought == Home) ? HomeTint : Color.white;
      // Keeps the current alpha so the fade in progress is not reset.
      color.a = m_icon.color.a;
      m_icon.color = color;
      m_halo.sprite = Halo(icon);
      // Centre of the trimmed texture rect relative to the pivot, in world units; offset (8,0),
      // rect 56x64, pivot (32,32), 64 per unit gives (0.0625, 0). The halo's pivot is its centre,
      // so this lines it up with the visible pixels.
      var iconCentre = (icon.textureRectOffset + (icon.textureRect.size / 2f) - icon.pivot) / icon.pixelsPerUnit;
      m_halo.transform.localPosition = new Vector3(iconCentre.x, iconCentre.y, 0.01f);
    }

    /**
     * TMP font for the text: the title font if loaded, else the message hud's font.
     */
    private bool TextReady()
    {
      if (m_textReady)
      {
        return true;
      }
      // Searches every loaded font asset by name; this stops once m_textReady is set.
      var title = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault((f) => f.name == TitleFont);
      if (!title && MessageHud.instance && MessageHud.instance.m_messageCenterText)
      {
        title = MessageHud.instance.m_messageCenterText.font;
      }
      if (!title)
      {
        return false;
      }
      m_text.font = title;
      m_textReady = true;
      return true;
    }

    private static Sprite ItemSprite(string prefab)
    {
      // A missing ObjectDB or unknown prefab yields null, which hides the icon.
      var itemDrop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
      if (!itemDrop)
      {
        Sproti.Log.LogWarning("thought: no item " + prefab);
        return null;
      }
      return itemDrop.m_itemData.GetIcon();
    }

    private static Sprite HomeSprite() =>
        s_home ? s_home : (s_home = Sproti.LoadSprite("Sproti.state_icon_home.png", 0f));

    private static Sprite ActionArrow(bool planting) => planting ?
        s_arrowDown ? s_arrowDown : (s_arrowDown = Sproti.LoadSprite("Sproti.icon_down.png", 0f)) :
        s_arrowUp ? s_arrowUp : (s_arrowUp = Sproti.LoadSprite("Sproti.icon_up.png", 0f));

    /** soft disc, white fading to nothing: light behind the text */
    private static Sprite TextGlow()
    {
      if (s_textGlow)
      {
        return s_textGlow;
      }
      // Half is 31.5, the centre of a 64-pixel grid. Distance is scaled so the inscribed circle's
      // edge is 1, and SmoothStep clamps beyond it, so the corners are fully transparent.
      var half = (TextGlowPixels - 1f) / 2f;
      var pixels = new Color32[TextGlowPixels * TextGlowPixels];
      for (int y = 0; y < TextGlowPixels; ++y)
      {
        for (int x = 0; x < TextGlowPixels; ++x)
        {
          var distance = Mathf.Sqrt(((x - half) * (x - half)) + ((y - half) * (y - half))) / (TextGlowPixels / 2f);
          var alpha = Mathf.SmoothStep(1f, 0f, distance);     // soft out to the edge
          pixels[(y * TextGlowPixels) + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
        }
      }
      var texture = new Texture2D(TextGlowPixels, TextGlowPixels, TextureFormat.RGBA32, false)
      {
        name = "sproti_text_glow",
        wrapMode = TextureWrapMode.Clamp,
      };
      texture.SetPixels32(pixels);
      // No mipmaps, and the CPU copy is dropped once uploaded.
      texture.Apply(false, true);
      s_textGlow = Sprite.Create(texture, new Rect(0, 0, TextGlowPixels, TextGlowPixels), new Vector2(0.5f, 0.5f), TextGlowPixels);
      s_textGlow.name = texture.name;
      return s_textGlow;
    }

    /** white glow around the icon's shape, in a padded rect with the model centred */
    private static Sprite Halo(Sprite icon)
    {
      Sprite halo;
      // One halo per source sprite, kept for the life of the process.
      if (s_halos.TryGetValue(icon, out halo))
      {
        return halo;
      }
      var rect = icon.textureRect;
      var w = Mathf.RoundToInt(rect.width);
      var h = Mathf.RoundToInt(rect.height);
      // Padding is 40% of the larger side: a 64x64 icon gets pad 26 (ceil of 25.6) and a 116x116
      // canvas.
      var pad = Mathf.CeilToInt(Mathf.Max(w, h) * HaloPadding);
      var sw = w + (2 * pad);
      var sh = h + (2 * pad);
      var pixels = ReadPixels(icon.texture, rect, w, h);
      var values = new float[sw * sh];
      for (int y = 0; y < h; ++y)
      {
        for (int x = 0; x < w; ++x)
        {
          var alpha = (pixels[(y * w) + x].a) / 255f;
          // Faint fringe pixels below 0.1 alpha are zeroed so antialiasing does not widen the
          // halo.
          values[((y + pad) * sw) + x + pad] = (alpha < HaloAlphaThreshold) ? 0f : alpha;     // cut the soft fringe
        }
      }
      // Radius is half the padding, 13 in that example; two box passes per axis give a tent-shaped
      // falloff that fits inside the padding.
      var radius = Mathf.Max(1, pad / 2);
      for (int i = 0; i < 2; ++i)
      {
        Blur(values, sw, sh, radius, true);
        Blur(values, sw, sh, radius, false);
      }
      var output = new Color32[values.Length];
      for (int i = 0; i < values.Length; ++i)
      {
        output[i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(values[i] * HaloStrength) * 255f));
      }
      var image = new Texture2D(sw, sh, TextureFormat.RGBA32, false)
      {
        name = icon.name + "_halo",
        wrapMode = TextureWrapMode.Clamp,
      };
      image.SetPixels32(output);
      image.Apply(false, true);
      // Uses the icon's pixels-per-unit so the halo matches the icon's scale, and the equal
      // padding on each side makes its centred pivot match the texture rect's centre used in
      // Apply.
      halo = Sprite.Create(image, new Rect(0, 0, sw, sh), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
      halo.name = image.name;
      s_halos.Add(icon, halo);
      return halo;
    }

    private static Color32[] ReadPixels(Texture2D texture, Rect rect, int w, int h)
    {
      // icon textures need not be readable, so copy them through a render texture
      var temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
      var previous = RenderTexture.active;
      Graphics.Blit(texture, temporary);
      RenderTexture.active = temporary;
      var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
      result.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0, false);
      RenderTexture.active = previous;
      RenderTexture.ReleaseTemporary(temporary);
      var pixels = result.GetPixels32();
      // The intermediate texture only carried the pixels and is destroyed once they are copied
      // out.
      Destroy(result);
      return pixels;
    }

    /** one direction of a separable moving average */
    private static void Blur(float[] values, int width, int height, int radius, bool horizontal)
    {
      var length = horizontal ? width : height;
      var cross = horizontal ? height : width;
      // Each row or column is copied out first because values is overwritten in place while the
      // window still needs the original neighbours.
      var line = new float[length];
      for (int other = 0; other < cross; ++other)
      {
        for (int i = 0; i < length; ++i)
        {
          line[i] = values[horizontal ? ((other * width) + i) : ((i * width) + other)];
        }
        float sum = 0f;
        // The starting window covers -radius to radius around index 0, with out-of-range samples
        // counted as zero.
        for (int index = -radius; index <= radius; ++index)
        {
          sum += (index >= 0) && (index < length) ? line[index] : 0f;
        }
        for (int i = 0; i < length; ++i)
        {
          // Divides by the full window width even at the edges, so the blur fades toward the
          // border; radius 1 on [0,3,0] gives [1,1,1].
          values[horizontal ? ((other * width) + i) : ((i * width) + other)] = sum / (2 * radius + 1);
          var enter = i + radius + 1;
          var leave = i - radius;
          // Slides the window one step: adds the sample entering on the right and drops the one
          // leaving on the left.
          sum += ((enter < length) ? line[enter] : 0f) - ((leave >= 0) ? line[leave] : 0f);
        }
      }
    }
  }
}
