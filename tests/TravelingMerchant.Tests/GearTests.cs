/*
 * Checks the Wanderer's staff and Njord's belt. The staff's stride effect reaches its holder and
 * living players nearby without stacking. The belt turns the wind to blow from astern of a ship
 * its wearer steers. Each test starts a fresh world and runs the engine for a few seconds after
 * every change, so the effects can be applied or dropped.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TravelingMerchant.Tests
{
    public class GearTests
    {
        /// <summary>
        /// Equips the last matching item, which is the one just added when the player already held
        /// some; a refused equip fails the test at once.
        /// </summary>
        static ItemDrop.ItemData Equip(Player player, string item)
        {
            player.Give(item, 1);
            var data = player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == item);
            Assert.True(player.EquipItem(data));
            return data;
        }

        static Player Companion(Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), at, Quaternion.identity).GetComponent<Player>();

        static bool Striding(Player player) => player.GetSEMan().HaveStatusEffect(MerchantStaff.Stride.GetStableHashCode());

        [Fact]
        public void TheStaffGivesItsHolderAndPlayersWithinSixteenMetresTheStrideOnce()
        {
            Player player = World.Start();
            var staff = Equip(player, MerchantStaff.Name);
            Engine.Run(3f);
            Assert.True(Striding(player));
            // Base run speed 7 raised by five per cent gives 7.35.
            Assert.Equal(7f * 1.05f, player.GetRunSpeed(), 3);

            // A second staff ten metres away adds no second effect and no more speed.
            Player holder = Companion(new Vector3(10, 0, 0));
            Equip(holder, MerchantStaff.Name);
            Engine.Run(3f);
            Assert.Single(player.GetSEMan().GetStatusEffects());
            Assert.Equal(7f * 1.05f, player.GetRunSpeed(), 3);

            // Without its own staff the player keeps the stride from the holder ten metres off and
            // loses it at twenty. At zero health the player gets none, even with the holder five
            // metres away.
            player.UnequipItem(staff);
            Engine.Run(3f);
            Assert.True(Striding(player));
            holder.transform.position = new Vector3(20, 0, 0);
            Engine.Run(3f);
            Assert.False(Striding(player));
            Assert.Equal(7f, player.GetRunSpeed(), 3);

            holder.transform.position = new Vector3(5, 0, 0);
            player.m_health = 0;
            Engine.Run(3f);
            Assert.False(Striding(player));
        }

        [Fact]
        public void NjordsGearMakesTheWindBlowFromBehindTheShipItsWearerSteers()
        {
            Player player = World.Start();
            var ship = new GameObject("Karve", typeof(Ship), typeof(ShipControlls)).GetComponent<Ship>();
            ship.m_shipControlls = ship.GetComponent<ShipControlls>();
            // Turned half a turn, the ship faces world back, so a tailwind blows along
            // Vector3.back.
            ship.transform.rotation = Quaternion.Euler(0, 180, 0);
            var belt = Equip(player, "TailwindBelt");
            Engine.Run(1f);
            var zdo = player.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.GetBool("selbedor.tailwindgear.equipped"));
            Assert.True(player.GetSEMan().HaveStatusEffect("NjordsFavor".GetStableHashCode()));

            void Sails(Vector3 wind, float strength)
            {
                // Divides the angle factor out of the sail force to compare it with wind times
                // strength, and checks the wind angle against the wind's heading in the ship's own
                // frame.
                Engine.Run(.2f);
                Assert.True(Vector3.Distance(wind * strength, ship.GetSailForce(1f, .02f) / ship.GetWindAngleFactor()) < .001f);
                Assert.True(Vector3.Distance(wind, ship.m_sailDirection) < .001f);
                Assert.Equal(Mathf.Atan2(ship.transform.InverseTransformDirection(wind).x, ship.transform.InverseTransformDirection(wind).z) * Mathf.Rad2Deg, ship.GetWindAngle(), 2);
            }
            Sails(Vector3.right, .5f);
            player.Interact(ship.gameObject, false, false);
            Sails(Vector3.back, 1f);
            Assert.Equal(1f, ship.GetWindAngleFactor(), 3);

            player.UnequipItem(belt);
            Sails(Vector3.right, .5f);
            Assert.False(zdo.GetBool("selbedor.tailwindgear.equipped"));

            player.Interact(ship.gameObject, false, false);
            Player sailor = Companion(new Vector3(1, 0, 0));
            sailor.m_playerID = 2;
            // The sailor has only the equipped flag in its ZDO and no gear, yet its steering
            // brings the tailwind back.
            sailor.GetComponent<ZNetView>().GetZDO().Set("selbedor.tailwindgear.equipped", true);
            ship.m_shipControlls.Interact(sailor, false, false);
            Sails(Vector3.back, 1f);
        }
    }
}
