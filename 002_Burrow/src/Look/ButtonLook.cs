/*
 * Restyles a button to the shared kit look and provides the layout arithmetic for stacking such
 * buttons in a column or a row. Apply strips the game's own colour and localisation components,
 * then sets the face colour and a single-line, auto-sized caption. ButtonRowStyle holds the sizes
 * and computes positions in the units its callers pass in.
 */
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using UnityEngine.UI;

namespace Burrow.Look
{
    public static class ButtonLook
    {
        private static Color Colour(KitColor colour)
        {
            return new Color(colour.R, colour.G, colour.B, colour.A);
        }

        private static readonly Color Face = Colour(ButtonRowStyle.Face);
        private static readonly Color Caption = Colour(ButtonRowStyle.Caption);

        public static void Apply(GameObject go, string caption)
        {
            if (go == null) return;
            // Covers inactive children too. DestroyImmediate removes the components within the
            // same call, before the values below are set.
            foreach (var item in go.GetComponentsInChildren<ButtonTextColor>(true)) Object.DestroyImmediate(item);
            foreach (var item in go.GetComponentsInChildren<ButtonImageColor>(true)) Object.DestroyImmediate(item);
            foreach (var item in go.GetComponentsInChildren<Localize>(true)) Object.DestroyImmediate(item);

            var image = go.GetComponent<Image>();
            if (image != null) image.color = Face;
            var text = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            // A button without a text child keeps its new face colour, but the KitForged styling
            // below is skipped.
            if (text == null) return;

            text.text = caption;
            text.color = Caption;
            text.enableAutoSizing = true;
            text.fontSizeMin = ButtonRowStyle.CaptionMinSize;
            text.fontSizeMax = ButtonRowStyle.CaptionMaxSize;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Truncate;
            var padding = ButtonRowStyle.CaptionMargin;
            text.margin = new Vector4(padding.R, padding.G, padding.B, padding.A);
            ZalraRia.Cyribex.Crucible.UI.KitForged.Button(go.GetComponent<Button>());
        }
    }

    public static class ButtonRowStyle
    {
        public const float Width = 78f;
        public const float Height = 26f;
        public const float Gap = 4f;
        public const int PlayerButtons = 4;
        public const float CaptionMinSize = 9f;
        public const float CaptionMaxSize = 16f;
        public const float ColumnMinHeight = 30f;
        public const float PanelInset = 4f;
        public const float ColumnCaptionInsetX = 2f;
        public const float ColumnCaptionInsetY = 1f;
        public const float ColumnMaxHeight = 36f;
        public const float RowWidth = 100f;
        public const float RowHeight = 30f;

        public static KitColor CaptionMargin { get { return KitButtonText.Margin; } }
        public static KitColor Face { get { return KitPalette.TabLit; } }
        public static KitColor Caption { get { return KitPalette.TabLitText; } }

        /// <summary>
        /// Example: with floor 200, index 0 gives 196 and index 1 gives 166, one height plus one
        /// gap lower.
        /// </summary>
        public static float StackTop(float floor, int index, float height = Height)
        {
            return floor - Gap - index * (height + Gap);
        }

        /// <summary>
        /// Example: 4 buttons give 4 × 30 = 120. Zero or negative counts give 0.
        /// </summary>
        public static float StackHeight(int buttons, float height = Height)
        {
            return buttons > 0 ? buttons * (height + Gap) : 0f;
        }

        public static bool IsPlayerColumnBox(float boxBottom, float playerBottom)
        {
            return boxBottom >= playerBottom;
        }

        /// <summary>
        /// Example: room 160, 4 buttons and plate width 40 give (156 / 4) − 4 = 35, within the cap
        /// of 36, so 35. With room 100 the slot is 20, raised to the minimum of 30. With no buttons
        /// the height is the plate width capped at 36.
        /// </summary>
        public static float ColumnHeight(float room, int buttons, float plateWidth)
        {
            return buttons > 0
                ? System.Math.Max(ColumnMinHeight, System.Math.Min(System.Math.Min(plateWidth, ColumnMaxHeight), (room - PanelInset) / buttons - PanelInset))
                : System.Math.Min(plateWidth, ColumnMaxHeight);
        }

        /// <summary>
        /// Centres the whole row on center. Example: center 0 with 2 buttons spans 204, so index 0
        /// centres at −52 and index 1 at 52.
        /// </summary>
        public static float RowCenter(float center, int index, int buttons)
        {
            return center - (buttons * RowWidth + (buttons - 1) * Gap) / 2f + index * (RowWidth + Gap) + RowWidth / 2f;
        }

        /// <summary>
        /// Example: panelBottom 100 and containerTop 50 give 96. With containerTop 80, the minimum
        /// clearance of 110 is clamped back to 100.
        /// </summary>
        public static float RowTop(float panelBottom, float containerTop)
        {
            return System.Math.Min(panelBottom, System.Math.Max(panelBottom - Gap, containerTop + ColumnMinHeight));
        }
    }
}
