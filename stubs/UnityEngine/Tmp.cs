// Stand-in for TextMesh Pro text components and font assets: they keep their state, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 4098,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset s_engineDefault;

        // The font asset TMP falls back to, created on first use.
        public static TMP_FontAsset defaultFontAsset => s_engineDefault ?? (s_engineDefault = new TMP_FontAsset { name = "LiberationSans SDF" });
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool richText = true;
    }
}
