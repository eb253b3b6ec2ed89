// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): the components Burrow sets up and
// reads. Nothing is drawn; the values are held for whoever reads them.
using System;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }
    public sealed class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
    /// <summary>
    /// Empty in this stub, unlike Unity's Button, which has an onClick event and reacts to clicks.
    /// </summary>
    public sealed class Button : Behaviour { }
    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true, blocksRaycasts = true;
        public float alpha = 1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, TopLeft, Top, MidlineLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 16f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public UnityEngine.Vector4 margin;
        public UnityEngine.RectTransform rectTransform => transform as UnityEngine.RectTransform;
    }
    public sealed class TextMeshProUGUI : TMP_Text { }
}
