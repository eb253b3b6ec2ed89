/*
 * Keeps a read-only HUD panel up to date with the contents of the container the player is hovering
 * over, and rebuilds it only when something it shows has changed. Each Tick reads the toggle key
 * and picks a target through Target. It then creates the panel under the HUD root through Ensure
 * if needed, and compares a text Signature of the container and the preview settings with the one
 * stored at the last Build. A different container or a changed signature makes Build destroy the
 * old row objects and lay out new ones from ChestPreviewRules. In every case the panel is then
 * shown and placed.
 */
using System.Collections.Generic;
using System.Text;

using BepInEx.Configuration;

using Burrow.Core;
using Burrow.Integration;

using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

namespace Burrow.Capacity;

/// The panel that shows what is inside the container the player is looking at: item icons,
/// names, quality and counts, plus the used slots and the capacity beside the chest's name.
/// A panel only: no input, nothing taken or moved. The icons and names follow the game language
/// unchanged.
public static class ChestPreview
{
    static readonly Color TitleColour = new Color(0.96862745f, 0.8980392f, 0.6745098f);
    static readonly Color RowColour = new Color(0.96862745f, 0.95686275f, 0.84313726f);

    static RectTransform? panel;
    static Image? background;
    static CanvasGroup? group;
    static TMP_Text? title;
    static TMP_Text? more;
    /// <summary>
    /// Every row GameObject from the last Build, kept so the next Build can destroy them; title and
    /// more survive rebuilds and are only re-laid out.
    /// </summary>
    static readonly List<GameObject> rowObjects = new List<GameObject>();
    /// <summary>
    /// The Signature the current rows were built from. Signature always writes at least the
    /// instance ID, so resetting this to empty makes the next Tick rebuild.
    /// </summary>
    static string signature = "";

    /// The container the panel last built for, and whether the panel is up.
    public static Container? Shown { get; private set; }
    /// <summary>
    /// False after Hide, because Hide clears Shown even though the panel object still exists.
    /// </summary>
    public static bool Visible => panel != null && panel.gameObject.activeSelf && Shown != null;

    /// The text of each visible row.
    public static readonly List<string> Lines = new List<string>();
    /// <summary>
    /// These describe the last Build: rows that got an icon, entries the rules left out, and
    /// columns used.
    /// </summary>
    public static int Icons { get; private set; }
    public static int Hidden { get; private set; }
    public static int ColumnCount { get; private set; }
    public static string TitleText => title != null ? title.text : "";

    /// <summary>
    /// True only for the exact container on screen; a null container returns false before Visible
    /// is read.
    /// </summary>
    public static bool Shows(Container container) => container != null && Visible && Shown == container;

    public static void Initialize()
    {
        // Switching the preview on or off forces a rebuild.
        PreviewSettings.Enabled.SettingChanged += (_, _) => signature = "";
    }

    /// The panel only lives in the HUD's tree; the game drops it with the world.
    public static void Shutdown()
    {
        // Hide clears Shown along with deactivating the panel.
        Hide();
        if (panel != null)
            Object.Destroy(panel.gameObject);
        // With panel nulled, Ensure builds a fresh one on a later Tick.
        panel = null;
    }

    // Toggling, and the HUD line that confirms it.
    static string StateText() => StowRowYield.Text(PreviewSettings.Enabled.Value ? "chest_preview_on" : "chest_preview_off");

    public static void Toggle()
    {
        // Changing Enabled fires the SettingChanged handler from Initialize, which clears
        // signature.
        PreviewSettings.Enabled.Value = !PreviewSettings.Enabled.Value;
        Messages.TopLeft(StateText());
    }

    public static void Tick()
    {
        // The key is read before the target check, so the preview can be switched back on while it
        // shows nothing.
        if (Keys.Pressed(PreviewSettings.ToggleKey))
            Toggle();

        var container = Target();
        if (container == null)
        {
            // Since Hide clears Shown, looking away and back at the same chest counts as a new
            // container and rebuilds.
            Hide();
            return;
        }

        // Ensure fails while the HUD root is missing, so the whole tick is skipped.
        if (!Ensure())
            return;

        var now = Signature(container);
        if (container != Shown || now != signature)
            Build(container, now);

        // Activation and Place run every tick, so position and Alpha changes apply without a
        // rebuild; those settings are not part of Signature.
        panel!.gameObject.SetActive(true);
        Place();
    }

