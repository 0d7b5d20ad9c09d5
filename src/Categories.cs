/*
 * Adds a category side panel to the store screen for traders that carry a MerchantBody, and sorts
 * and filters their stock by category. The FillList prefix reads the private trader field and
 * either builds or shows the panel, or hides it and resets the shared state. The GetAvailableItems
 * postfix sorts the merchant's items and, while the store is open for that trader, keeps only the
 * selected category. Clicking a category stores it in static state and calls FillList again
 * through reflection, so both patches run again. The panel, buttons and selection are static,
 * built once and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TravelingMerchant;

internal static class MerchantCategories
{
    /// <summary>
    /// Checks run in order and the first match wins, so a name that matches no rule lands in
    /// "Meat"; for example "TrollHide" gives "Hides" and an unknown name gives "Meat". "All" is
    /// never returned.
    /// </summary>
    internal static string Category(string name) =>
        MerchantEconomy.IsGear(name) ? "Gear" : MerchantEconomy.WoodBundle(name) ? "Wood" :
        MerchantEconomy.IsSeed(name) ? "Seeds" : MerchantEconomy.IsHide(name) ? "Hides" :
        MerchantEconomy.IsRefinedMetal(name) || MerchantEconomy.IsOre(name) ? "Ores" : "Meat";

    /// <summary>
    /// The order sets the sort order in Filter through Array.IndexOf and the button order in
    /// Ensure; buttons[i] always belongs to Names[i], which the interactable updates rely on.
    /// </summary>
    internal static readonly string[] Names =
        { "All", "Wood", "Seeds", "Hides", "Ores", "Meat", "Gear" };
    private static readonly FieldInfo TraderField = AccessTools.Field(typeof(StoreGui), "m_trader");
    private static GameObject panel;
    /// <summary>
    /// Goes back to "All" whenever a different merchant or a non-merchant trader is opened.
    /// </summary>
    private static string selected = "All";
    /// <summary>
    /// The merchant the panel currently serves; Filter narrows the list only for this trader.
    /// </summary>
    private static Trader current;
    private static Button musicButton;
    private static Button voiceButton;
    private static readonly List<Button> buttons = new();

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
    private static class Menu
    {
        /// <summary>
        /// Runs before the list is filled, so the selection and panel state are settled before the
        /// GetAvailableItems postfix reads them.
        /// </summary>
        private static void Prefix(StoreGui __instance)
        {
            Trader trader = TraderField.GetValue(__instance) as Trader;
            if (trader && trader.GetComponent<MerchantBody>()) Ensure(__instance, trader);
            else
            {
                // For any other trader, hide the panel and clear the state so no category filter
                // carries over.
                if (panel) panel.SetActive(false);
                current = null;
                selected = "All";
            }
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    private static class Filter
    {
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            if (!__instance.GetComponent<MerchantBody>()) return;
            // Sorts on every call, whatever the selection: by category index, then by localized
            // display name ignoring case, then by stack size ascending.
            __result = __result.OrderBy(i => Array.IndexOf(Names, Category(i.m_prefab.name)))
                .ThenBy(i => Localization.instance.Localize(i.m_prefab.m_itemData.m_shared.m_name),
                    StringComparer.OrdinalIgnoreCase).ThenBy(i => i.m_stack).ToList();
            // Filtering needs this exact trader, a non-"All" choice and an open store, so calls
            // made while the store is closed get the full sorted list.
            if (current == __instance && selected != "All" && StoreGui.instance &&
                StoreGui.instance.m_rootPanel.activeInHierarchy)
                __result = __result.Where(i => Category(i.m_prefab.name) == selected).ToList();
        }
    }

    /// <summary>
    /// Ignores unknown category names. Calling FillList again runs Prefix, which disables the
    /// chosen button, and then Filter, which narrows the list.
    /// </summary>
    internal static void Select(StoreGui gui, string category)
    {
        if (!Names.Contains(category)) return;
        selected = category;
        AccessTools.Method(typeof(StoreGui), "FillList").Invoke(gui, null);
    }

    private static void Ensure(StoreGui gui, Trader trader)
    {
        // Switching to another merchant starts again at "All".
        if (current != trader)
        {
            current = trader;
            selected = "All";
        }
        // The panel already exists: show it, refresh the audio labels and disable only the button
        // of the current category so it reads as selected.
        if (panel) { panel.SetActive(true); UpdateAudioLabels(); for (int i = 0; i < buttons.Count; i++) buttons[i].interactable = Names[i] != selected; return; }
        buttons.Clear();
        // Climbs from the buy button's parent to the first ancestor that also contains the item
        // list, so the panel attaches beside the whole store window.
        Transform root = gui.m_buyButton.transform.parent;
        while (root && !gui.m_listRoot.IsChildOf(root)) root = root.parent;
        if (!root) return;
        if (!(root as RectTransform)) return;
        panel = new GameObject("MerchantCategories", typeof(RectTransform), typeof(Image));
        panel.layer = root.gameObject.layer;
        panel.transform.SetParent(root, false);
        var rect = (RectTransform)panel.transform;
        // Anchored to the right middle of root with the pivot on its own left edge, so the panel
        // sits 8 units outside root's right side.
        rect.anchorMin = rect.anchorMax = new Vector2(1, .5f);
        rect.pivot = new Vector2(0, .5f);
        rect.anchoredPosition = new Vector2(8, 0);
        // Height (7 + 2) * 42 + 124 = 502: seven category rows and two audio rows, 42 apart, plus
        // room for the header and separator.
        rect.sizeDelta = new Vector2(190, (Names.Length + 2) * 42 + 124);
        Image background = panel.GetComponent<Image>();
        background.color = new Color(.075f, .055f, .035f, .97f);
        var frame = root.GetComponent<Image>();
        // Reuses the store frame's sprite, type and colour when it has a sprite; otherwise the
        // dark fallback colour stays.
        if (frame && frame.sprite) { background.sprite = frame.sprite; background.type = frame.type; background.color = frame.color; }
        // Cloning the coin text gives the header the store's own font and style.
        var header = UnityEngine.Object.Instantiate(gui.m_coinText, panel.transform, false);
        header.name = "CategoryTitle"; header.text = "Categories"; header.raycastTarget = false;
        header.fontSize = 22; header.alignment = TextAlignmentOptions.Center;
        var headerRect = header.rectTransform;
        headerRect.anchorMin = headerRect.anchorMax = new Vector2(.5f, 1);
        headerRect.pivot = new Vector2(.5f, 1); headerRect.anchoredPosition = new Vector2(0, -12);
        headerRect.sizeDelta = new Vector2(174, 30);
        for (int index = 0; index < Names.Length; index++)
        {
            string name = Names[index];
            // Each button is a clone of the buy button, so it keeps that look; replacing onClick
            // drops the buy button's serialized click handlers from the clone.
            var button = UnityEngine.Object.Instantiate(gui.m_buyButton, panel.transform, false);
            button.name = "Category_" + name;
            var buttonRect = (RectTransform)button.transform;
            buttonRect.anchorMin = buttonRect.anchorMax = new Vector2(.5f, 1);
            buttonRect.pivot = new Vector2(.5f, 1);
            // Rows step down 42 units from -52, so "All" sits at -52 and "Gear" (index 6) at -304.
            buttonRect.anchoredPosition = new Vector2(0, -52 - buttons.Count * 42);
            buttonRect.sizeDelta = new Vector2(174, 36);
            button.onClick = new Button.ButtonClickedEvent();
            var label = button.GetComponentInChildren<TMP_Text>();
            if (label) { label.text = name; label.fontSize = 19; label.enableAutoSizing = true; label.fontSizeMin = 14; label.fontSizeMax = 19; }
            // Tooltips copied from the buy button would describe buying, so they are turned off.
            foreach (var tooltip in button.GetComponentsInChildren<UITooltip>()) tooltip.enabled = false;
            button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // The lambda captures the per-iteration local name, so each button selects its own
            // category.
            button.onClick.AddListener(() => Select(gui, name));
            buttons.Add(button);
        }
        var separator = new GameObject("AudioSeparator", typeof(RectTransform), typeof(Image)) { layer = panel.layer };
        separator.transform.SetParent(panel.transform, false);
        var separatorRect = (RectTransform)separator.transform;
        separatorRect.anchorMin = separatorRect.anchorMax = new Vector2(.5f, 1);
        // Sits 10 units under the last row: -(52 + 7 * 42 + 10) = -356.
        separatorRect.anchoredPosition = new Vector2(0, -(52 + Names.Length * 42 + 10));
        separatorRect.sizeDelta = new Vector2(162, 1);
        separator.GetComponent<Image>().color = new Color(.65f, .49f, .25f, .75f);
        separator.GetComponent<Image>().raycastTarget = false;
        var audioTitle = UnityEngine.Object.Instantiate(header, panel.transform, false);
        audioTitle.name = "AudioTitle"; audioTitle.text = "Audio"; audioTitle.fontSize = 20;
        // The audio title goes at -370, just below the separator.
        audioTitle.rectTransform.anchoredPosition = new Vector2(0, -(52 + Names.Length * 42 + 24));
        // These actions only flip the config values; MakeToggle's listener refreshes the labels
        // after each flip.
        musicButton = MakeToggle(gui, "MuteMusic", 0, () => Plugin.MuteMusic.Value = !Plugin.MuteMusic.Value);
        voiceButton = MakeToggle(gui, "MuteVoice", 1, () => Plugin.MuteVoice.Value = !Plugin.MuteVoice.Value);
        panel.SetActive(true);
        UpdateAudioLabels();
        for (int i = 0; i < buttons.Count; i++) buttons[i].interactable = Names[i] != selected;
    }

    /// <summary>
    /// A true mute value shows as "OFF". Missing buttons are skipped, so this is safe to call
    /// before the panel is built.
    /// </summary>
    private static void UpdateAudioLabels()
    {
        if (musicButton) musicButton.GetComponentInChildren<TMP_Text>().text = "Music: " + (Plugin.MuteMusic.Value ? "OFF" : "ON");
        if (voiceButton) voiceButton.GetComponentInChildren<TMP_Text>().text = "Voice: " + (Plugin.MuteVoice.Value ? "OFF" : "ON");
    }

    private static Button MakeToggle(StoreGui gui, string name, int index, Action action)
    {
        var button = UnityEngine.Object.Instantiate(gui.m_buyButton, panel.transform, false);
        button.name = name;
        var rect = (RectTransform)button.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1);
        rect.pivot = new Vector2(.5f, 1);
        // Music (index 0) lands at -(52 + 294 + 64) = -410 and voice at -452; with a height of 36
        // the last one ends at -488, inside the 502-unit panel.
        rect.anchoredPosition = new Vector2(0, -(52 + Names.Length * 42 + 64) - index * 42);
        rect.sizeDelta = new Vector2(174, 36);
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => { action(); UpdateAudioLabels(); });
        button.interactable = true;
        foreach (var tooltip in button.GetComponentsInChildren<UITooltip>()) tooltip.enabled = false;
        var text = button.GetComponentInChildren<TMP_Text>();
        if (text) { text.fontSize = 18; text.enableAutoSizing = true; text.fontSizeMin = 14; text.fontSizeMax = 18; }
        return button;
    }
}
