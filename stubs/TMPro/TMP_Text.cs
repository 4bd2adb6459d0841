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
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }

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
