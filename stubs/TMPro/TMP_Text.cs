// Stand-in for TextMeshPro's text (TMPro.TMP_Text, TextMeshProUGUI, TMP_FontAsset and the text
// settings enums): data holders, no text is shaped or drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, TopLeft }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis }

    [System.Flags]
    public enum FontStyles { Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool richText;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public float lineSpacing;
        public float paragraphSpacing;

        // The older switch for the same setting as textWrappingMode.
        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
