/*
 * Decides when Burrow hands a feature to another installed mod and reports each such step-aside.
 * It also loads Burrow's translation catalog and drives the trash button's look.
 * MultiUserChestYield maps its config, a detected plugin and a per-container MUC_Ignore flag onto
 * a SharedMode. StowRowYield detects a stow-row replacement and reports each module id at most
 * once until Shutdown. TrashCanMode switches the trash control between a bin and a hammer sprite,
 * with matching tooltip, when salvage mode, language or hammer availability changes. Text returns
 * the key itself until Initialize has loaded a catalog.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Burrow.Stow;
using UnityEngine;
using UnityEngine.UI;

namespace Burrow.Integration
{
    public static class MultiUserChestYield
    {
        /// <summary>
        /// Null before Bind and after Shutdown. ModeOf treats null as enabled.
        /// </summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        private static bool decided;
        private static ZalraRia.Burrow.StowRowSource source;

        public static void Bind(ZalraRia.Burrow.Embedded.SyncedConfig.SyncedConfiguration synced)
        {
            Enabled = synced.Bind("0. Containers", "Multi-User Chests", true,
                "Several players can use the same chest at once. A chest another player has open opens for you too, and "
                + "every change you make is applied by the client that owns the chest, so nothing is duplicated or lost "
                + "(the same as Shared Chests = Full). Off: the Shared Chests setting decides. Ignored while "
                + "MultiUserChest is installed. A container another mod marks with the MUC_Ignore flag is never shared.");
        }

        public static Core.SharedMode Mode
        {
            get { return ModeOf(false); }
        }

        /// <summary>
        /// Passes the container's MUC_Ignore flag through. Mode uses false instead.
        /// </summary>
        public static Core.SharedMode ModeFor(Container container)
        {
            return ModeOf(IsIgnored(container));
        }

        public static bool IsIgnored(Container container)
        {
            var net = container != null ? container.m_nview : null;
            // Reads false when the container has no valid net view.
            return net != null && net.IsValid() && net.GetZDO().GetBool("MUC_Ignore", false);
        }

        /// <summary>
        /// AllUsers maps to Full. SteppedAside and Ignored map to Off. Any other outcome falls back
        /// to the Shared Chests setting.
        /// </summary>
        private static Core.SharedMode ModeOf(bool ignored)
        {
            var stock = Core.CoreSettings.SharedChests.Value;
            switch (ZalraRia.Burrow.MultiUserChests.Resolve(
                Enabled == null || Enabled.Value, SteppedAside, ignored))
            {
                case ZalraRia.Burrow.MultiUserOutcome.AllUsers: return Core.SharedMode.Full;
                case ZalraRia.Burrow.MultiUserOutcome.SteppedAside:
                case ZalraRia.Burrow.MultiUserOutcome.Ignored: return Core.SharedMode.Off;
                default: return stock;
            }
        }

        /// <summary>
        /// The plugin scan is cached only once ZNet.instance exists. Before that, each read scans
        /// the plugin list again and returns that scan's answer.
        /// </summary>
        public static bool SteppedAside
        {
            get
            {
                if (decided) return source != null;
                source = Chainloader.PluginInfos != null
                    ? ZalraRia.Burrow.MultiUserChests.StepAsideMatch(Chainloader.PluginInfos.Keys)
                    : null;
                decided = ZNet.instance != null;
                return source != null;
            }
        }

        /// <summary>
        /// Clears the cache and the config binding so that a later session rescans and rebinds.
        /// </summary>
        public static void Shutdown()
        {
            decided = false;
            source = null;
            Enabled = null;
        }

        /// <summary>
        /// Runs after InventoryGui.Awake. ReportModule removes duplicates by module id, so repeated
        /// Awake calls report at most once per session.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        private static class ReportPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (SteppedAside)
                    StowRowYield.ReportModule(source, "multi_user_chests",
                        "step_aside_multi_user_chests");
            }
        }
    }
    public static class StowRowYield
    {
        private static ZalraRia.Burrow.StowRowSource source;
        private static ZalraRia.Cyribex.Crucible.CyribexTranslations catalog;
        private static bool decided;
        private static bool reported;
        /// <summary>
        /// Module ids already reported. Shutdown clears it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> reportedModules =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private const string TranslationProduct = "burrow";

        /// <summary>
        /// Loads one embedded JSON resource per supported language, skipping any resource that is
        /// not found, and registers them all as the "burrow" product.
        /// </summary>
        public static void Initialize(BepInEx.BepInPlugin metadata, BepInEx.Logging.ManualLogSource log)
        {
            var translations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var assembly = typeof(StowRowYield).Assembly;
            foreach (var language in CyribexLanguages.Supported)
                using (var stream = assembly.GetManifestResourceStream("Burrow.localization." + language + ".json"))
                    if (stream != null)
                        using (var reader = new System.IO.StreamReader(stream))
                            translations.Add(language, reader.ReadToEnd());
            catalog = CyribexTranslations.Register(metadata,
                new ProductTranslations(TranslationProduct, translations), null, log);
        }

        public static string Text(string key)
        {
            return catalog?.Text(key) ?? key;
        }

        /// <summary>
        /// Lets the catalog refresh its state. Nothing happens before Initialize.
        /// </summary>
        public static void Tick()
        {
            if (catalog != null) catalog.Update();
        }

        public static void Shutdown()
        {
            if (catalog != null) catalog.Dispose();
            catalog = null;
            decided = false;
            reported = false;
            source = null;
            reportedModules.Clear();
        }

        /// <summary>
        /// The decision is made on the first read and cached, whether or not a network session
        /// exists.
        /// </summary>
        public static bool SteppedAside
        {
            get
            {
                if (!decided)
                {
                    decided = true;
                    source = ZalraRia.Burrow.StowRowStepAside.Match(BepInEx.Bootstrap.Chainloader.PluginInfos.Keys);
                }
                return source != null;
            }
        }

        /// <summary>
        /// One-shot per session, reported through the log path without a HUD notice.
        /// </summary>
        public static void Report()
        {
            if (reported || !SteppedAside) return;
            reported = true;
            ReportModule(source, "stow_buttons",
                "step_aside_stow_buttons", false);
        }

        /// <summary>
        /// With hudNotice, CyribexStepAside shows the notice. Otherwise the report goes straight to
        /// the StepAside service and the notice text is logged instead. The product is null while
        /// no catalog is loaded.
        /// </summary>
        internal static void ReportModule(ZalraRia.Burrow.StowRowSource from, string moduleId, string textKey,
            bool hudNotice = true)
        {
            if (from == null || !reportedModules.Add(moduleId)) return;
            var sourceMod = new ZalraRia.Cyribex.Crucible.SourceMod(from.Guid, from.Name);
            var product = catalog != null ? TranslationProduct : null;
            if (hudNotice)
                CyribexStepAside.ReportModule(
                    "com.cyribex.burrow", moduleId, sourceMod, product, textKey);
            else
            {
                var report = new ModuleStepAside("com.cyribex.burrow",
                    moduleId, sourceMod, textKey);
                ZalraRia.Cyribex.Crucible.Plugin.Services.StepAside.ReportModule(report);
                Plugin.Log?.LogInfo(CyribexStepAside.ModuleNotice(report, product));
            }
        }

    }
    public static class TrashCanMode
    {
        private static GameObject control;
        private static Image icon;
        private static Sprite hammer;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first Tick after Track always redraws.
        /// </summary>
        private static int shown = -1;
        /// <summary>
        /// Time of the next hammer lookup. MaxValue means no retry is pending.
        /// </summary>
        private static float retryHammer = float.MaxValue;
        private static string language;

        public static bool Salvages
        {
            get { return StowSettings.TrashUsesSalvage != null && StowSettings.TrashUsesSalvage.Value && SalvageLink.Available; }
        }

        public static Sprite Icon
        {
            get { return Salvages && Hammer() != null ? Hammer() : StowSprites.Bin; }
        }

        /// <summary>
        /// Resets shown so the newly tracked control is drawn at once.
        /// </summary>
        public static void Track(GameObject go, Image image)
        {
            control = go;
            icon = image;
            shown = -1;
            Tick();
        }

        /// <summary>
        /// Redraws only when the salvage choice or the selected language has changed, or a pending
        /// hammer retry has come due. Otherwise it returns early.
        /// </summary>
        public static void Tick()
        {
            if (control == null || icon == null) return;
            var selectedLanguage = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
            var chosen = Salvages ? 1 : 0;
            if (chosen == shown && string.Equals(selectedLanguage, language, StringComparison.Ordinal) && Time.unscaledTime < retryHammer) return;
            var tool = chosen == 1 ? Hammer() : null;
            shown = chosen;
            // Example: salvage chosen but no hammer sprite yet at time 10.0 sets a retry for 11.0,
            // while the bin is shown meanwhile. A successful or unneeded lookup sets MaxValue.
            retryHammer = chosen == 1 && tool == null ? Time.unscaledTime + 1f : float.MaxValue;
            language = selectedLanguage;
            icon.sprite = tool != null ? tool : StowSprites.Bin;
            icon.preserveAspect = true;
            icon.color = Color.white;
            ZalraRia.Cyribex.Crucible.UI.KitTooltip.Set(control,
                StowRowYield.Text(chosen == 1 ? "trash_mode_salvage_topic" : "trash_mode_destroy_topic"),
                StowRowYield.Text(chosen == 1 ? "trash_mode_salvage_tip" : "trash_mode_destroy_tip"));
        }

        /// <summary>
        /// Only a found sprite is cached. A null result triggers another lookup on the next call,
        /// which covers an ObjectDB that is not ready yet.
        /// </summary>
        private static Sprite Hammer()
        {
            if (hammer != null) return hammer;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var sprites = item != null ? item.m_itemData.m_shared.m_icons : null;
            return hammer = sprites != null && sprites.Length > 0 ? sprites[0] : null;
        }
    }
}
