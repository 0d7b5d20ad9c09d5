/*
 * Adds a traveling merchant to Valheim as a BepInEx plugin, built on Jotunn and Harmony. Awake
 * binds the client and admin-only server settings, runs one-time config migrations, loads the
 * embedded asset bundles on clients, applies every Harmony patch and waits for vanilla prefabs
 * before registering the merchant and record prefabs. Update polls each frame: it re-registers
 * seeds when the item catalog changes, reattaches the Server handlers whenever the routed RPC
 * instance changes, ticks the server and requests a camp every three seconds. The patches send
 * vanilla Trader and StoreGui behaviour for MerchantBody objects through this mod's own gates.
 * They also report newly collected tracked items over "TM.Found", and keep player-dropped or mined
 * units from merging with other stacks.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TravelingMerchant.WindGear;
using UnityEngine;
using UnityEngine.UI;

namespace TravelingMerchant
{
    [BepInPlugin(Id, "Beedle’s Traveling Shop", Version)][BepInDependency("com.jotunn.jotunn")][BepInDependency("selbedor.sailingprogression", BepInDependency.DependencyFlags.SoftDependency)][BepInDependency("selbedor.tailwindgear", BepInDependency.DependencyFlags.SoftDependency)][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.valheim.travelingmerchant"; public const string Version = "0.32.0";
        /// <summary>
        /// Names of the two persistent prefabs built in Register; only the Merchant prefab gets the
        /// body, trader and arrival components.
        /// </summary>
        public const string Merchant = "TravelingMerchantNPC", Record = "TravelingMerchantProgress";
        internal static Plugin Instance; internal static AssetBundle Assets; internal static AssetBundle AudioAssets; internal static AssetBundle BeedleAssets;
        internal static ConfigEntry<float> MusicVolume, VoiceVolume; internal static ConfigEntry<bool> MuteMusic, MuteVoice;
        internal static ConfigEntry<int> Required, RequiredHides, RequiredSeeds, RestDays, MetalStock, Discount, RequiredGear;
        internal static ConfigEntry<float> Radius, SpawnDistance, VisitDuration;
        internal static ConfigEntry<bool> Diagnostics;
        /// <summary>
        /// Evaluated on every access, so each read queries the current process name again.
        /// </summary>
        internal static bool Dedicated => Process.GetCurrentProcess().ProcessName.StartsWith("valheim_server", StringComparison.OrdinalIgnoreCase);
        internal static string[] Resources => MerchantEconomy.Stock;
        internal void LogWarning(string message) => Logger.LogWarning(message);
        /// <summary>
        /// seedDB and seedCatalogCount record which ObjectDB, and at what item count, seeds were
        /// last registered for; -1 forces the first registration. rpc is the routed RPC instance
        /// the Server handlers are attached to, and nextCamp is the Time.time before which no camp
        /// request is sent.
        /// </summary>
        ObjectDB seedDB; int seedCatalogCount = -1; Harmony harmony; ZRoutedRpc rpc; float nextCamp;
        bool ownsWindGear;
        void Awake()
        {
            Instance = this;
            // True only when neither soft dependency is loaded; in that case this plugin itself
            // initializes, updates and shuts down TailwindItems.
            ownsWindGear = !Chainloader.PluginInfos.ContainsKey("selbedor.sailingprogression") && !Chainloader.PluginInfos.ContainsKey("selbedor.tailwindgear");
            if (ownsWindGear) TailwindItems.Initialize(false);
            MusicVolume = Config.Bind("Audio", "MusicVolume", 0.35f, new ConfigDescription("Merchant music level; also follows the game music/master sliders.", new AcceptableValueRange<float>(0f,1f))); VoiceVolume = Config.Bind("Audio", "VoiceVolume", 1f, new ConfigDescription("Merchant voice level; also follows the game SFX/master sliders.", new AcceptableValueRange<float>(0f,1f)));
            MuteMusic = Config.Bind("Audio", "MuteMusic", false, "Mute only Beedle's music on this client."); MuteVoice = Config.Bind("Audio", "MuteVoice", false, "Mute only Beedle's voice on this client."); Diagnostics = Config.Bind("Support", "Diagnostics", false, "Log camp checks and rejected requests for troubleshooting.");
            // Shared by every Server setting below so they are marked admin-only.
            var admin = new ConfigurationManagerAttributes{IsAdminOnly=true};
            RestDays = Config.Bind("Server", "RestDaysBetweenVisits", 1, new ConfigDescription("Minimum world days between visit starts. One means one full world day.", new AcceptableValueRange<int>(0,14), admin));
            var merchantMigration = Config.Bind("Support", "DailyVisitCooldownMigrated", false, "One-time migration of the previous two-day visit setting.");
            // The flag is saved, so this runs once per config file: a value of 2 becomes 1, and
            // any later custom value is left alone.
            if (!merchantMigration.Value) { if (RestDays.Value == 2) RestDays.Value = 1; merchantMigration.Value = true; }
            MetalStock = Config.Bind("Server", "MetalUnitsPerVisit", 30, new ConfigDescription("Shared units of each metal; Beedle restocks every world day.", new AcceptableValueRange<int>(1,100), admin));
            Discount = Config.Bind("Server", "VisitDiscountPercent", 25, new ConfigDescription("Discount on one unlocked item per visit.", new AcceptableValueRange<int>(5,75), admin));
            Required = Config.Bind("Server", "RequiredFound", 20, new ConfigDescription("Newly harvested units required per resource, shared by this world. Ore and obsidian must originate from mining; smelted, player-dropped and purchased items do not count.", new AcceptableValueRange<int>(20,100000), admin));
            RequiredHides = Config.Bind("Server", "RequiredHidesFound", 20, new ConfigDescription("Newly collected troll hides, wolf pelts or lox pelts required per type, shared by this world.", new AcceptableValueRange<int>(20,100000), admin));
            RequiredSeeds = Config.Bind("Server", "RequiredSeedsFound", 20, new ConfigDescription("Newly collected seeds required per type, shared by this world.", new AcceptableValueRange<int>(20,100000), admin));
            RequiredGear = Config.Bind("Server", "RequiredEquipmentFound", 5, new ConfigDescription("Collected or crafted copies required to unlock each non-stackable equipment item.", new AcceptableValueRange<int>(1,100000), admin));
            var migration = Config.Bind("Support", "MigratedTo50", false, "One-time migration of the previous default harvesting threshold.");
            // These two migrations chain within one start: a config still at 100 with neither flag
            // set becomes 50 here and then 20 below.
            if (!migration.Value) { if (Required.Value == 100) Required.Value = 50; migration.Value = true; }
            var suppliesMigration = Config.Bind("Support", "MigratedSuppliesTo20", false, "Migrate the previous default requirement of 50 to 20; keep custom higher thresholds.");
            if (!suppliesMigration.Value) { if (Required.Value == 50) Required.Value = 20; suppliesMigration.Value = true; }
            Radius = Config.Bind("Server", "BonfireRadius", 7f, new ConfigDescription("Legacy camp radius. Beedle’s beetle sign does not require a fire.", new AcceptableValueRange<float>(3,12), admin));
            VisitDuration = Config.Bind("Server", "VisitDurationSeconds", 300f, new ConfigDescription("World-time seconds spent at camp after taking a seat, at any time of day.", new AcceptableValueRange<float>(60,1200), admin));
            SpawnDistance = Config.Bind("Server", "SpawnDistance", 32f, new ConfigDescription("Starting distance from the camp approach in metres.", new AcceptableValueRange<float>(28,48), admin));
            // Dedicated servers skip every bundle load, so Assets, AudioAssets and BeedleAssets
            // stay null there. A missing resource throws and ends Awake before Harmony patching
            // and prefab registration.
            if (!Dedicated)
            {
            using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("TravelingMerchant.Assets") ?? throw new InvalidOperationException("Missing merchant models"); using var ms = new MemoryStream(); stream.CopyTo(ms); Assets = AssetBundle.LoadFromMemory(ms.ToArray()); if (!Assets) throw new InvalidOperationException("Could not load merchant models");
            using Stream audio = typeof(Plugin).Assembly.GetManifestResourceStream("TravelingMerchant.Audio") ?? throw new InvalidOperationException("Missing merchant audio"); using var am=new MemoryStream(); audio.CopyTo(am); AudioAssets = AssetBundle.LoadFromMemory(am.ToArray()); if(!AudioAssets) throw new InvalidOperationException("Could not load merchant audio");
            }
            if (!Dedicated) {
            using Stream beedle = typeof(Plugin).Assembly.GetManifestResourceStream("TravelingMerchant.Beedle") ?? throw new InvalidOperationException("Missing Beedle model"); using var bm=new MemoryStream(); beedle.CopyTo(bm); BeedleAssets=AssetBundle.LoadFromMemory(bm.ToArray()); if(!BeedleAssets) throw new InvalidOperationException("Could not load Beedle");
            }
            // Register removes itself from this event after its first run.
            harmony = new Harmony(Id); harmony.PatchAll(); PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        void Register()
        {
            MerchantStaff.Register(); BeetleSign.Register();
            foreach(var name in new[]{Merchant, Record})
            {
                // The prefab stays inactive while components are added, so their startup code does
                // not run on the template; the ZNetView is persistent and distant.
                var prefab=new GameObject(name); prefab.SetActive(false); var z=prefab.AddComponent<ZNetView>(); z.m_persistent=true; z.m_distant=true;
                // The Trader is disabled and its random buy/sell lists are cleared, so the patches
                // below and MerchantBody supply its behaviour and stock.
                if(name==Merchant){prefab.AddComponent<MerchantBody>(); var trader=prefab.AddComponent<Trader>(); trader.enabled=false; trader.m_name="Beedle"; trader.m_randomBuy.Clear(); trader.m_randomSell.Clear(); prefab.AddComponent<MerchantArrival>();}
                PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab,false)); prefab.SetActive(true);
            }
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }
        void Update()
        {
            // Seeds are registered again whenever a new ObjectDB appears or its item count
            // changes, for example when more items are added after the first registration.
            if(ObjectDB.instance&&(seedDB!=ObjectDB.instance||seedCatalogCount!=ObjectDB.instance.m_items.Count)){seedDB=ObjectDB.instance;seedCatalogCount=seedDB.m_items.Count;MerchantEconomy.RegisterSeeds(seedDB);}
            if (ownsWindGear) TailwindItems.Update();
            MerchantStaffAura.Update(); MerchantTrade.Update(); MerchantConversation.Update();
            // On a change of routed RPC instance, Server state is reset and handlers go onto the
            // new instance; when the instance is null it is only reset.
            if(rpc!=ZRoutedRpc.instance){rpc=ZRoutedRpc.instance;Server.Reset();if(rpc!=null)Server.Register(rpc);}
            // Server.Tick runs every frame; the camp request only runs with a local player and a
            // ZNetScene, at most once every 3 seconds of Time.time.
            Server.Tick(); if(Time.time<nextCamp||!Player.m_localPlayer||!ZNetScene.instance) return; nextCamp=Time.time+3; BeetleSign.RequestCamp(rpc);
        }
        void OnDestroy()
        {
            if (ownsWindGear) TailwindItems.Shutdown();
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Removes only the patches registered under this plugin's Id.
            harmony?.UnpatchSelf();
        }
        /// <summary>
        /// A chair reserved by the merchant reports as in use even when vanilla says it is free.
        /// </summary>
        [HarmonyPatch(typeof(Chair),"IsInUse")] static class ReservedChair { static void Postfix(Chair __instance,ref bool __result)=>__result|=MerchantBody.Reserved(__instance); }
        /// <summary>
        /// Returning false skips the vanilla method for any trader that carries a MerchantBody,
        /// here and in the Say patch below.
        /// </summary>
        [HarmonyPatch(typeof(Trader),"Update")] static class StopNativeUpdate { static bool Prefix(Trader __instance)=>!__instance.GetComponent<MerchantBody>(); }
        [HarmonyPatch(typeof(Trader),"Say",new[]{typeof(List<string>),typeof(string)})] static class StopNativeTalk { static bool Prefix(Trader __instance)=>!__instance.GetComponent<MerchantBody>(); }
        /// <summary>
        /// Every merchant interaction returns false with __result false. Hold presses, a merchant
        /// that cannot trade, or a player out of range open nothing. Otherwise stock is refreshed
        /// before the store opens, and trade audio plays if the component exists.
        /// </summary>
        [HarmonyPatch(typeof(Trader),"Interact")] static class TradeGate { static bool Prefix(Trader __instance,Humanoid character,bool hold,ref bool __result)
        { var body=__instance.GetComponent<MerchantBody>(); if(!body) return true; __result=false; if(hold||!body.CanTrade||!body.InTradeRange(character)) return false; MerchantConversation.Begin(body); body.RefreshStock(); StoreGui.instance.Show(__instance); body.GetComponent<MerchantAudio>()?.PlayTrade(); return false; } }
        /// <summary>
        /// Refreshes stock before vanilla reads the available items, so the list reflects the
        /// current visit.
        /// </summary>
        [HarmonyPatch(typeof(Trader),"GetAvailableItems")] static class Stock { static void Prefix(Trader __instance){var b=__instance.GetComponent<MerchantBody>();if(b)b.RefreshStock();} }
        [HarmonyPatch(typeof(Trader),"GetHoverText")] static class Hover { static bool Prefix(Trader __instance,ref string __result){var b=__instance.GetComponent<MerchantBody>(); if(!b)return true; __result=b.GetHoverText(); return false;} }
        /// <summary>
        /// The private StoreGui fields are read through reflection. When MerchantTrade.IsAuthorized
        /// is true, the vanilla purchase runs unchanged. Otherwise the price is rebuilt from visit
        /// data as unit price times stack: 12 per unit with a stack of 5 gives 60.
        /// MerchantTrade.Purchase's return value then decides whether vanilla continues, and a null
        /// selection blocks the purchase.
        /// </summary>
        [HarmonyPatch(typeof(StoreGui),"BuySelectedItem")] static class PurchaseGate { static bool Prefix(StoreGui __instance)
        { var trader=(Trader)AccessTools.Field(typeof(StoreGui),"m_trader").GetValue(__instance); if(!trader) return true; var body=trader.GetComponent<MerchantBody>(); if(!body) return true; if(MerchantTrade.IsAuthorized) return true;
          var item=(Trader.TradeItem)AccessTools.Field(typeof(StoreGui),"m_selectedItem").GetValue(__instance); if(item==null)return false; var key=item.m_prefab.name; item.m_price = MerchantVisit.Price(body.VisitData,key)*item.m_stack;
          return MerchantTrade.Purchase(__instance,body,item); } }
    }
    /// <summary>
    /// Reports pickups of tracked items that were neither cheated nor dropped by a player, sending
    /// them to the server only after the pickup succeeds.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    static class Collection
    {
        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state; it stays null when the pickup
        /// should not be reported.
        /// </summary>
        internal sealed class Pending { public ZDOID Id; public string Name=""; public int Count; public Vector3 Position; public bool Mined; }
        static void Prefix(Humanoid __instance, GameObject go, out Pending __state)
        {
            // Only pickups by the local player are counted.
            __state = null; if (__instance != Player.m_localPlayer || !go) return;
            var item=go.GetComponent<ItemDrop>(); var nv=go.GetComponent<ZNetView>();
            if(!item||!nv||!nv.IsValid()) return; item.Load();
            if(item.m_itemData.m_cheated) return;
            // The drop prefab name wins; otherwise the object name without "(Clone)" is used.
            string name=item.m_itemData.m_dropPrefab?item.m_itemData.m_dropPrefab.name:go.name.Replace("(Clone)","");
            // Anything a player once dropped carries this marker and is never counted again.
            if(!MerchantEconomy.Tracked(name)||item.m_itemData.m_customData.ContainsKey("tm.previouslyOwned")) return;
            // Id, stack, position and the mined marker are captured before the original pickup
            // runs.
            __state=new Pending{Id=nv.GetZDO().m_uid,Name=name,Count=item.m_itemData.m_stack,Position=go.transform.position, Mined=item.m_itemData.m_customData.ContainsKey("tm.mined")};
        }
        static void Postfix(bool __result, Pending __state)
        {
            // A failed pickup sends nothing. The write order of id, name, count, position and
            // mined is what the "TM.Found" handler must read.
            if(!__result||__state==null) return; var p=new ZPackage(); p.Write(__state.Id);p.Write(__state.Name);p.Write(__state.Count);p.Write(__state.Position);p.Write(__state.Mined);
            ZRoutedRpc.instance.InvokeRoutedRPC("TM.Found",p);
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    static class ExcludePlayerDrops
    {
        /// <summary>
        /// Any player drop marks the item data; the marker stays in custom data through later
        /// pickups and drops.
        /// </summary>
        static void Prefix(Humanoid __instance, ItemDrop.ItemData item){ if(__instance is Player) item.m_customData["tm.previouslyOwned"]="1"; }
    }
    /// <summary>
    /// Replaces vanilla auto-stacking for tracked items so that stacks with different collection
    /// markers never merge.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    static class RespectCollectionMarker
    {
        /// <summary>
        /// Gives read and write access to ItemDrop's private m_haveAutoStacked flag.
        /// </summary>
        static readonly AccessTools.FieldRef<ItemDrop,bool> HaveStacked=AccessTools.FieldRefAccess<ItemDrop,bool>("m_haveAutoStacked");
        static bool Prefix(ItemDrop __instance)
        {
            // Untracked items keep vanilla stacking; every tracked item returns false below, so
            // the original never runs for them.
            if(!MerchantEconomy.Tracked(__instance.name.Replace("(Clone)",""))) return true;
            // Only the owner of the drop may merge; others do nothing.
            var nv=__instance.GetComponent<ZNetView>(); if(!nv||!nv.IsValid()||!nv.IsOwner()) return false;
            __instance.Load(); var data=__instance.m_itemData;
            // Nothing happens for non-stackable items, full stacks or a drop that has already
            // stacked once.
            if(data.m_shared.m_maxStackSize<=1||data.m_stack>=data.m_shared.m_maxStackSize||HaveStacked(__instance)) return false;
            // Set before scanning so each drop scans at most once.
            HaveStacked(__instance)=true; bool changed=false;
            bool previous=data.m_customData.ContainsKey("tm.previouslyOwned");
            // A drop can show up through several colliders, so each one is handled only once.
            var seen=new HashSet<ItemDrop>();
            foreach(var collider in Physics.OverlapSphere(__instance.transform.position,4f,LayerMask.GetMask("item"))){
                var other=collider.attachedRigidbody?collider.attachedRigidbody.GetComponent<ItemDrop>():null;
                if(!other||other==__instance||!seen.Add(other)) continue;
                var otherNv=other.GetComponent<ZNetView>(); if(!otherNv||!otherNv.IsValid()||!otherNv.IsOwner()) continue; other.Load(); var item=other.m_itemData;
                bool mined=data.m_customData.ContainsKey("tm.mined");
                // Merges only items with the same name and quality and matching previouslyOwned
                // and mined markers, so mined ore never absorbs unmarked ore.
                if(!item.m_shared.m_autoStack||item.m_shared.m_name!=data.m_shared.m_name||item.m_quality!=data.m_quality||item.m_customData.ContainsKey("tm.previouslyOwned")!=previous||item.m_customData.ContainsKey("tm.mined")!=mined) continue;
                int space=data.m_shared.m_maxStackSize-data.m_stack; if(space==0)break;
                // Only whole stacks that fit are absorbed. With a max of 50 and a stack of 40, an
                // 8 joins (48, and its object is destroyed), then a 5 is skipped because only 2
                // fit.
                if(item.m_stack<=space){ data.m_stack+=item.m_stack; changed=true; otherNv.Destroy(); }
            }
            // The ZDO is written only when something merged.
            if(changed) ItemDrop.SaveToZDO(data,nv.GetZDO()); return false;
        }
    }
}
