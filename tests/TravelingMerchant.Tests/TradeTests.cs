/*
 * Exercises the merchant's store through the player. Each test boots a fresh world, unlocks items
 * by setting global keys, brings the merchant to his seat and opens the store by interacting with
 * him. It then drives the store UI by pressing row and buy buttons. Assertions read back the
 * visible row labels and prices, the player's coins and items, and values kept on the server's
 * active visit object, such as per-item stock, the current offer and tm.buyVoice. The helpers work
 * on the shared StoreGui instance, so they only make sense after OpenShop has opened the store.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TravelingMerchant.Tests
{
    public class TradeTests
    {
        /// <summary>
        /// Gives the global key the economy uses for an item; the third test removes the Copper key
        /// between selecting and buying, and that alone makes the purchase fail.
        /// </summary>
        static string Key(string item) => MerchantEconomy.Key(item);

        /// <summary>
        /// Sets the keys before inviting, then puts the player one unit along the merchant's facing
        /// direction and steps once so the new position counts. It interacts and runs a second so
        /// the store has time to appear.
        /// </summary>
        static MerchantBody OpenShop(Player player, params string[] unlocked)
        {
            foreach (string item in unlocked) ZoneSystem.instance.SetGlobalKey(Key(item));
            MerchantBody beedle = player.Invite();
            player.transform.position = beedle.transform.position + beedle.transform.forward;
            Engine.Step();
            player.Interact(beedle.gameObject, false, false);
            Engine.Run(1f);
            return beedle;
        }

        /// <summary>
        /// Reads each row's "name" text in list order, so assertions see sale tags and units-left
        /// suffixes as part of the label.
        /// </summary>
        static string[] Labels() => StoreGui.instance.m_listRoot.Cast<Transform>().Select(r => r.Find("name").GetComponent<TMP_Text>().text).ToArray();

        /// <summary>
        /// Selects the first row whose label starts with the prefix, then presses buy. Because rows
        /// keep their order, "$item_wood" picks the single-wood row ahead of "$item_wood ×25", and
        /// "$item_copper (" picks the row with a units-left count.
        /// </summary>
        static void Buy(string label)
        {
            StoreGui.instance.m_listRoot.Cast<Transform>().First(r => r.Find("name").GetComponent<TMP_Text>().text.StartsWith(label)).GetComponent<Button>().Press();
            StoreGui.instance.m_buyButton.Press();
        }

        [Fact]
        public void InteractingOpensHisStockWithPricesSaleAndUnitsLeftWhileHeStandsWithHisTray()
        {
            Player player = World.Start();
            player.transform.position = Vector3.zero;
            MerchantBody beedle = player.Invite();
            // At 2.5 units away the interaction must not open the store.
            player.transform.position = beedle.transform.position + Vector3.forward * 2.5f;
            Engine.Step();
            player.Interact(beedle.gameObject, false, false);
            Assert.False(StoreGui.IsVisible());

            player = World.Start();
            beedle = OpenShop(player, "Wood", "DeerHide", "Tin");
            Assert.True(StoreGui.IsVisible());
            ZDO visit = Server.Active;
            // Forcing today's offer onto DeerHide and running just over a second lets the list
            // refresh, so that row carries the Sale tag.
            visit.Set("tm.offer", "DeerHide");
            Engine.Run(1.1f);
            // Only Tin shows a units-left suffix. The 25-wood row costs 50, twenty-five times the
            // single price of 2.
            Assert.Equal(new[] { "$item_wood", "$item_wood ×25", "$item_deerhide <color=#eac36a>Sale</color>", "$item_tin (30 left)", "$item_tinore", "$item_beltstrength", "Njord's Belt", "Wanderer's staff" }, Labels());
            var prices = StoreGui.instance.m_listRoot.Cast<Transform>().Select(r => r.Find("price").GetComponent<TMP_Text>().text);
            Assert.Equal(new[] { "2", "50", "11", "20", "20", "950", "1000", "1000" }, prices);
            // Price depends on the item: the first two woods cost 2, the other two cost 5.
            Assert.Equal(new[] { 2, 2, 5, 5 }, new[] { "Wood", "RoundLog", "YggdrasilWood", "Blackwood" }.Select(MerchantEconomy.Price));
            Assert.True(visit.GetBool("tm.interact"));

            // Destroying the sign instance named by tm.sign must close the store within three
            // seconds, even though the player is still in reach.
            ZDO sign = ZDOMan.instance.GetZDO(visit.GetZDOID("tm.sign"));
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(sign));
            Assert.True(Engine.Run(3f, () => !StoreGui.IsVisible()));
        }

        [Fact]
        public void BuyingTakesCoinsGivesAMarkedItemAndCountsMetalUnits()
        {
            Player player = World.Start();
            player.Give("Coins", 100);
            OpenShop(player, "Wood", "Copper");
            ZDO visit = Server.Active;
            // The expected price depends on the day's offer: 18 when Copper is on offer, otherwise
            // 20.
            int price = MerchantVisit.Price(visit, "Copper");
            Assert.Equal(visit.GetString("tm.offer") == "Copper" ? 18 : 20, price);
            Buy("$item_copper (");
            Assert.Equal(100 - price, player.Count("Coins"));
            // Each bought item carries tm.previouslyOwned in its custom data.
            var copper = Assert.Single(player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Copper");
            Assert.True(copper.m_customData.ContainsKey("tm.previouslyOwned"));
            // A visit stocks 30 copper, so one purchase leaves 29.
            Assert.Equal(29, visit.GetInt("tm.stock.Copper"));
            float voice = visit.GetFloat("tm.buyVoice");
            Assert.True(voice > 0);
            Assert.Contains(Labels(), l => l.StartsWith("$item_copper (29 left)"));

            // Two seconds later the 25-wood purchase still goes through, costing 50 more (100 -
            // price - 50 left), but tm.buyVoice keeps its value. Ten seconds after that, a
            // single-wood purchase raises it, so the buy voice is limited by elapsed time.
            Engine.Run(2f);
            Buy("$item_wood ×25");
            Assert.Equal(50 - price, player.Count("Coins"));
            Assert.Equal(25, player.Count("Wood"));
            Assert.Equal(voice, visit.GetFloat("tm.buyVoice"));
            Engine.Run(10f);
            Buy("$item_wood");
            Assert.True(visit.GetFloat("tm.buyVoice") > voice);
        }

        [Fact]
        public void PurchasesThatCannotBeMadeTakeNothing()
        {
            Player player = World.Start();
            player.Give("Coins", 60);
            MerchantBody beedle = OpenShop(player, "Wood", "Copper", "Tin");
            ZDO visit = Server.Active;

            // Selecting a row that costs more than the 60 coins held disables the buy button.
            Buy("Wanderer's staff");
            Assert.False(StoreGui.instance.m_buyButton.interactable);
            // A row with zero stock stays listed as "(0 left)", and buying from it takes nothing.
            visit.Set("tm.stock.Tin", 0);
            Engine.Run(1.1f);
            Assert.Contains("$item_tin (0 left)", Labels());
            Buy("$item_tin");
            // Stepping back to 2.5 units puts the player out of reach for this purchase.
            player.transform.position = beedle.transform.position + beedle.transform.forward * 2.5f;
            Engine.Step();
            Buy("$item_copper (");
            player.transform.position = beedle.transform.position + beedle.transform.forward;
            Engine.Step();
            // Selecting and pressing buy in two steps lets the unlock key vanish in between, so
            // availability is checked when buying, not when selecting.
            StoreGui.instance.m_listRoot.Cast<Transform>().First(r => r.Find("name").GetComponent<TMP_Text>().text.StartsWith("$item_copper")).GetComponent<Button>().Press();
            ZoneSystem.instance.RemoveGlobalKey(Key("Copper"));
            StoreGui.instance.m_buyButton.Press();
            ZoneSystem.instance.SetGlobalKey(Key("Copper"));
            // None of the refused purchases spent coins or copper stock.
            Assert.Equal(60, player.Count("Coins"));
            Assert.Equal(30, visit.GetInt("tm.stock.Copper"));

            // With 31 single Resin items in the inventory, the 25-wood purchase adds nothing.
            for (int slot = 0; slot < 31; slot++) player.GetInventory().AddItem("Resin", 1, 1, 0, 0, "", false, false);
            Engine.Run(1.1f);
            Buy("$item_wood ×25");
            Assert.Equal(0, player.Count("Wood"));
            // Even with one slot freed and 10 Copper held, the copper purchase is refused. Coins,
            // carried copper and stock stay unchanged, and tm.buyVoice stays 0.
            player.GetInventory().RemoveItem("$item_resin", 1);
            player.Give("Copper", 10);
            Buy("$item_copper (");
            Assert.Equal(60, player.Count("Coins"));
            Assert.Equal(10, player.Count("Copper"));
            Assert.Equal(30, visit.GetInt("tm.stock.Copper"));
            Assert.Equal(0f, visit.GetFloat("tm.buyVoice"));
        }

        [Fact]
        public void ThePanelFiltersByCategoryAndFlipsHisMusicAndVoice()
        {
            Player player = World.Start();
            OpenShop(player, "Wood", "DeerHide", "Copper");
            Transform panel = StoreGui.instance.m_rootPanel.transform.Find("MerchantCategories");
            Button Named(string name) => panel.Find(name).GetComponent<Button>();
            // The pressed category button becomes non-interactable to show it is current. Ores
            // leaves both copper rows, and All brings back all eight.
            Named("Category_Wood").Press();
            Assert.Equal(new[] { "$item_wood", "$item_wood ×25" }, Labels());
            Assert.False(Named("Category_Wood").interactable);
            Assert.True(Named("Category_All").interactable);
            Named("Category_Ores").Press();
            Assert.Equal(2, Labels().Length);
            Assert.All(Labels(), l => Assert.StartsWith("$item_copper", l));
            Named("Category_All").Press();
            Assert.Equal(8, Labels().Length);

            TMP_Text Label(string name) => Named(name).GetComponentInChildren<TMP_Text>();
            // Each mute button flips its plugin config entry and relabels itself; pressing
            // MuteVoice twice restores "Voice: ON".
            Assert.Equal("Music: ON", Label("MuteMusic").text);
            Named("MuteMusic").Press();
            Assert.True(Plugin.MuteMusic.Value);
            Assert.Equal("Music: OFF", Label("MuteMusic").text);
            Named("MuteVoice").Press();
            Assert.True(Plugin.MuteVoice.Value);
            Assert.Equal("Voice: OFF", Label("MuteVoice").text);
            Named("MuteVoice").Press();
            Assert.Equal("Voice: ON", Label("MuteVoice").text);
        }
    }
}
