/*
 * Checks the server side of a visit: which requests it accepts or refuses, what the visit object
 * records, and how the merchant walks, restocks, greets, answers toasts, leaves and rests.
 * Requests go out either directly, as the TM.BeetleCamp routed RPC with a hand-built package, or
 * indirectly, by placing a sign through the World helpers. Results are read from Server.Active,
 * the visit currently running, and from Server.Progress, which outlasts single visits. Tests drive
 * time with Engine.Run and ZNet net time, so day boundaries and rest periods are crossed at once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TravelingMerchant.Tests
{
    public class VisitTests
    {
        /// <summary>
        /// Returns count + 1 evenly spaced points including both ends, where count is the distance
        /// over step, rounded up. From z = 97.5 to z = 64.5 with step 1, that gives 33 segments and
        /// 34 points.
        /// </summary>
        static List<Vector3> Line(Vector3 from, Vector3 to, float step = 1f)
        {
            int count = Mathf.CeilToInt(Vector3.Distance(from, to) / step);
            return Enumerable.Range(0, count + 1).Select(i => Vector3.Lerp(from, to, i / (float)count)).ToList();
        }

        /// <summary>
        /// Runs 2.1 s, then writes the sign id, an empty ZDOID, the seat, the point count and each
        /// point, in that order. It invokes the RPC and reports whether any visit is active. A
        /// visit that was already running also yields true.
        /// </summary>
        static bool Ask(ZDO sign, Vector3 seat, List<Vector3> route)
        {
            Engine.Run(2.1f);
            var package = new ZPackage();
            package.Write(sign.m_uid); package.Write(ZDOID.None); package.Write(seat);
            package.Write(route.Count);
            foreach (Vector3 point in route) package.Write(point);
            ZRoutedRpc.instance.InvokeRoutedRPC("TM.BeetleCamp", package);
            return Server.Active != null;
        }

        [Fact]
        public void TheServerStartsAVisitOnlyForARequestThatPassesEveryCheck()
        {
            Player player = World.Start();
            // The seat is 2.5 units past the sign, at z = 64.5, and the route starts 33 units
            // further out.
            Vector3 at = new(0, 0, 62), seat = at + Vector3.forward * 2.5f, start = seat + Vector3.forward * 33f;
            ZDO sign = player.PlaceSign(at).GetComponent<ZNetView>().GetZDO();
            ZDO plain = player.PlacePiece(ZNetScene.instance.GetPrefab("sign"), at, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            List<Vector3> route = Line(start, seat);

            // Each refused request changes one thing. In order: a plain sign, the player 72 units
            // from the sign, a seat 1.5 or 5.5 units from it instead of 2.5, and sloped ground.
            Assert.False(Ask(plain, seat, route));
            player.transform.position = new Vector3(0, 0, -10);
            Assert.False(Ask(sign, seat, route));
            player.transform.position = Vector3.zero;
            Assert.False(Ask(sign, at + Vector3.forward * 1.5f, Line(start, at + Vector3.forward * 1.5f)));
            Assert.False(Ask(sign, at + Vector3.forward * 5.5f, Line(start, at + Vector3.forward * 5.5f)));
            // Ground rising 0.3 per unit of |x| makes the site uneven; it is set flat again before
            // the next check.
            ZoneSystem.instance.m_groundHeight = p => Mathf.Abs(p.x) * .3f;
            Assert.False(Ask(sign, seat, route));
            ZoneSystem.instance.m_groundHeight = p => 0f;
            // Three more refusals: a route only 20 units long, a 60-unit detour out and back, and
            // a two-point route with a 33-unit gap.
            Assert.False(Ask(sign, seat, Line(seat + Vector3.forward * 20f, seat)));
            var detour = Line(start, start + Vector3.right * 60f, 4f).Concat(Line(start + Vector3.right * 60f, start, 4f)).Concat(Line(start, seat, 4f)).ToList();
            Assert.False(Ask(sign, seat, detour));
            Assert.False(Ask(sign, seat, new List<Vector3> { start, seat }));
            // Raising one middle point by 3.5 units is also refused.
            var steep = Line(start, seat); steep[10] += Vector3.up * 3.5f;
            Assert.False(Ask(sign, seat, steep));

            // The unchanged request is accepted once every variant has been refused.
            Assert.True(Ask(sign, seat, route));
            ZDO visit = Server.Active;
            // The stored path keeps every sent point, the seat is stored as sent, and the rotation
            // faces -z. A new visit here gets speed 0.85, discount 25 and copper stock 30.
            Assert.Equal(route.Count, Server.ReadPath(visit).Count);
            Assert.Equal(seat, visit.GetVec3("tm.seat", Vector3.zero));
            Assert.True(Quaternion.Angle(Quaternion.LookRotation(Vector3.back), visit.GetQuaternion("tm.rotation", Quaternion.identity)) < 1f);
            Assert.Equal(.85f, visit.GetFloat("tm.speed"));
            Assert.Equal(25, visit.GetInt("tm.discount"));
            Assert.Equal(30, visit.GetInt("tm.stock.Copper"));
            // The offer and visit time are copied to Server.Progress, which the rest check later
            // reads.
            Assert.Equal(visit.GetString("tm.offer"), Server.Progress.GetString("tm.lastOffer"));
            Assert.True(Server.Progress.GetFloat("tm.lastVisitAt", -1) > 0);

            // With no rest days, a second accepted request keeps the same visit active, and only
            // one merchant object exists.
            Plugin.RestDays.Value = 0;
            Assert.True(Ask(sign, seat, route));
            Assert.Same(visit, Server.Active);
            var all = new List<ZDO>(); int scan = 0;
            ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Merchant, all, ref scan);
            Assert.Single(all);
        }

        [Fact]
        public void ASignBuiltNearThePlayerBringsBeedleToHisSeat()
        {
            Player player = World.Start();
            MerchantBody beedle = player.Invite();
            ZDO visit = Server.Active;
            Assert.Same(visit, beedle.VisitData);
            // After he sits, the walked path measures 30 to 45 units. The visit's position equals
            // its seat, and his body is within 0.1 of it.
            float length = MerchantNavigation.Length(Server.ReadPath(visit));
            Assert.InRange(length, 30f, 45f);
            Assert.Equal(visit.GetVec3("tm.seat", Vector3.one), visit.GetPosition());
            Assert.True(Vector3.Distance(beedle.transform.position, visit.GetPosition()) < .1f);
        }

        [Fact]
        public void HeWalksAtHisSpeedRestocksDailyAndLeavesWhenTheSignIsDestroyed()
        {
            Player player = World.Start();
            GameObject sign = player.Summon();
            ZDO visit = Server.Active;
            Engine.Run(10f);
            // Expected distance is net time since tm.start times tm.speed, e.g. 10 s at 0.85 gives
            // 8.5 units. The point that far along the stored path must lie within 0.5 of the visit
            // position.
            float walked = (float)(Server.Now - visit.GetFloat("tm.start")) * visit.GetFloat("tm.speed");
            Assert.True(Vector3.Distance(Server.Along(Server.ReadPath(visit), walked, out _), visit.GetPosition()) < .5f);

            Assert.True(Engine.Run(60f, () => World.Beedle() && World.Beedle().CurrentMotion == "SeatedIdle"));
            visit.Set("tm.stock.Copper", 3);
            double day = EnvMan.instance.m_dayLengthSec;
            // Moves net time one second past the next multiple of the day length, e.g. Now 100
            // with a 1800 s day gives 1801. The crossed day boundary restocks copper from 3 to 30.
            ZNet.instance.SetNetTime((System.Math.Floor(Server.Now / day) + 1) * day + 1);
            Engine.Run(1f);
            Assert.Equal(30, visit.GetInt("tm.stock.Copper"));

            // Removing the sign while he is seated sets tm.leave without tm.abort. He then walks
            // off, and both the active visit and his object are gone within 80 s.
            sign.GetComponent<ZNetView>().Destroy();
            Engine.Run(1f);
            Assert.True(visit.GetFloat("tm.leave") > 0);
            Assert.False(visit.GetBool("tm.abort"));
            Assert.True(Engine.Run(80f, () => Server.Active == null && !World.Beedle()));
            Assert.False(visit.IsValid());
        }

        [Fact]
        public void HeTurnsBackAtOnceWhenTheSignGoesWhileHeWalksIn()
        {
            Player player = World.Start();
            GameObject sign = player.Summon();
            ZDO visit = Server.Active;
            Engine.Run(5f);
            // Captured five seconds into the walk-in. After the sign goes, tm.abort is set, and
            // four seconds later he is farther from the seat than before, so he turned back.
            Vector3 seat = visit.GetVec3("tm.seat", Vector3.zero), reached = visit.GetPosition();
            sign.GetComponent<ZNetView>().Destroy();
            Engine.Run(1f);
            Assert.True(visit.GetBool("tm.abort"));
            Assert.True(visit.GetFloat("tm.leave") > 0);
            Engine.Run(4f);
            Assert.True(Vector3.Distance(visit.GetPosition(), seat) > Vector3.Distance(reached, seat));
            Assert.True(Engine.Run(30f, () => Server.Active == null));
        }

        [Fact]
        public void APlayerNearbyIsToldHeHasArrivedOnce()
        {
            Player player = World.Start();
            player.Invite();
            Engine.Run(12f);
            // The arrival line is posted to chat exactly once, and "Hello!" is shouted two units
            // above tm.home.
            Assert.Single(Chat.instance.m_chatBuffer, "<color=#ffd479>Beedle: I've arrived!</color>");
            var hello = Assert.Single(Chat.instance.m_worldTexts, t => t.m_text == "Hello!");
            Assert.Equal(Talker.Type.Shout, hello.m_type);
            Assert.True(Vector3.Distance(hello.m_position, Server.Active.GetVec3("tm.home", Vector3.zero) + Vector3.up * 2f) < .01f);

            // With the player moved to z = -150 before arrival, nothing is posted to chat.
            player = World.Start();
            player.Summon();
            player.transform.position = new Vector3(0, 0, -150);
            Engine.Run(12f);
            Assert.Empty(Chat.instance.m_chatBuffer);
        }

        [Fact]
        public void AToastWithATankardNearHisSeatIsAnsweredAtMostOnceInFiveSeconds()
        {
            Player player = World.Start();
            player.Give("Tankard", 1);
            ItemDrop.ItemData tankard = player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Tankard");
            player.Summon();
            var arrival = World.Beedle().GetComponent<MerchantArrival>();
            // A toast while he is still walking in is not answered.
            player.EquipItem(tankard);
            player.StartEmote("toast");
            Engine.Run(2f);
            Assert.Equal(0, arrival.ToastAnnouncements);

            player.UnequipItem(tankard);
            Assert.True(Engine.Run(60f, () => World.Beedle().CurrentMotion == "SeatedIdle"));
            Engine.Run(2f);
            // Seated, he ignores a toast from 3 units behind the seat without a tankard. With one,
            // the first toast is answered, a second one a second later is not, and one five
            // seconds after that is.
            player.transform.position = Server.Active.GetVec3("tm.seat", Vector3.zero) + Vector3.back * 3f;
            player.StartEmote("toast");
            Engine.Run(1f);
            Assert.Equal(0, arrival.ToastAnnouncements);

            player.EquipItem(tankard);
            player.StartEmote("toast");
            Engine.Run(1f);
            Assert.Equal(1, arrival.ToastAnnouncements);
            Assert.Equal("Beedle\nSkål!", arrival.ToastCaption);
            player.StartEmote("toast");
            Engine.Run(1f);
            Assert.Equal(1, arrival.ToastAnnouncements);
            Engine.Run(5f);
            player.StartEmote("toast");
            Engine.Run(1f);
            Assert.Equal(2, arrival.ToastAnnouncements);
        }

        [Fact]
        public void AfterAVisitBeedleRestsForRestDaysBetweenVisits()
        {
            Player player = World.Start();
            GameObject sign = player.Summon();
            Engine.Run(2f);
            sign.GetComponent<ZNetView>().Destroy();
            Assert.True(Engine.Run(60f, () => Server.Active == null));
            // A new sign right after the visit ends starts nothing within 10 s. Setting net time
            // to tm.lastVisitAt plus one day length lets a visit start, with the RestDays value
            // this world starts with.
            player.PlaceSign(new Vector3(6, 0, 0));
            Assert.False(Engine.Run(10f, () => Server.Active != null));
            ZNet.instance.SetNetTime(Server.Progress.GetFloat("tm.lastVisitAt") + EnvMan.instance.m_dayLengthSec);
            Assert.True(Engine.Run(10f, () => Server.Active != null));
        }
    }
}
