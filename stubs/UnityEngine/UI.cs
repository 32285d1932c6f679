// Stand-in for Unity's side namespaces: UnityEngine.Rendering's enums, UnityEngine.UI and TextMesh Pro (TMPro) as data:
// text, font, colour, layout values.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Setting text, size, font or alignment here only stores the value; TextMesh Pro would
        /// also rebuild the text mesh and its layout sizes.
        /// </summary>
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }
    }

    // The world-space text draws through a mesh renderer, whose sorting order it forwards.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder
        {
            get => GetComponent<MeshRenderer>().sortingOrder;
            set => GetComponent<MeshRenderer>().sortingOrder = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