    // What the player is looking at, if it may be shown: nothing while a menu, the map or text
    // input is open, and only containers the player may see.
    static Container? Target()
    {
        var player = Player.m_localPlayer;
        if (!PreviewSettings.Enabled.Value || player == null || Hud.instance == null || Hud.IsUserHidden())
            return null;

        if (InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Keys.TextInputActive
            || StoreGui.IsVisible() || TextViewer.IsShowingIntro())
            return null;

        var hover = player.GetHoverObject();
        var container = hover != null ? hover.GetComponentInParent<Container>() : null;
        // GetComponentInParent also finds a Container on an ancestor of the hovered object.
        if (container == null || !HoverText.CanSee(container))
            return null;

        var inventory = container.GetInventory();
        if (inventory == null || !ChestPreviewRules.ShowsChest(inventory.NrOfItems(), PreviewSettings.HideEmpty.Value))
            return null;

        return container;
    }

    static bool Ensure()
    {
        if (panel != null)
            return true;

        // The panel hangs under the HUD root, so it hides and shows with the HUD.
        var parent = Hud.instance != null && Hud.instance.m_rootObject != null ? Hud.instance.m_rootObject.transform : null;
        if (parent == null)
            return false;

        var root = new GameObject("Burrow_ChestPreview", typeof(RectTransform), typeof(Image));
        panel = (RectTransform)root.transform;
        panel.SetParent(parent, false);
        // The 120 height is temporary; Build sets the real size.
        panel.sizeDelta = new Vector2(PreviewSettings.ColumnWidth.Value, 120);

        background = root.GetComponent<Image>();
        background.sprite = null;
        // Both the Image and the CanvasGroup are set not to take raycasts, so the panel never
        // catches clicks.
        background.raycastTarget = false;
        group = root.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;

        title = KitCanvas.Text(panel, "Title", "", TitleSize, TitleColour, TextAlignmentOptions.Center);
        more = KitCanvas.Text(panel, "More", "", 16, KitUnity.Colour(KitPalette.TabDimText), TextAlignmentOptions.Left);

        // Created inactive; Tick activates it only after the first Build.
        panel.gameObject.SetActive(false);
        return true;
    }

    static void Hide()
    {
        Shown = null;
        if (panel != null && panel.gameObject.activeSelf)
            panel.gameObject.SetActive(false);
    }

    // Changes when the container, its size or its contents change, so an item arriving
    // rebuilds the rows.
    static string Signature(Container container)
    {
        var inventory = container.GetInventory();
        var sb = new StringBuilder();
        // The separators keep neighbouring fields from running together, so different contents
        // cannot produce the same text.
        sb.Append(container.GetInstanceID()).Append('|').Append(inventory.GetWidth()).Append('x').Append(inventory.GetHeight()).Append('|');
        foreach (var item in inventory.GetAllItems())
            sb.Append(item.m_shared.m_name).Append(':').Append(item.m_stack).Append(':').Append(item.m_quality).Append(':')
              .Append(item.m_variant).Append(';');

        // The panel's own settings: a slider drag or a reload rebuilds too.
        sb.Append('|').Append(PreviewSettings.SortBy.Value).Append(PreviewSettings.SortDescending.Value).Append(PreviewSettings.CombineStacks.Value)
          .Append(PreviewSettings.Columns.Value).Append(PreviewSettings.MaxEntries.Value).Append(PreviewSettings.ShowItemIcons.Value)
          .Append(PreviewSettings.ShowQuality.Value).Append(PreviewSettings.ColumnWidth.Value).Append(PreviewSettings.CapacityFormat.Value)
          .Append(PreviewSettings.BackgroundAlpha.Value)
          .Append(Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "");
        return sb.ToString();
    }

