/*
 * Boots a fresh game for each test and gives tests short ways to act as the player. Start resets
 * the engine, unpauses, points the BepInEx chainloader at a new temporary folder, and can mark
 * extra plugin GUIDs as loaded. It then loads Jotunn and the plugin, boots the game and runs half
 * a second. This state is global, which is why the assembly attribute turns off parallel test
 * runs.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TravelingMerchant.Tests
{
    /// <summary>Starts the stand-in game with the plug-in loaded as BepInEx loads it, and acts as its player.</summary>
    internal static class World
    {
        /// <summary>
        /// A new GUID-named folder under the temp path for each call keeps tests from sharing
        /// config files.
        /// </summary>
        internal static string NewFolder() => Path.Combine(Path.GetTempPath(), "beedle-tests", Guid.NewGuid().ToString("N"));

        internal static Player Start(string folder = null, params string[] alsoLoaded)
        {
            Engine.Reset();
            Game.Unpause();
            Chainloader.Initialize(folder ?? NewFolder());
            // An empty PluginInfo under a GUID makes the chainloader list that plugin as loaded.
            foreach (string guid in alsoLoaded) Chainloader.PluginInfos[guid] = new PluginInfo();
            Chainloader.Load(typeof(Jotunn.Main), typeof(Plugin));
            Player player = Game.Boot();
            Engine.Run(.5f);
            return player;
        }

        /// <summary>
        /// Adds a clone of the prefab's item data with its stack set to amount, leaving the
        /// prefab's own data unchanged.
        /// </summary>
        internal static void Give(this Player player, string item, int amount) =>
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone().With(amount));

        static ItemDrop.ItemData With(this ItemDrop.ItemData item, int amount) { item.m_stack = amount; return item; }

        /// <summary>
        /// Counts by the $item_ token built from the lowercased name, e.g. "DeerHide" becomes
        /// "$item_deerhide".
        /// </summary>
        internal static int Count(this Player player, string item) => player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

        internal static GameObject PlaceSign(this Player player, Vector3 at)
        {
            // Hands over Wood and Resin before placing the sign piece.
            player.Give("Wood", 10); player.Give("Resin", 2);
            return player.PlacePiece(ZNetScene.instance.GetPrefab(BeetleSign.Name), at, Quaternion.identity);
        }

        internal static MerchantBody Beedle() => UnityEngine.Object.FindFirstObjectByType<MerchantBody>();

        /// <summary>Places a sign in front of the player and runs until the server starts Beedle's visit.</summary>
        internal static GameObject Summon(this Player player)
        {
            GameObject sign = player.PlaceSign(player.transform.position + Vector3.forward * 6f);
            Assert.True(Engine.Run(10f, () => Server.Active != null), "No visit started");
            return sign;
        }

        /// <summary>Summons Beedle and runs until he sits on his seat.</summary>
        internal static MerchantBody Invite(this Player player)
        {
            player.Summon();
            // Waits up to 120 s for the seated idle motion, not just for the visit to start.
            Assert.True(Engine.Run(120f, () => Beedle() && Beedle().CurrentMotion == "SeatedIdle"), "Beedle never sat down");
            return Beedle();
        }
    }
}
