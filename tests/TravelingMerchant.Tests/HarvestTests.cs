/*
 * Checks how the server counts resources toward unlocking them in the merchant's stock. Counted
 * sources are mined ore the player picks up, plain pickups such as wood, crafted items, reports
 * sent over the TM.Found and TM.Crafted routed RPCs, and items already in chests when a world is
 * first met. Counts are read from the server's progress ZDO and unlocks from global keys.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TravelingMerchant.Tests
{
    public class HarvestTests
    {
        static int Counted(string resource) => Server.Progress.GetInt(MerchantEconomy.CountPrefix + resource);
        static bool Unlocked(string resource) => ZoneSystem.instance.GetGlobalKey(MerchantEconomy.Key(resource));

        /// <summary>
        /// Places the rock two metres ahead and damages it through whichever breakable component it
        /// has. After one frame it returns only the item drops that were not there before.
        /// </summary>
        static ItemDrop[] Mine(Player player, string rock)
        {
            var before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(rock), player.transform.position + Vector3.forward * 2f, Quaternion.identity);
            var hit = new HitData { m_point = go.transform.position };
            go.GetComponent<MineRock5>()?.Damage(hit); go.GetComponent<MineRock>()?.Damage(hit); go.GetComponent<Destructible>()?.Damage(hit);
            Engine.Step();
            return Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Except(before).ToArray();
        }

        static ItemDrop Spawn(Player player, string item, bool cheated = false)
        {
            var drop = Object.Instantiate(ObjectDB.instance.GetItemPrefab(item), player.transform.position + Vector3.right, Quaternion.identity).GetComponent<ItemDrop>();
            ItemDrop.OnCreateNew(drop, cheated);
            return drop;
        }

        static void PickUp(Player player, params ItemDrop[] drops)
        {
            foreach (var drop in drops) Assert.True(player.Pickup(drop.gameObject));
            Engine.Step();
        }

        [Fact]
        public void MinedOrePickedUpUnlocksItsMetalAndCopperWithTinUnlocksBronze()
        {
            Player player = World.Start();
            while (!Unlocked("Copper")) PickUp(player, Mine(player, "rock4_copper"));
            // Copper is mined until its key is set, and the count is then exactly 20, the default
            // RequiredFound, although one rock yields 3. Counting therefore stops at the
            // threshold. Every picked-up item carries the tm.mined mark.
            Assert.Equal(20, Counted("Copper"));
            Assert.True(player.GetInventory().GetAllItems().All(i => i.m_customData.ContainsKey("tm.mined")));
            // Copper alone leaves bronze locked; bronze unlocks once tin also reaches its
            // threshold, and then shows among the unlocked stock.
            Assert.False(Unlocked("Bronze"));
            PickUp(player, Mine(player, "MineRock_Obsidian"));
            Assert.Equal(3, Counted("Obsidian"));
            while (!Unlocked("Tin")) PickUp(player, Mine(player, "MineRock_Tin"));
            Assert.True(Unlocked("Bronze"));
            Assert.Contains("Bronze", MerchantEconomy.Stock.Where(MerchantEconomy.Unlocked));
        }

        [Fact]
        public void DroppedCheatedUnminedRefinedFarAndRepeatedPickupsCountNothing()
        {
            Player player = World.Start();
            // One copper rock counts 3, and each later copper pickup here must leave that
            // unchanged. These are: the same ore dropped and taken back, spawned ore never mined,
            // refined copper, mined ore flagged as cheated, and a mined drop picked up from ten
            // metres away.
            PickUp(player, Mine(player, "rock4_copper"));
            Assert.Equal(3, Counted("Copper"));
            var ore = player.GetInventory().GetAllItems().Single();
            player.DropItem(player.GetInventory(), ore, 3);
            PickUp(player, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
            PickUp(player, Spawn(player, "CopperOre"), Spawn(player, "Copper"));
            PickUp(player, Mine(player, "rock4_copper").Select(d => { ItemDrop.OnCreateNew(d, true); return d; }).ToArray());
            ItemDrop far = Mine(player, "rock4_copper")[0];
            player.transform.position = far.transform.position + Vector3.back * 10f;
            Engine.Step();
            PickUp(player, far);
            Assert.Equal(3, Counted("Copper"));
            player.transform.position = Vector3.zero;
            Engine.Step();
            // Wood counts even though it was spawned rather than mined.
            PickUp(player, Spawn(player, "Wood"));
            Assert.Equal(1, Counted("Wood"));

            // A hand-built TM.Found report carries a made-up drop id, the item name, amount 5, the
            // position and a false flag. Sending it twice counts 5 once, taking wood from 1 to 6.
            var found = new ZPackage();
            found.Write(new ZDOID(ZDOMan.GetSessionID(), 999)); found.Write("Wood"); found.Write(5); found.Write(player.transform.position); found.Write(false);
            ZRoutedRpc.instance.InvokeRoutedRPC("TM.Found", found);
            ZRoutedRpc.instance.InvokeRoutedRPC("TM.Found", found);
            Assert.Equal(6, Counted("Wood"));
            // Once the routed-RPC instance is replaced and a second of frames runs, the same
            // report still adds nothing.
            ZRoutedRpc.instance = new ZRoutedRpc();
            Engine.Run(1f);
            ZRoutedRpc.instance.InvokeRoutedRPC("TM.Found", found);
            Assert.Equal(6, Counted("Wood"));
        }

        static Recipe Recipe(string item, int amount, string from)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
            recipe.m_amount = amount;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(from).GetComponent<ItemDrop>(), m_amount = 1 } };
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        [Fact]
        public void CraftingATrackedItemCountsTheCraftedAmountOnce()
        {
            Player player = World.Start();
            Recipe scraps = Recipe("LeatherScraps", 2, "Resin"), bronze = Recipe("Bronze", 1, "Resin");
            player.Give("Resin", 10);
            // Crafting two scraps counts 2 and crafting bronze counts nothing. A craft given the
            // existing scraps as second argument adds nothing, and neither does a craft with
            // placement costs turned off.
            InventoryGui.instance.Craft(scraps);
            Assert.Equal(2, Counted("LeatherScraps"));
            InventoryGui.instance.Craft(bronze);
            Assert.Equal(0, Counted("Bronze"));
            var made = player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "LeatherScraps");
            InventoryGui.instance.Craft(scraps, made);
            player.m_noPlacementCost = true;
            InventoryGui.instance.Craft(scraps);
            Assert.Equal(2, Counted("LeatherScraps"));

            // A TM.Crafted report sent by hand is ignored.
            var stale = new ZPackage();
            stale.Write(1); stale.Write("LeatherScraps"); stale.Write(2);
            ZRoutedRpc.instance.InvokeRoutedRPC("TM.Crafted", stale);
            Assert.Equal(2, Counted("LeatherScraps"));
        }

        [Fact]
        public void FreshItemsInChestsCountOnceWhenThePluginFirstMeetsAWorld()
        {
            Player player = World.Start();
            player.Give("Wood", 10);
            var chest = player.PlacePiece(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(3, 0, 0), Quaternion.identity).GetComponent<Container>().GetInventory();
            ItemDrop.ItemData Item(string name, int stack) { var i = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone(); i.m_stack = stack; return i; }
            chest.AddItem(Item("DeerHide", 15));
            // The ten hides marked tm.previouslyOwned and the thirty cheated troll hides must not
            // count; only the fifteen fresh deer hides do.
            var owned = Item("DeerHide", 10); owned.m_customData["tm.previouslyOwned"] = "1"; chest.AddItem(owned);
            var cheated = Item("TrollHide", 30); cheated.m_cheated = true; chest.AddItem(cheated);
            chest.AddItem(Item("Wood", 45));

            // Destroying the progress ZDO and replacing the routed-RPC instance makes the plug-in
            // meet the world anew, and a second later the chest is imported. The 15 deer hides
            // stay below 20 and leave hides locked, while the 45 wood count only 20 and unlock
            // wood.
            ZDOMan.instance.DestroyZDO(Server.Progress);
            ZRoutedRpc.instance = new ZRoutedRpc();
            Engine.Run(1f);
            Assert.Equal(15, Counted("DeerHide"));
            Assert.Equal(0, Counted("TrollHide"));
            Assert.Equal(20, Counted("Wood"));
            Assert.True(Unlocked("Wood"));
            Assert.False(Unlocked("DeerHide"));
            Assert.True(Server.Progress.GetBool("tm.supplyCatalogImported"));

            // With the import flag set, five more hides and another restart change nothing.
            chest.AddItem(Item("DeerHide", 5));
            ZRoutedRpc.instance = new ZRoutedRpc();
            Engine.Run(1f);
            Assert.Equal(15, Counted("DeerHide"));
        }
    }
}
