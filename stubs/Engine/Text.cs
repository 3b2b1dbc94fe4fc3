/*
 * Stand-in for TextMeshPro text: holds what is set; GetPreferredValues estimates the size from
 * the character count and font size.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset? font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>About half an em per character, one line high.</summary>
        public Vector2 GetPreferredValues(string text) => new(text.Length * fontSize * 0.55f, fontSize * 1.2f);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