    static void Build(Container container, string now)
    {
        Shown = container;
        signature = now;

        // Rows are destroyed and Lines and Icons reset first, so the counters describe only this
        // build.
        foreach (var o in rowObjects) Object.Destroy(o);
        rowObjects.Clear();
        Lines.Clear();
        Icons = 0;

        // The rows, one entry per stack, handed to the rules that merge, sort and cut them.
        var inventory = container.GetInventory();
        var items = new List<PreviewItem>();
        foreach (var item in inventory.GetAllItems())
        {
            if (item == null || item.m_shared == null) continue;
            // The drop prefab name is used when there is one, otherwise the unlocalized shared
            // name.
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            // Tag keeps the game item so AddRow can fetch its icon.
            items.Add(new PreviewItem(Language.Localize(item.m_shared.m_name), prefab,
                item.m_quality, item.m_variant, item.m_stack, item.m_shared.m_value, item.m_shared.m_weight) { Tag = item });
        }

        var rows = ChestPreviewRules.Rows(items, PreviewSettings.CombineStacks.Value, PreviewSettings.SortBy.Value,
                                          PreviewSettings.SortDescending.Value, PreviewSettings.MaxEntries.Value, out var hidden);
        Hidden = hidden;

        // The columns, each as tall as the longest.
        var counts = ChestPreviewRules.Columns(rows.Count, PreviewSettings.Columns.Value);
        ColumnCount = counts.Length;
        var width = PreviewSettings.ColumnWidth.Value;
        var tallest = 0;
        foreach (var count in counts) tallest = Mathf.Max(tallest, count);
        // Example: with tallest 5 and hidden items, 8 + 32 + 8 + 5×25 + 25 = 198; the last term
        // adds a row for the empty message when there are no rows.
        var height = Pad + TitleHeight + Pad + tallest * RowHeight + (hidden > 0 ? RowHeight : 0) + (rows.Count == 0 ? RowHeight : 0);
        // The extra 16 is Pad on both sides of the columns.
        panel!.sizeDelta = new Vector2(width * counts.Length + 16, height);

        // The title: the chest's name, then the capacity beside it.
        var name = Language.Localize(container.m_name);
        var capacity = ChestPreviewRules.Capacity(inventory.NrOfItems(), inventory.GetWidth() * inventory.GetHeight(),
                                                PreviewSettings.CapacityFormat.Value);
        // Without a capacity string the title is just the chest name.
        title!.text = capacity.Length > 0 ? $"{name}  {capacity}" : name;
        Rect(title.rectTransform, Pad, Pad, width * counts.Length, TitleHeight);

        var row = 0;
        for (var column = 0; column < counts.Length; column++)
        for (var i = 0; i < counts[column]; i++)
        {
            // Rows fill column by column: the first counts[0] rows go down the first column, then
            // the next. Rows start at 40, Pad plus TitleHeight, right under the title.
            AddRow(rows[row], Pad + column * width, 40 + i * RowHeight, width);
            row++;
        }

        // One line under the tallest column shows either the hidden count or the empty-chest text.
        // Otherwise it is blank.
        more!.text = hidden > 0 ? $"+ {hidden} {Language.Localize("$burrow_more")}"
                  : rows.Count == 0 ? Language.Localize("$piece_container_empty") : "";
        Rect(more.rectTransform, Pad, 40 + tallest * RowHeight, width * counts.Length, RowHeight);

        // Background transparency comes from BackgroundAlpha, separate from the group alpha set in
        // Place.
        background!.color = new Color(0, 0, 0, PreviewSettings.BackgroundAlpha.Value);
    }

    const float RowHeight = 25;
    const float Pad = 8;
    const float TitleHeight = 32;
    const float IconSize = 21;
    const float IconGap = 6;
    const float RowText = 16;
    const float TitleSize = 18;

    static void AddRow(PreviewRow row, float x, float y, float width)
    {
        var go = new GameObject("Row", typeof(RectTransform));
        go.transform.SetParent(panel, false);
        rowObjects.Add(go);
        Rect((RectTransform)go.transform, x, y, width, RowHeight);

        var indent = 0f;
        // An icon is added only when the setting is on, the first stack in the row carries game
        // item data, and that item has a sprite.
        if (PreviewSettings.ShowItemIcons.Value && row.First.Tag is ItemDrop.ItemData item && item.GetIcon() is Sprite icon && icon != null)
        {
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(go.transform, false);
            var image = iconGo.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            Rect((RectTransform)iconGo.transform, 0, 2, IconSize, IconSize);
            // Labels shift right by 21 + 6 = 27 units when an icon is present.
            indent = IconSize + IconGap;
            Icons++;
        }

        var text = Language.Localize(ChestPreviewRules.Label(row.Name, row.Quality, row.Count, PreviewSettings.ShowQuality.Value));
        var label = KitCanvas.Text(go.transform, "Label", text, RowText, RowColour, TextAlignmentOptions.Left);
        // The label takes the rest of the row minus a 4-unit margin, and Fit adjusts it to that
        // box.
        Rect(label.rectTransform, indent, 0, width - indent - 4, RowHeight);
        KitCanvas.Fit(label);
        // Lines holds the localized label text exactly as drawn.
        Lines.Add(text);
    }

    static void Rect(RectTransform rect, float x, float y, float width, float height)
    {
        // Anchor and pivot both sit at the parent's top-left, so y grows downward and is negated
        // here.
        rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
        rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    static void Place()
    {
        // Positioning needs a RectTransform parent. Otherwise the panel stays where it is.
        if (panel!.parent is not RectTransform)
            return;
        // The position settings are fractions of the parent. With a left-middle pivot, the panel's
        // left edge sits at X and its vertical centre at Y.
        panel.anchorMin = panel.anchorMax = new Vector2(PreviewSettings.PositionX.Value, PreviewSettings.PositionY.Value);
        panel.pivot = new Vector2(0, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        if (group != null) group.alpha = PreviewSettings.Alpha.Value;
    }
}
