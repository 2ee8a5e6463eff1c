// Stand-in for TextMeshPro: a 3D text component that keeps its text and settings, and font assets.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public enum FontStyles { Normal, Bold, Italic }

    public class TMP_FontAsset : Object { }

    public class RectTransform
    {
        public Vector2 sizeDelta;
    }

    public class TextMeshPro : MonoBehaviour
    {
        /// <summary>
        /// A plain class holding only sizeDelta, not Unity's RectTransform.
        /// </summary>
        public RectTransform rectTransform { get; } = new RectTransform();
        public TMP_FontAsset font;
        public string text;
        public Color color;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableWordWrapping, enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
    }
}
