/*
 * Migrates existing chest contents into merchant progress and holds the merchant's timing values.
 * Begin queues the item data of every chest object once. Tick decodes up to four queued chests per
 * call, raising tracked resource counts and global keys. Two flags on the progress ZDO record
 * completion. When items were imported before but seeds were not, only seeds are processed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using static ItemDrop.ItemData;
using static TravelingMerchant.MerchantEconomy;

namespace TravelingMerchant;

internal static class MerchantLegacyProgress {
    private static readonly Queue<byte[]> pending = new();
    private static bool seedsOnly;
    internal static void Reset() { pending.Clear(); }
    internal static void Begin(ZDO progress) {
        // Both flags set means the migration is complete.
        if (progress.GetBool("tm.legacyImported", false) && progress.GetBool("tm.legacySeedsImported", false)) return;
        seedsOnly = progress.GetBool("tm.legacyImported", false);
        if (!Server.OldEnough) { progress.Set("tm.legacyImported", true); progress.Set("tm.legacySeedsImported", true); return; }
        // Chest prefabs are picked by name prefix and a Container component, then collected as
        // stable name hashes to match against each ZDO's prefab.
        HashSet<int> chests = [.. ZNetScene.instance.m_prefabs.Where(p => p && p.name.StartsWith("piece_chest",StringComparison.Ordinal) && p.GetComponent<Container>()).Select(p => p.name.GetStableHashCode())];
        // The object table is a private field of ZDOMan, read by reflection; chests with an empty
        // item array are not queued.
        foreach (ZDO z in ((Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance)).Values)
            if (chests.Contains(z.GetPrefab()) && z.GetByteArray(ZDOVars.s_items) is { Length: > 0 } b) pending.Enqueue(b);
        if (pending.Count == 0) { progress.Set("tm.legacyImported", true); progress.Set("tm.legacySeedsImported", true); }
    }
    internal static void Tick(ZDO progress) {
        for (int i = 0; i < 4 && pending.Count > 0; ++i) try { // Per-Chest faults never silently erase the whole migration.
                Inventory import = new("Merchant legacy snapshot", null, 128, 128);
                import.Load(new(pending.Dequeue()));
                // Bronze is skipped here and granted below once Copper and Tin are both unlocked.
                foreach (ItemDrop.ItemData item in import.GetAllItems()) if (item.m_dropPrefab && item.m_stack > 0) { string resource = MerchantEconomy.Resource(item.m_dropPrefab.name); if (seedsOnly && !IsSeed(resource)) continue; if (!Tracked(resource) || Key(resource) == "" || resource == "Bronze") continue;
                    ZoneSystem.instance.SetGlobalKey(Key(resource));
                    // Math.Max only raises progress: with 20 required, a stored 35 stays 35 and a
                    // stored 5 becomes 20.
                    progress.Set(CountPrefix + resource, Math.Max(Required(resource), progress.GetInt(CountPrefix + resource, 0)));
                }
            } catch (Exception error) { Plugin.Instance.LogWarning("Skipped unreadable legacy chest: " + error.Message); }
        if (Unlocked("Copper") && Unlocked("Tin")) ZoneSystem.instance.SetGlobalKey(Key("Bronze"));
        if (pending.Count == 0) { progress.Set("tm.legacyImported", true); progress.Set("tm.legacySeedsImported", true); }
    }
}

internal static class MerchantMotion {
    internal const float Speed = .7f, WalkCycle = 1.8f, GaitRate = .7f / .55f, StaffGrip = 1.12f, ToastSeconds = 5, BackpackHeight = 2.2f;
    internal const float Setup = 11.2f, Departure = 11.2f;
    /// <summary>
    /// The conditional binds more loosely than the addition, so the flagged case is a flat 6 and
    /// otherwise 11.2 + 2 × transfer, for example 14.2 for a transfer of 1.5.
    /// </summary>
    internal static float SetupFor(ZDO data) => data.GetBool("tm.beedle") ? 6 : Setup
        + 2 * data.GetFloat("tm.transfer", 0);
    internal static float DepartureFor(ZDO data) => data.GetBool("tm.beedle") ? 4.5f : 13.6f
        + 2 * data.GetFloat("tm.transfer", 0);
    internal static float SpeedFor(ZDO data) => data.GetFloat("tm.speed", .55f);
    /// <summary>
    /// At the default speed of 0.55 the gait rate is 1.
    /// </summary>
    internal static float GaitRateFor(ZDO data) => SpeedFor(data) / .55f;
}
