// Stand-in for TextMeshPro (TMPro): text components, font assets and their enums. Nothing is drawn;
// preferred sizes come from the characters and the font size (each character half the size wide,
// each line 1.2 times the size high), without rich-text tags.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Center = 514, Right = 516 }

    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextOverflowModes { Overflow, Truncate = 3 }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        /// <summary>Null until a host sets it.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>The widest line and the line count; with wrapping on, lines wider than width break by characters.
        /// E.g. "ab\ncdef" at size 20: 4 × 10 = 40 wide, 2 × 24 = 48 high.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            if (richText) text = Regex.Replace(text, "<[^<>]*>", "");
            float Char = fontSize * 0.5f, W = 0;
            int Lines = 0, PerLine = enableWordWrapping && width > 0 ? Math.Max(1, (int)(width / Char)) : int.MaxValue;
            foreach (var L in text.Split('\n'))
            {
                int N = L.TrimEnd('\r').Length;
                Lines += N > PerLine ? (N + PerLine - 1) / PerLine : 1;
                W = Math.Max(W, Math.Min(N, PerLine) * Char);
            }
            return new Vector2(W, Lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
