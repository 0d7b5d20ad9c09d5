/*
 * Checks what loading the plug-in leaves behind: the config file with its sections and defaults,
 * the merchant and record prefabs, the staff, and the beetle sign on the hammer. It also checks
 * Njord's gear, which is skipped when a sailing mod is loaded, and Harmony patches that go away on
 * reset. The last test writes old config files into fresh folders to check which old defaults are
 * migrated.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace TravelingMerchant.Tests
{
    public class LoadingTests
    {
        static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");

        [Fact]
        public void LoadingRegistersTheMerchantHisShopItemsAndWritesTheConfig()
        {
            // Each setting is checked as text in the written file, including one setting's range
            // comment of 5 to 75.
            World.Start();
            string config = File.ReadAllText(ConfigFile);
            foreach (string setting in new[] { "[Audio]", "[Support]", "[Server]", "MusicVolume = 0.35", "VoiceVolume = 1", "MuteMusic = false", "MuteVoice = false", "Diagnostics = false",
                "RestDaysBetweenVisits = 1", "MetalUnitsPerVisit = 30", "VisitDiscountPercent = 25", "RequiredFound = 20", "RequiredHidesFound = 20", "RequiredSeedsFound = 20",
                "RequiredEquipmentFound = 5", "BonfireRadius = 7", "VisitDurationSeconds = 300", "SpawnDistance = 32", "# Acceptable value range: From 5 to 75" })
                Assert.Contains(setting, config);

            GameObject merchant = ZNetScene.instance.GetPrefab(Plugin.Merchant);
            var view = merchant.GetComponent<ZNetView>();
            Assert.True(view.m_persistent && view.m_distant);
            var trader = merchant.GetComponent<Trader>();
            Assert.False(trader.enabled);
            Assert.Equal("Beedle", trader.m_name);
            Assert.Empty(trader.m_randomBuy); Assert.Empty(trader.m_randomSell);
            Assert.NotNull(merchant.GetComponent<MerchantBody>());
            Assert.True(ZNetScene.instance.GetPrefab(Plugin.Record).GetComponent<ZNetView>());

            var staff = ObjectDB.instance.GetItemPrefab(MerchantStaff.Name).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Wanderer's staff", staff.m_name);
            Assert.IsType<SE_MerchantStride>(staff.m_equipStatusEffect);
            Assert.True(ObjectDB.instance.GetStatusEffect(MerchantStaff.Stride.GetStableHashCode()));

            GameObject sign = ZNetScene.instance.GetPrefab(BeetleSign.Name);
            var piece = sign.GetComponent<Piece>();
            Assert.Contains(sign, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            Assert.Equal(new[] { "Wood:10", "Resin:2" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

            Assert.True(ObjectDB.instance.GetItemPrefab("TailwindBelt"));
            Assert.True(ObjectDB.instance.GetItemPrefab("TailwindCharm"));
            Assert.True(ObjectDB.instance.GetStatusEffect("NjordsFavor".GetStableHashCode()));

            // At least one StoreGui method is patched after loading, and Engine.Reset must leave
            // no patch owned by Plugin.Id.
            Assert.Contains(HarmonyLib.Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(StoreGui));
            Engine.Reset();
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
        }

        [Theory]
        [InlineData("selbedor.sailingprogression")]
        [InlineData("selbedor.tailwindgear")]
        public void NjordsGearIsLeftToTheSailingModsWhenEitherIsLoaded(string other)
        {
            // Passing either sailing mod's id as a loaded plug-in keeps both tailwind items out of
            // ObjectDB.
            World.Start(null, other);
            Assert.False(ObjectDB.instance.GetItemPrefab("TailwindBelt"));
            Assert.False(ObjectDB.instance.GetItemPrefab("TailwindCharm"));
        }

        [Fact]
        public void NjordsGearLooksApartFromTheVanillaItems()
        {
            World.Start();
            foreach (var (gear, vanilla) in new[] { ("TailwindBelt", "BeltStrength"), ("TailwindCharm", "Wishbone") })
            {
                GameObject ours = ObjectDB.instance.GetItemPrefab(gear), theirs = ObjectDB.instance.GetItemPrefab(vanilla);
                // Materials are compared as instances and by printed colour, so the tint must show
                // at ToString precision; the belt and charm must also differ from each other.
                Material mine = ours.GetComponentInChildren<Renderer>(true).sharedMaterial, original = theirs.GetComponentInChildren<Renderer>(true).sharedMaterial;
                Assert.NotSame(original, mine);
                Assert.NotEqual(original.color.ToString(), mine.color.ToString());
                Assert.NotSame(theirs.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], ours.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            }
            Assert.NotEqual(ObjectDB.instance.GetItemPrefab("TailwindBelt").GetComponentInChildren<Renderer>(true).sharedMaterial.color.ToString(),
                ObjectDB.instance.GetItemPrefab("TailwindCharm").GetComponentInChildren<Renderer>(true).sharedMaterial.color.ToString());
        }

        /// <summary>
        /// Writes a config into a fresh folder's BepInEx/config before starting, then returns rest
        /// days and required count as "days required".
        /// </summary>
        static string Started(string folder, string settings)
        {
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Id + ".cfg"), settings);
            World.Start(folder);
            return $"{Plugin.RestDays.Value} {Plugin.Required.Value}";
        }

        [Fact]
        public void MigrationsMoveOnlyTheOldDefaultsAndRunOnce()
        {
            // Old defaults of 2 days and 100 found both migrate, to 1 and 20.
            Assert.Equal("1 20", Started(World.NewFolder(), "[Server]\nRestDaysBetweenVisits = 2\nRequiredFound = 100\n"));
            // With both migration flags already set, 2 and 50 are kept.
            Assert.Equal("2 50", Started(World.NewFolder(), "[Server]\nRestDaysBetweenVisits = 2\nRequiredFound = 50\n[Support]\nDailyVisitCooldownMigrated = true\nMigratedSuppliesTo20 = true\n"));
            // After only MigratedTo50, a value of 50 still moves to 20, while 100 counts as the
            // player's own choice and stays.
            Assert.Equal("1 20", Started(World.NewFolder(), "[Server]\nRequiredFound = 50\n[Support]\nMigratedTo50 = true\n"));
            Assert.Equal("1 100", Started(World.NewFolder(), "[Server]\nRequiredFound = 100\n[Support]\nMigratedTo50 = true\n"));
            // A value that was never a default, such as 80, is kept.
            Assert.Equal("1 80", Started(World.NewFolder(), "[Server]\nRequiredFound = 80\n"));

            // The first start migrates the old values. Values set afterwards and read back from
            // the saved file must survive a second start, so migration runs only once.
            string folder = World.NewFolder();
            Started(folder, "[Server]\nRestDaysBetweenVisits = 2\nRequiredFound = 100\n");
            Plugin.RestDays.Value = 2; Plugin.Required.Value = 50;
            Assert.Equal("2 50", Started(folder, File.ReadAllText(ConfigFile)));
        }
    }
}
