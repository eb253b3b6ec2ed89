// Stand-in for the Crucible UI kit (ZalraRia.Cyribex.Crucible colours, ZalraRia.Cyribex.Crucible.UI):
// palette colours, text objects, tooltips, button look and notices. Nothing is drawn; notices are
// printed to stdout.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible
{
    public readonly struct KitColor
    {
        public readonly float R, G, B, A;
        public KitColor(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public static class KitPalette
    {
        public static KitColor TabLit => new KitColor(0.72f, 0.52f, 0.24f, 1f);
        public static KitColor TabLitText => new KitColor(1f, 0.95f, 0.84f, 1f);
        public static KitColor TabDimText => new KitColor(0.7f, 0.67f, 0.6f, 1f);
    }

    public static class KitButtonText
    {
        /// <summary>Caption padding: left, top, right, bottom.</summary>
        public static KitColor Margin => new KitColor(4f, 1f, 4f, 1f);
    }
}

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class CrucibleUiPlugin
    {
        /// <summary>Whether the UI plug-in runs; the host may turn it off.</summary>
        public static bool Active { get; set; } = true;
    }

    public static class KitUnity
    {
        public static Color Colour(KitColor colour) => new Color(colour.R, colour.G, colour.B, colour.A);
    }

    public static class KitCanvas
    {
        /// <summary>A text child named <paramref name="name"/> under <paramref name="parent"/>.</summary>
        public static TMP_Text Text(Transform parent, string name, string text, float size, Color colour, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = alignment;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Keeps the text on one line inside its rect, shrinking it to at most half size.</summary>
        public static void Fit(TMP_Text label)
        {
            label.enableAutoSizing = true;
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = label.fontSize / 2f;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    /// <summary>The tooltip a control shows on hover.</summary>
    public sealed class KitTooltip : Behaviour
    {
        public string Topic, Text;
        public static void Set(GameObject control, string topic, string text)
        {
            var tip = control.GetComponent<KitTooltip>() ?? control.AddComponent<KitTooltip>();
            tip.Topic = topic;
            tip.Text = text;
        }
    }

    public static class KitForged
    {
        /// <summary>Gives a button the kit's face and caption colours.</summary>
        public static void Button(Button button)
        {
            if (button == null) return;
            var face = button.GetComponent<Image>();
            if (face != null) face.color = KitUnity.Colour(KitPalette.TabLit);
            var caption = button.GetComponentInChildren<TMP_Text>(true);
            if (caption != null) caption.color = KitUnity.Colour(KitPalette.TabLitText);
        }
    }

    public enum KitNoticeKind { Status, Result }

    public sealed class KitNotice
    {
        public string Text { get; }
        public KitNoticeKind Kind { get; }
        public KitNotice(string text, KitNoticeKind kind) { Text = text; Kind = kind; }
    }

    public static class KitNotices
    {
        public static void Show(ProductRegistration product, KitNotice notice) =>
            Console.WriteLine($"[{product.Metadata.Name}] {notice.Kind}: {notice.Text}");
    }
}
