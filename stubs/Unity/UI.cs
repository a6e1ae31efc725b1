/*
 * Stand-in for Unity UI's RawImage and TextMeshPro's text components: plain holders of what the
 * plug-in sets, which the start reads back to show the screen.
 */
using UnityEngine;

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture;
        public bool raycastTarget = true;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font;
        public string text = "";
        public Color color = new Color(1f, 1f, 1f);
        public bool raycastTarget = true;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public bool enableAutoSizing;
        public TextOverflowModes overflowMode;
        public float fontSize = 36f, fontSizeMin, fontSizeMax;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
