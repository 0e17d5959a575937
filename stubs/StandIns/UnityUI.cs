/*
 * Stand-in for the UnityEngine.UI and TextMeshPro parts the plugin builds its chest overlay from:
 * images, buttons with click listeners and text labels. They hold their values; nothing is drawn.
 */
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum FontStyles { Normal, Bold }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 14f;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public FontStyles fontStyle;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
