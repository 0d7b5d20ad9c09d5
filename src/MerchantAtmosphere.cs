/*
 * Reports merchant activity over routed RPCs. MerchantConversation is polled each frame: while the
 * store is open for a merchant visit it resends an "open" message every 0.4 seconds, and it sends
 * one "close" when that visit stops being the active one. It also closes the store once the visit
 * ZDO has a positive "tm.leave" value. MerchantCraftDiscovery counts the crafted item's clean
 * stacks before and after DoCrafting and reports a positive gain.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TravelingMerchant;

internal static class MerchantConversation
{
    /// <summary>
    /// The visit id last reported as open, and the real time when the next open heartbeat is due.
    /// </summary>
    private static ZDOID last;
    private static float heartbeat;

    /// <summary>
    /// Clears the state without sending a close message.
    /// </summary>
    internal static void Reset() { last = ZDOID.None; heartbeat = 0; }

    private static void Send(ZDOID id, bool open)
    {
        if (ZRoutedRpc.instance == null || id == ZDOID.None) return;
        var data = new ZPackage();
        data.Write(id);
        data.Write(open);
        ZRoutedRpc.instance.InvokeRoutedRPC("TM.Conversation", data);
    }

    /// <summary>
    /// Sends "open" at once and pushes the next heartbeat 0.4 seconds out, so the next Update does
    /// not resend straight away.
    /// </summary>
    internal static void Begin(MerchantBody body)
    {
        ZDO data = body.VisitData;
        if (data == null) return;
        Send(data.m_uid, true);
        last = data.m_uid;
        heartbeat = Time.realtimeSinceStartup + .4f;
    }

    internal static void Update()
    {
        var gui = StoreGui.instance;
        Trader trader = gui && gui.m_rootPanel.activeInHierarchy
            ? AccessTools.Field(typeof(StoreGui), "m_trader").GetValue(gui) as Trader
            : null;
        MerchantBody body = trader ? trader.GetComponent<MerchantBody>() : null;
        ZDO current = body ? body.VisitData : null;
        // A merchant that is leaving closes the store, and its visit is treated as gone so the
        // close message goes out in this same call.
        if (gui && current != null && current.GetFloat("tm.leave") > 0)
        {
            gui.Hide();
            current = null;
        }
        ZDOID id = current?.m_uid ?? ZDOID.None;
        // Any change of id, including to None, closes the visit reported before.
        if (last != ZDOID.None && id != last) Send(last, false);
        last = id;
        if (id != ZDOID.None && Time.realtimeSinceStartup >= heartbeat)
        {
            Send(id, true);
            heartbeat = Time.realtimeSinceStartup + .4f;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class MerchantCraftDiscovery
{
    /// <summary>
    /// Carries the item and its count before crafting from Prefix to Postfix through Harmony's
    /// __state.
    /// </summary>
    internal sealed class Snapshot { internal string Name = "", Shared = ""; internal int Before; }
    private static int sequence;
    /// <summary>
    /// Counts only stacks that are not cheated and not marked "tm.previouslyOwned", so items that
    /// came back to the player do not count as new crafts.
    /// </summary>
    private static int CleanCount(string shared) => Player.m_localPlayer.GetInventory().GetAllItems()
        .Where(i => !i.m_cheated && i.m_shared.m_name == shared && !i.m_customData.ContainsKey("tm.previouslyOwned"))
        .Sum(i => i.m_stack);

    private static void Prefix(InventoryGui __instance, out Snapshot __state)
    {
        __state = null;
        // A null __state turns Postfix into a no-op; this happens with no player, the no-cost
        // cheat, or while MerchantTrade.IsAuthorized is set.
        if (!Player.m_localPlayer || Player.m_localPlayer.NoCostCheat() || MerchantTrade.IsAuthorized) return;
        Recipe recipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").GetValue(__instance) as Recipe;
        // Upgrades of an existing item are skipped, as are recipes with no result.
        if (!recipe || !recipe.m_item ||
            AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem").GetValue(__instance) != null) return;
        var data = recipe.m_item.m_itemData;
        if (!MerchantEconomy.Tracked(recipe.m_item.name) ||
            MerchantEconomy.IsRefinedMetal(recipe.m_item.name)) return;
        __state = new Snapshot { Name = recipe.m_item.name, Shared = data.m_shared.m_name,
            Before = CleanCount(data.m_shared.m_name) };
    }

    private static void Postfix(Snapshot __state)
    {
        if (__state == null || !Player.m_localPlayer || ZRoutedRpc.instance == null) return;
        // Example: 3 clean items before and 5 after sends 2; a craft that adds nothing sends
        // nothing.
        int delta = CleanCount(__state.Shared) - __state.Before;
        if (delta <= 0) return;
        var data = new ZPackage();
        // The counter rises with each report, so every message carries its own number.
        data.Write(++sequence);
        data.Write(__state.Name);
        data.Write(delta);
        ZRoutedRpc.instance.InvokeRoutedRPC("TM.Crafted", data);
    }
}
