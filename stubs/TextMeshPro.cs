// Stand-in for TextMeshPro (TMPro): not the real package. Texts keep the values that the boards set;
// nothing is laid out or drawn, and GetPreferredValues estimates a size from length and font size.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public Material material;
        /// <summary>The font that every new text starts with.</summary>
        public static readonly TMP_FontAsset Default = new TMP_FontAsset
        {
            name = "LiberationSans SDF",
            material = MakeMaterial()
        };
        private static Material MakeMaterial()
        {
            var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
            foreach (string p in new[] { "_GlowPower", "_OutlineWidth", "_FaceDilate", "_Bevel", "_BevelWidth", "_BevelOffset", "_LightAngle", "_Ambient", "_SpecularPower", "_GlowOuter", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlaySoftness" })
                material.SetFloat(p, 0f);
            foreach (string p in new[] { "_FaceColor", "_GlowColor", "_OutlineColor", "_UnderlayColor" })
                material.SetColor(p, Color.white);
            return material;
        }
    }

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public abstract class TMP_Text : Behaviour
    {
        private Material sharedMaterial;
        public string text = "";
        public TMP_FontAsset font = TMP_FontAsset.Default;
        public Color color = Color.white;
        public FontStyles fontStyle;
        public Vector4 margin;
        public float fontSize = 36f, fontSizeMax = 72f, fontSizeMin = 18f, lineSpacing;
        public bool enableAutoSizing, richText = true;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public RectTransform rectTransform => transform as RectTransform;
        public Material fontSharedMaterial { get => sharedMaterial ?? font.material; set => sharedMaterial = value; }
        public float alpha { get => color.a; set => color.a = value; }
        public void ForceMeshUpdate() { }
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string[] lines = Regex.Replace(value ?? "", "<[^>]*>", "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.055f, lines.Length * fontSize * 0.12f);
        }
    }

    public class TextMeshPro : TMP_Text { }
}
