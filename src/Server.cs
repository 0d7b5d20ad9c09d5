/*
 * Runs the server side of a traveling merchant visit: one persistent progress record ZDO and at
 * most one active merchant ZDO, with all visit state kept in "tm." keys on those objects. Routed
 * RPCs from clients feed it. Sign invitations create a visit, conversation messages hold the
 * merchant in place, and crafting and collection reports raise per-resource counts and set global
 * keys once a count reaches its requirement. Tick runs at most every 0.2 s. It loads or creates
 * the record, then moves the merchant by interpolating a stored route from elapsed world time.
 * Register must be called to wire the handlers, and Reset clears all static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TravelingMerchant {
    internal static class Server {
        /// <summary>
        /// Persistent record ZDO found or created in Tick; holds the resource counts under
        /// CountPrefix keys, the "tm.seen" list and the legacy import flags.
        /// </summary>
        internal static ZDO Progress;
        /// <summary>
        /// The current merchant ZDO, or null when no visit is running; set by BeetleCamp or by the
        /// load scan in Tick, cleared whenever the visit object is destroyed.
        /// </summary>
        internal static ZDO Active;
        /// <summary>
        /// Maps a sender's peer id to a realtimeSinceStartup expiry. Each open message pushes it 2
        /// s ahead, and the merchant is held in place while any lease remains.
        /// </summary>
        private static readonly Dictionary<long, float> conversationLeases = new Dictionary<long, float>();
        /// <summary>
        /// Highest accepted crafting nonce per sender; a report whose nonce is not strictly greater
        /// is dropped as a replay.
        /// </summary>
        private static readonly Dictionary<long, int> crafts = new Dictionary<long, int>();
        /// <summary>
        /// Time.time before which Tick does nothing, giving a 0.2 s cadence.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// Result buffer for the iterative record scan; together with scanIndex it lets the scan
        /// continue across several ticks.
        /// </summary>
        private static readonly List<ZDO> records = new List<ZDO>();
        private static int scanIndex;
        /// <summary>
        /// Time-skip state from the previous tick, so a non-sign visit is removed both during a
        /// skip and on the first tick after it ends.
        /// </summary>
        private static bool skippingTime;
        /// <summary>
        /// Time.time of each sender's last invitation, used to drop repeats within 2 s.
        /// </summary>
        private static readonly Dictionary<long, float> throttle = new Dictionary<long, float>();
        /// <summary>
        /// String forms of the drop ZDOIDs already counted by Found, persisted as a "|"-joined list
        /// in "tm.seen" so a drop counts once across restarts.
        /// </summary>
        private static readonly HashSet<string> collected = new HashSet<string>();
        /// <summary>
        /// Last accepted toast emote id per player, so one emote triggers at most one toast.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> emotes = new Dictionary<ZDOID, int>();

        /// <summary>
        /// Validates a sign invitation and, if every check passes, creates a sign visit. Packet
        /// order: sign id, an unused id, requested seat, point count, then that many route points.
        /// The checks cover the sign prefab, the player within 64 m of the sign and the route
        /// shape. The seat must be flat ground near the sign and the route's end, and the route
        /// must be long enough and start far enough away. Any failed check simply returns without
        /// changing state.
        /// </summary>
        private static void BeetleCamp(long sender, ZPackage pkg) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || Progress == null || Active != null ||
                !MerchantVisit.Ready(Progress, Now, EnvMan.instance.m_dayLengthSec)) return;
            // The timestamp is stored before any validation, so a rejected request also starts the
            // 2 s cooldown.
            if (throttle.TryGetValue(sender, out float at) && Time.time - at < 2f) return;
            throttle[sender] = Time.time;
            try {
                ZDO sign = ZDOMan.instance.GetZDO(pkg.ReadZDOID());
                // Read and discarded only to advance the packet to the seat vector.
                pkg.ReadZDOID();
                Vector3 requested = pkg.ReadVector3();
                int count = pkg.ReadInt();
                ZDO player = PlayerFor(sender);
                if (Plugin.Diagnostics.Value) {
                    Plugin.Instance.LogWarning(
                        "Beetle invitation: player=" + (player != null) + " sign=" + (sign != null) +
                        " count=" + count + " requested=" + requested);
                }
                // A route needs between 2 and 128 points; Along needs at least two and the stored
                // path format accepts at most 128.
                if (sign == null || player == null || count < 2 || count > 128)
                    return;
                if (count > 128 ||
                    sign.GetPrefab() != BeetleSign.Name.GetStableHashCode() ||
                    Vector3.Distance(player.GetPosition(), sign.GetPosition()) > 64f) return;
                List<Vector3> route = new List<Vector3>();
                for (int index = 0; index < count; index++) {
                    Vector3 point = pkg.ReadVector3();
                    // One non-finite point or one point more than 90 m from the sign rejects the
                    // whole route.
                    if (!Finite(point) || Vector3.Distance(point, sign.GetPosition()) > 90f) return;
                    route.Add(point);
                }
                // The seat must lie in a ring 1.8 to 5 m from the sign.
                if (!Finite(requested) || Vector3.Distance(requested, sign.GetPosition()) > 5f ||
                    Vector3.Distance(requested, sign.GetPosition()) < 1.8f) return;
                Quaternion rotation = BeedleGround.Facing(requested, sign.GetPosition(), sign.GetRotation());
                Vector3 ground; float spread;
                // The diagnostic call to Flat fills ground and spread only for logging; the check
                // below calls Flat again for the real decision.
                if (Plugin.Diagnostics.Value) {
                    Plugin.Instance.LogWarning(
                        "Beetle site: flat=" + BeedleGround.Flat(requested, rotation, out ground, out spread) +
                        " spread=" + spread + " end=" + route.Last() + " ground=" + ground + " distance=" +
                        Vector3.Distance(requested, sign.GetPosition()));
                    // When the route end and the seat differ by more than 0.4 m in height, every
                    // collider under the route end is logged to show what the client stood on.
                    if (Mathf.Abs(route.Last().y - requested.y) > .4f)
                        foreach (RaycastHit probe in Physics.RaycastAll(
                            route.Last() + Vector3.up * 2f, Vector3.down, 8f, -1,
                            QueryTriggerInteraction.Ignore))
                            Plugin.Instance.LogWarning("Floor probe: " + probe.collider.name + " y=" +
                                probe.point.y + " layer=" + LayerMask.LayerToName(
                                    probe.collider.gameObject.layer) + " character=" +
                                (probe.collider.GetComponentInParent<Character>() is {} character
                                    ? character.name : "") + " piece=" +
                                (probe.collider.GetComponentInParent<Piece>() is {} piece
                                    ? piece.name : ""));
                }
                // The route end must be within 0.35 m horizontally and 0.4 m vertically of the
                // ground found by Flat. For example, an end at (10,5,10) with ground at
                // (10.3,5.2,10) passes, being 0.3 m away horizontally and 0.2 m vertically.
                if (!BeedleGround.Flat(requested, rotation, out ground, out spread) ||
                    Vector3.ProjectOnPlane(route.Last() - ground, Vector3.up).magnitude > .35f ||
                    Mathf.Abs(route.Last().y - ground.y) > .4f) return;
                float length = MerchantNavigation.Length(route);
                if (Plugin.Diagnostics.Value)
                    Plugin.Instance.LogWarning("Beetle route: length=" + length + " start=" +
                        Vector3.Distance(route[0], ground) + " clear=" +
                        MerchantNavigation.ClearRoute(route));
                // Length must be 5 to 140 m and the start at least SpawnDistance minus 5 from the
                // seat; with SpawnDistance 40 the start must be 35 m or more away.
                if (length < 5f || length > 140f || Vector3.Distance(route[0], ground) <
                    Plugin.SpawnDistance.Value - 5f || !MerchantNavigation.ClearRoute(route)) return;
                // Consecutive points may be at most 8 m apart and differ by at most 3 m in height,
                // so no step jumps a gap or a cliff.
                for (int point = 1; point < route.Count; point++)
                    if (Vector3.Distance(route[point], route[point - 1]) > 8f ||
                        Mathf.Abs(route[point].y - route[point - 1].y) > 3f) return;
                // The merchant faces the sign horizontally; when the seat is within 0.1 m of
                // directly under the sign there is no usable direction, so the sign's rotation is
                // used instead.
                Vector3 direction = Vector3.ProjectOnPlane(sign.GetPosition() - ground, Vector3.up);
                Quaternion face = direction.sqrMagnitude > .01f ? Quaternion.LookRotation(direction) : sign.GetRotation();
                // The visit spawns at the route start and this session takes ownership; Persistent
                // keeps it across saves.
                Active = ZDOMan.instance.CreateNewZDO(route[0],
                    Plugin.Merchant.GetStableHashCode());
                Active.SetPrefab(Plugin.Merchant.GetStableHashCode());
                Active.Persistent = true;
                Active.Distant = true;
                Active.SetOwner(ZDOMan.GetSessionID());
                Active.Set("tm.beedle", true);
                Active.Set("tm.sign", sign.m_uid);
                Active.Set("tm.fire", ZDOID.None);
                Active.Set("tm.inviter", player.m_uid);
                Active.Set("tm.home", route[0]);
                Active.Set("tm.seat", ground);
                Active.Set("tm.rotation", face);
                Active.Set("tm.flatSite", true);
                Active.Set("tm.speed", .85f);
                // "tm.start" anchors the arrival clock: TickBeedle measures age from it minus
                // accumulated pause.
                Active.Set("tm.start", (float)Now);
                Active.Set("tm.idleSeed", (int)Now);
                // Writes the path and derives "tm.walk", the arrival walk time in seconds, from
                // its length and the speed.
                ReplaceRoute(Active, route);
                Active.Set("tm.musicAt", (float)Now);
                MerchantVisit.Initialize(Active, Progress);
                Progress.Set("tm.lastVisitAt", (float)Now);
                // Storing the current evening here keeps TickBeedle from restocking on its first
                // tick.
                Active.Set("tm.stockDay",
                    MerchantVisit.Evening(Now, EnvMan.instance.m_dayLengthSec));
            } catch (Exception x) {
                // Packet read errors land here and the request is rejected with a warning.
                Plugin.Instance.LogWarning("Rejected beetle-sign request: " + x.Message);
            }
        }
        /// <summary>
        /// Network time in seconds, or 0 when no network instance exists.
        /// </summary>
        internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d;
        /// <summary>
        /// True once world time reaches five day lengths; with a 1800 s day that is 9000 s. Tick
        /// removes non-sign visits before then.
        /// </summary>
        internal static bool OldEnough => EnvMan.instance && Now >= 5 * EnvMan.instance.m_dayLengthSec;


        /// <summary>
        /// Advances a sign visit by one tick. Age is time since "tm.start" minus paused time: the
        /// merchant walks in while age is below "tm.walk", then stays at the seat. Once "tm.leave"
        /// is set, travel counts from it. After the turn delay he walks the path in reverse, and
        /// the object is destroyed 2 s after that walk would end. Blocked moves, conversations and
        /// re-routing all work by adding to "tm.pause" or resetting the clocks.
        /// </summary>
        private static void TickBeedle() {
            ZDO data = Active;
            double leaving = data.GetFloat("tm.leave");
            float speed = MerchantMotion.SpeedFor(data);
            List<Vector3> path = ReadPath(data);
            // Along cannot interpolate fewer than two points, so the visit ends.
            if (path.Count < 2) {
                ZDOMan.instance.DestroyZDO(data);
                Active = null;
                return;
            }
            float walk = data.GetFloat("tm.walk");
            float pause = data.GetFloat("tm.pause");
            float age = (float)(Now - data.GetFloat("tm.start")) - pause;
            float refreshedAt = (float)Now;
            // Elapsed time since the last tick, clamped to 0..1 s; the first tick defaults to 0.2.
            // Ticks at 100.0 and 100.2 give 0.2, and a 5 s stall gives 1.
            float delta = Mathf.Clamp(refreshedAt - data.GetFloat("tm.tickAt", refreshedAt - .2f), 0, 1f);
            data.Set("tm.tickAt", refreshedAt);
            // A visit whose seat was not flat retries every 5 s, but not while leaving or trading.
            // The first seat from Seats that Find can reach replaces the route, and the arrival
            // clock restarts from the current position.
            if (leaving == 0 && !data.GetBool("tm.flatSite") && !data.GetBool("tm.interact") &&
                Now >= data.GetFloat("tm.flatRetry")) {
                data.Set("tm.flatRetry", refreshedAt + 5f);
                ZDO sign = ZDOMan.instance.GetZDO(data.GetZDOID("tm.sign"));
                if (sign != null && Pathfinding.instance)
                    foreach (Vector3 site in BeedleGround.Seats(sign, sign.GetPosition())) {
                        Vector3 now = data.GetPosition();
                        now.y = BeedleGround.Height(now, now.y);
                        if (!MerchantNavigation.Find(now, site, out List<Vector3> changed)) continue;
                        ReplaceRoute(data, changed);
                        data.Set("tm.start", refreshedAt);
                        data.Set("tm.pause", 0f);
                        data.Set("tm.paused", false);
                        data.Set("tm.seat", site);
                        data.Set("tm.rotation", BeedleGround.Facing(
                            site, sign.GetPosition(), sign.GetRotation()));
                        data.Set("tm.flatSite", true);
                        return;
                    }
            }
            // When the sign disappears during a visit, a merchant still walking in retreats.
            // Otherwise a route home is found and reversed, because leaving walks the stored path
            // backwards, which makes it start at his current spot. Departure then begins at once.
            if (leaving == 0 && ZDOMan.instance.GetZDO(data.GetZDOID("tm.sign")) == null) {
                if (age < walk) {
                    Retreat(path, Mathf.Max(0, age) * speed);
                    return;
                }
                if (MerchantNavigation.Find(data.GetPosition(),
                    data.GetVec3("tm.home", path[0]), out List<Vector3> route)) {
                    route.Reverse();
                    ReplaceRoute(data, route);
                    path = route;
                    walk = data.GetFloat("tm.walk");
                }
                data.Set("tm.leave", (float)Now);
                data.Set("tm.pause", 0f);
                data.Set("tm.paused", false);
                leaving = Now;
                pause = 0;
            }
            if (leaving == 0) CheckToasts();
            // While a conversation holds him, the rest of the tick is skipped; HoldConversation
            // adds the pause time so the clocks do not advance.
            if (HoldConversation(data, delta)) return;
            int evening = MerchantVisit.Evening(Now, EnvMan.instance.m_dayLengthSec);
            // When a new evening begins, every refined metal in stock is refilled to the
            // MetalStock setting.
            if (leaving == 0 && evening != data.GetInt("tm.stockDay")) {
                foreach (string item in MerchantEconomy.Stock.Where(MerchantEconomy.IsRefinedMetal))
                    data.Set("tm.stock." + item, Plugin.MetalStock.Value);
                data.Set("tm.stockDay", evening);
            }
            float travel = (float)(Now - leaving) - pause;
            // turn is the delay after "tm.leave" before walking out; after an abort it is the
            // stored return delay instead of the normal departure time.
            float turn = data.GetBool("tm.abort")
                ? data.GetFloat("tm.returnDelay", MerchantVisit.FarewellSeconds) : MerchantMotion.DepartureFor(data);
            if (leaving > 0 && travel > turn + walk + 2f) {
                ZDOMan.instance.DestroyZDO(data);
                Active = null;
                return;
            }
            // returning means walking along the route, either in or out; it is false while seated
            // or waiting to depart.
            bool returning = leaving > 0 ? travel >= turn : age < walk;
            List<Vector3> points = new List<Vector3>(path);
            if (leaving > 0) points.Reverse();
            float distance = leaving > 0
                ? Mathf.Max(0, travel - turn) * speed : Mathf.Max(0, age) * speed;
            Vector3 forward;
            Vector3 position = Along(points, distance, out forward);
            // Once arrived and not leaving, the position is pinned to the seat rather than the
            // route end.
            if (!returning && leaving == 0) position = data.GetVec3("tm.seat", path.Last());
            position.y = BeedleGround.Height(position, position.y);
            // If the next step is blocked, the tick's delta goes into pause so the distance along
            // the route stays frozen and movement resumes from the same spot.
            if (returning && !MerchantNavigation.Clear(data.GetPosition(), position)) {
                if (!data.GetBool("tm.paused")) {
                    data.Set("tm.paused", true);
                    data.Set("tm.waitStart", refreshedAt);
                    data.Set("tm.pausePosition", data.GetPosition());
                }
                data.Set("tm.pause", pause + delta);
                // A blocked outbound merchant that has waited 8 s is removed.
                if (leaving > 0 && Now - data.GetFloat("tm.waitStart") >= 8) {
                    ZDOMan.instance.DestroyZDO(data);
                    Active = null;
                    return;
                }
                // Re-routing is attempted at most every 2 s. On the way out the new route is
                // reversed, the delay is set to zero and "tm.leave" is reset, so travel restarts
                // at zero from his position. On the way in only the arrival clock restarts.
                if (Now >= data.GetFloat("tm.repathAt")) {
                    data.Set("tm.repathAt", refreshedAt + 2f);
                    Vector3 goal = leaving > 0
                        ? data.GetVec3("tm.home", path[0]) : data.GetVec3("tm.seat", path.Last());
                    if (MerchantNavigation.Find(data.GetPosition(), goal, out List<Vector3> changed)) {
                        if (leaving > 0) {
                            changed.Reverse();
                            data.Set("tm.abort", true);
                            data.Set("tm.returnDelay", 0f);
                            data.Set("tm.leave", refreshedAt);
                        } else
                            data.Set("tm.start", refreshedAt);
                        ReplaceRoute(data, changed);
                        data.Set("tm.pause", 0f);
                        data.Set("tm.paused", false);
                    }
                }
                return;
            }
            data.Set("tm.paused", false);
            data.SetPosition(position);
            // While seated he faces the stored seat rotation instead of the last segment
            // direction.
            if (!returning) forward = data.GetQuaternion("tm.rotation", Quaternion.identity) * Vector3.forward;
            if (forward.sqrMagnitude > .001f) data.SetRotation(Quaternion.LookRotation(forward));
            // "tm.musicAt" is stamped once, the first time he comes within 4 m of the route end.
            if (leaving == 0 && data.GetFloat("tm.musicAt") == 0 &&
                Vector3.Distance(position, path.Last()) < 4f)
                data.Set("tm.musicAt", (float)Now);
        }

        /// <summary>
        /// Handles a client opening or closing a conversation with the current visit; messages for
        /// any other visit id are ignored. Opening requires the sender's character within 2.3 m and
        /// the merchant not leaving.
        /// </summary>
        private static void Conversation(long sender, ZPackage packet) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || Active == null) return;
            ZDOID visit = packet.ReadZDOID();
            bool open = packet.ReadBool();
            if (visit != Active.m_uid) return;
            if (!open) { conversationLeases.Remove(sender); return; }
            ZDO player = PlayerFor(sender);
            if (player == null || Active.GetFloat("tm.leave") > 0 ||
                Vector3.Distance(player.GetPosition(), Active.GetPosition()) > 2.3f) return;
            // The first lease captures the spot and facing to hold. "tm.tradeStanding" is true
            // while stand time is under walk plus 4.8 s, which is still arriving or just arrived.
            if (conversationLeases.Count == 0 && !Active.GetBool("tm.interact")) {
                float standTime = (float)(Now - Active.GetFloat("tm.start")) -
                    Active.GetFloat("tm.pause");
                Active.Set("tm.tradeStanding",
                    standTime < Active.GetFloat("tm.walk") + 4.8f);
                Active.Set("tm.interactAt", (float)Now);
                Active.Set("tm.tradeSpot", Active.GetPosition());
                Active.Set("tm.tradeFace", Active.GetRotation());
                Active.Set("tm.interact", true);
                Active.Set("tm.resumeAt", 0f);
                if (Active.GetFloat("tm.musicAt") <= 0) Active.Set("tm.musicAt", Active.GetFloat("tm.start"));
            }
            // Each open message renews the lease for 2 s, so clients must keep sending while the
            // conversation lasts.
            conversationLeases[sender] = Time.realtimeSinceStartup + 2f;
        }

        /// <summary>
        /// Returns true while the merchant must stay put for trading. It first drops leases that
        /// expired, whose player is gone or more than 3 m away; the keys are copied to an array
        /// because entries are removed during the loop.
        /// </summary>
        private static bool HoldConversation(ZDO data, float delta) {
            foreach (long id in conversationLeases.Keys.ToArray()) {
                ZDO player = PlayerFor(id);
                if (conversationLeases[id] < Time.realtimeSinceStartup || player == null ||
                    Vector3.Distance(player.GetPosition(), data.GetPosition()) > 3f)
                    conversationLeases.Remove(id);
            }
            // A leaving merchant ends all conversations and is never held.
            if (data.GetFloat("tm.leave") > 0) { conversationLeases.Clear();
                data.Set("tm.interact", false); return false; }
            if (conversationLeases.Count == 0 && data.GetBool("tm.interact")) {
                data.Set("tm.interact", false);
                // A standing trade sets "tm.resumeAt" so he stays still for another 2.2 s after
                // the last lease ends.
                if (data.GetBool("tm.tradeStanding")) data.Set("tm.resumeAt", (float)Now);
            }
            if (data.GetBool("tm.interact") || (data.GetFloat("tm.resumeAt") > 0 &&
                Now - data.GetFloat("tm.resumeAt") < 2.2)) {
                // Adding delta to pause keeps age from growing, so the walk continues from the
                // same point once released.
                data.Set("tm.pause", data.GetFloat("tm.pause") + delta);
                data.SetPosition(data.GetVec3("tm.tradeSpot", data.GetPosition()));
                data.SetRotation(data.GetQuaternion("tm.tradeFace", data.GetRotation()));
                return true;
            }
            if (data.GetFloat("tm.resumeAt") > 0) { data.Set("tm.resumeAt", 0f);
                data.Set("tm.tradeStanding", false); }
            return false;
        }

        /// <summary>
        /// Counts a crafted item toward its resource requirement. The nonce must exceed the
        /// sender's last one, the name must be tracked and not a refined metal, and amount must be
        /// 1..1000. Some recipe in the object database must produce an item with that name.
        /// </summary>
        private static void Crafted(long sender, ZPackage packet) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || Progress == null || PlayerFor(sender) == null) return;
            try {
                int nonce = packet.ReadInt(); string name = packet.ReadString();
                int amount = packet.ReadInt();
                if (nonce < 1 || (crafts.TryGetValue(sender, out int seen) && nonce <= seen) ||
                    !MerchantEconomy.Tracked(name) || amount < 1 || amount > 1000 ||
                    MerchantEconomy.IsRefinedMetal(name)) return;
                if (!ObjectDB.instance.m_recipes.Any(r => r && r.m_item && r.m_item.name == name)) return;
                // The nonce is stored only after all checks pass, so rejected reports do not
                // consume it.
                crafts[sender] = nonce;
                int required = MerchantEconomy.Required(name);
                // The count is capped at the requirement: required 20, stored 15 and amount 10
                // gives 20, which also sets the global key.
                int total = Math.Min(required,
                    Progress.GetInt(MerchantEconomy.CountPrefix + name) + amount);
                Progress.Set(MerchantEconomy.CountPrefix + name, total);
                if (total >= required)
                    ZoneSystem.instance.SetGlobalKey(MerchantEconomy.Key(name));
            } catch (Exception error) { Plugin.Instance.LogWarning(
                "Rejected crafting discovery: " + error.Message); }
        }
        /// <summary>
        /// Returns true when Cover reports the point 1 m above the position, with a 0.5 radius, as
        /// not outside.
        /// </summary>
        internal static bool IsOutdoorBonfire(Vector3 position) {
            Cover.GetCoverForPoint(position + Vector3.up, out float _, out bool outside, .5f);
            return !outside;
        }

        /// <summary>
        /// Clears every static field and the related static helpers; after this the next Tick
        /// rescans for the record and any merchant.
        /// </summary>
        internal static void Reset() {
            Active = null; Progress = null; nextTick = 0; scanIndex = 0;
            records.Clear(); throttle.Clear(); collected.Clear(); emotes.Clear(); skippingTime = false;
            crafts.Clear(); conversationLeases.Clear(); MerchantConversation.Reset();
            MerchantTrade.Reset(); MerchantLegacyProgress.Reset(); MerchantCatalogMigration.Reset();
        }

        internal static void Register(ZRoutedRpc rpc) {
            rpc.Register<ZPackage>("TM.Conversation", Conversation);
            rpc.Register<ZPackage>("TM.Crafted", Crafted);
            rpc.Register<ZPackage>("TM.BeetleCamp", BeetleCamp);
            rpc.Register<ZPackage>("TM.Camp", Camp);
            rpc.Register<ZPackage>("TM.Found", Found);
            MerchantTrade.Register(rpc);
        }

        /// <summary>
        /// Maps a peer id to its character ZDO. The host's own session maps to the local player,
        /// other peers are found in the peer list, and an unknown id or missing character gives
        /// null.
        /// </summary>
        private static ZDO PlayerFor(long sender) {
            ZDOID id = sender == ZDOMan.GetSessionID() ? ZNet.instance.LocalPlayerCharacterID
                : (ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == sender)?.m_characterID ?? ZDOID.None);
            return id == ZDOID.None ? null : ZDOMan.instance.GetZDO(id);
        }

        /// <summary>
        /// Entry point called repeatedly on the server; only runs when the network, ZDO manager and
        /// environment exist, and at most every 0.2 s.
        /// </summary>
        internal static void Tick() {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                !EnvMan.instance || Time.time < nextTick) return;
            nextTick = Time.time + .2f;
            if (Progress == null) {
                // The iterative scan returns false until finished, so loading the record can span
                // several ticks.
                if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Record, records, ref scanIndex)) return;
                Progress = records.FirstOrDefault();
                if (Progress == null) {
                    // With no record in the world, a new persistent one is created at the origin.
                    Progress = ZDOMan.instance.CreateNewZDO(Vector3.zero,
                        Plugin.Record.GetStableHashCode());
                    Progress.SetPrefab(Plugin.Record.GetStableHashCode());
                    Progress.Persistent = true;
                }
                collected.UnionWith(Progress.GetString("tm.seen")
                    .Split(new [] {'|'}, StringSplitOptions.RemoveEmptyEntries));
                var all = new List<ZDO>(); int scan = 0;
                // The merchant scan is looped to completion in one tick. The first object flagged
                // as a sign visit is kept and every other merchant object, flagged or not, is
                // destroyed.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Merchant, all, ref scan)) { }
                Active = all.FirstOrDefault(z => z.GetBool("tm.beedle"));
                foreach (ZDO stale in all.Where(z => z != Active)) ZDOMan.instance.DestroyZDO(stale);
                // Setting global keys from stored counts brings the world's keys in line with the
                // record on load.
                ReconcileProgress(Progress);
                Progress.Set("tm.legacyImported", true);
                Progress.Set("tm.legacySeedsImported", true);
                MerchantLegacyProgress.Begin(Progress);
            }
            // Ownership is re-claimed every tick so this server keeps writing the record and the
            // visit.
            Progress.SetOwner(ZDOMan.GetSessionID());
            MerchantCatalogMigration.Tick(Progress);
            if (!Progress.GetBool("tm.legacyImported") || !Progress.GetBool("tm.legacySeedsImported"))
                MerchantLegacyProgress.Tick(Progress);
            bool nowSkipping = EnvMan.instance.IsTimeSkipping();
            // The skip state is tracked even without a visit, so a visit present right after a
            // skip is still removed.
            if (Active == null) { skippingTime = nowSkipping; return; }
            Active.SetOwner(ZDOMan.GetSessionID());
            // Sign visits take their own path and skip the world-age and time-skip removals below.
            if (Active.GetBool("tm.beedle")) { TickBeedle(); return; }
            float speed = MerchantMotion.SpeedFor(Active);
            if (!OldEnough) { ZDOMan.instance.DestroyZDO(Active); Active = null; return; }
            if (nowSkipping || skippingTime) {
                ZDOMan.instance.DestroyZDO(Active); Active = null; skippingTime = nowSkipping; return;
            }
            skippingTime = false;
            double leaving = Active.GetFloat("tm.leave");
            // && binds tighter than ||, so this reads: not leaving and either the sit time has
            // ended or the chair object is gone. A missing "tm.sitUntil" defaults to
            // float.MaxValue and never triggers.
            if (leaving == 0 && Now >= Active.GetFloat("tm.sitUntil", float.MaxValue) ||
                leaving == 0 && ZDOMan.instance.GetZDO(Active.GetZDOID("tm.chair")) == null) {
                float standTime = (float)(Now - Active.GetFloat("tm.start")) - Active.GetFloat("tm.pause");
                // A merchant still walking in turns back along what he has walked instead of
                // leaving from the seat.
                if (standTime < Active.GetFloat("tm.walk")) {
                    Retreat(ReadPath(Active), Mathf.Max(0, standTime) * speed);
                    return;
                }
                Active.Set("tm.pause", 0f);
                Active.Set("tm.paused", false);
                Active.Set("tm.leave", (float)Now);
                leaving = Now;
            }
            if (leaving == 0) {
                CheckToasts();
            }
            if (leaving == 0) Active.Set("tm.cold", EnvMan.IsCold());
            List<Vector3> path = ReadPath(Active);
            if (path.Count < 2) { ZDOMan.instance.DestroyZDO(Active); Active = null; return; }
            float walk = Active.GetFloat("tm.walk");
            float turn = Active.GetBool("tm.abort")
                ? Active.GetFloat("tm.returnDelay", MerchantVisit.FarewellSeconds) : MerchantMotion.DepartureFor(Active);
            float pause = Active.GetFloat("tm.pause");
            float age = (float)(Now - Active.GetFloat("tm.start")) - pause;
            float travel = (float)(Now - leaving) - pause;
            if (leaving > 0 && travel > turn + walk + 2f) {
                ZDOMan.instance.DestroyZDO(Active); Active = null; return;
            }
            bool returning = leaving > 0 ? travel >= turn : age < walk;
            float distance = leaving > 0 ? Mathf.Max(0, travel - turn) * speed
                : Mathf.Max(0, age) * speed;
            List<Vector3> points = new List<Vector3>(path);
            if (leaving > 0) points.Reverse();
            Vector3 forward;
            Vector3 position = Along(points, distance, out forward);
            // After walk plus setup time he is pinned to the seat instead of the route end.
            if (leaving == 0 && age > walk + MerchantMotion.SetupFor(Active))
                position = Active.GetVec3("tm.seat", position);
            float now = (float)Now;
            float delta = Mathf.Clamp(now - Active.GetFloat("tm.tickAt", now - .2f), 0, 1f);
            Active.Set("tm.tickAt", now);
            // If the seat has become unreachable from the route end after arrival, he retreats
            // along the full route.
            if (!returning && leaving == 0 && age >= walk &&
                !MerchantNavigation.Clear(path.Last(), Active.GetVec3("tm.seat", path.Last()))) {
                Retreat(path, walk * speed); return;
            }
            if (returning && (!MerchantNavigation.Clear(Active.GetPosition(), position) ||
                leaving == 0 && !MerchantNavigation.Clear(path.Last(), Active.GetVec3("tm.seat", path.Last())))) {
                if (!Active.GetBool("tm.paused")) {
                    if (Plugin.Diagnostics.Value)
                        Plugin.Instance.LogWarning($"Blocked: from={Active.GetPosition()} to={position} age={age} departure={travel} walk={walk} route={path.Count} blocker={MerchantNavigation.Blocker(Active.GetPosition(), position)}");
                    Active.Set("tm.paused", true);
                    Active.Set("tm.waitStart", now);
                    Active.Set("tm.pausePosition", Active.GetPosition());
                }
                Active.Set("tm.pause", pause + delta);
                // Moving "tm.sitUntil" by the blocked time keeps a wait from shortening the stay.
                if (leaving == 0)
                    Active.Set("tm.sitUntil", Active.GetFloat("tm.sitUntil") + delta);
                if (Now >= Active.GetFloat("tm.repathAt")) {
                    // Re-routing is attempted at most once a second while blocked.
                    Active.Set("tm.repathAt", now + 1f);
                    Vector3 goal = leaving > 0 ? Active.GetVec3("tm.home", path[0])
                        : path.Last();
                    if (MerchantNavigation.Find(Active.GetPosition(), goal, out List<Vector3> changed)) {
                        // The walked distance is folded into "tm.gaitOffset", modulo the walk
                        // cycle, so the walk animation keeps its phase on the new route. Outbound
                        // distance subtracts the turn delay after an abort, and a fixed 12.4 plus
                        // twice "tm.transfer" otherwise.
                        float changedDistance = leaving > 0
                            ? travel - delta - (Active.GetBool("tm.abort")
                                ? turn : 12.4f + 2 * Active.GetFloat("tm.transfer"))
                            : Mathf.Max(0, age - delta);
                        Active.Set("tm.gaitOffset", Mathf.Repeat(changedDistance +
                            Active.GetFloat("tm.gaitOffset"), MerchantMotion.WalkCycle));
                        // Inbound, the part of the old route already walked is appended to
                        // "tm.trail" so a later Retreat can return over it. The stay is then
                        // rescheduled: a 20 m route at 2 m/s with setup 5 and visit length 300
                        // gives now + 315.
                        if (leaving == 0) {
                            List<Vector3> walked = ReadPoints(Active, "tm.trail");
                            List<Vector3> traversed = MerchantNavigation.Traversed(path,
                                Mathf.Max(0, age - delta) * speed);
                            // The first traversed point is skipped when the trail already has
                            // points, because it repeats the trail's last point.
                            walked.AddRange(traversed.Skip(walked.Count > 0 ? 1 : 0));
                            WritePoints(Active, "tm.trail", walked);
                            Active.Set("tm.start", now);
                            Active.Set("tm.sitUntil", now + MerchantNavigation.Length(changed) / speed +
                                MerchantMotion.SetupFor(Active) + VisitLength());
                        } else {
                            changed.Reverse();
                            Active.Set("tm.abort", true);
                            Active.Set("tm.returnDelay", 0f);
                            Active.Set("tm.leave", now);
                        }
                        ReplaceRoute(Active, changed);
                        Active.Set("tm.pause", 0f);
                        Active.Set("tm.paused", false);
                        return;
                    }
                }
                // After 4 s blocked without a usable route, an outbound merchant is removed and an
                // arriving one retreats.
                if (Now - Active.GetFloat("tm.waitStart") >= 4) {
                    if (leaving > 0) { ZDOMan.instance.DestroyZDO(Active); Active = null; }
                    else Retreat(path, Mathf.Max(0, age - delta) * speed);
                }
                return;
            }
            if (Active.GetBool("tm.paused")) { Active.Set("tm.paused", false); Active.Set("tm.waitStart", 0f); }
            if (leaving == 0 && !Active.GetBool("tm.abort") &&
                Active.GetFloat("tm.musicAt") == 0 && Vector3.Distance(position,
                Active.GetVec3("tm.seat", position)) <= 4f)
                Active.Set("tm.musicAt", (float)Now);
            Active.SetPosition(position);
            if (forward.sqrMagnitude > .001f) Active.SetRotation(Quaternion.LookRotation(forward));
        }

        /// <summary>
        /// Sets the global key of each distinct stocked resource whose count has reached its
        /// requirement, skipping Bronze and resources without a key. Bronze is set separately once
        /// both Copper and Tin are unlocked.
        /// </summary>
        internal static void ReconcileProgress(ZDO progress) {
            foreach (string item in MerchantEconomy.Stock.Select(MerchantEconomy.Resource).Distinct()) {
                if (item == "Bronze" || MerchantEconomy.Key(item) == "" ||
                    progress.GetInt(MerchantEconomy.CountPrefix + item) < MerchantEconomy.Required(item)) continue;
                ZoneSystem.instance.SetGlobalKey(MerchantEconomy.Key(item));
            }
            if (MerchantEconomy.Unlocked("Copper") && MerchantEconomy.Unlocked("Tin"))
                ZoneSystem.instance.SetGlobalKey(MerchantEconomy.Key("Bronze"));
        }

        private static float VisitLength() => Plugin.VisitDuration.Value;
        /// <summary>
        /// Serializes the points as a count followed by each vector and stores the bytes under the
        /// key.
        /// </summary>
        private static void WritePoints(ZDO data, string key, List<Vector3> points) {
            ZPackage packet = new ZPackage();
            packet.Write(points.Count);
            foreach (Vector3 point in points) packet.Write(point);
            data.Set(key, packet.GetArray());
        }

        /// <summary>
        /// Reads a list written by WritePoints. A missing value or a count outside 1..128 gives an
        /// empty list, which Retreat handles by starting from the current position.
        /// </summary>
        private static List<Vector3> ReadPoints(ZDO data, string key) {
            List<Vector3> points = new List<Vector3>();
            byte[] buffer = data.GetByteArray(key);
            if (buffer == null) return points;
            ZPackage packet = new ZPackage(buffer);
            int count = packet.ReadInt();
            if (count < 1 || count > 128) return points;
            for (int index = 0; index < count; index++) points.Add(packet.ReadVector3());
            return points;
        }

        /// <summary>
        /// Stores a new route and its walk time in seconds: 34 m at speed 0.85 gives 40 s. The
        /// revision counter increases on every replacement.
        /// </summary>
        private static void ReplaceRoute(ZDO data, List<Vector3> route) {
            WritePoints(data, "tm.path", route);
            data.Set("tm.walk", MerchantNavigation.Length(route) / MerchantMotion.SpeedFor(data));
            data.Set("tm.routeRevision", data.GetInt("tm.routeRevision") + 1);
        }

        /// <summary>
        /// Sends the merchant home from where he stands. The walked list is the trail plus the part
        /// of path covered so far, ending at the current position. A route found home is used
        /// instead when Find succeeds; it is reversed so both lists run from home to here.
        /// </summary>
        private static void Retreat(List<Vector3> path, float travelled) {
            if (Active == null) return;
            if (Plugin.Diagnostics.Value)
                Plugin.Instance.LogWarning($"Retreat: travelled={travelled} position={Active.GetPosition()}");
            Vector3 position = Active.GetPosition();
            List<Vector3> walked = ReadPoints(Active, "tm.trail");
            List<Vector3> traversed = MerchantNavigation.Traversed(path, travelled);
            walked.AddRange(traversed.Skip(walked.Count > 0 ? 1 : 0));
            // Without any trail or progress the list would be empty; the current position keeps
            // the end point defined.
            if (walked.Count == 0) walked.Add(position);
            if (Vector3.Distance(walked.Last(), position) > .01f) walked.Add(position);
            if (MerchantNavigation.Find(position, Active.GetVec3("tm.home", walked[0]), out List<Vector3> route)) {
                route.Reverse();
                walked = route;
            }
            // With fewer than two points there is no way back to walk, so the visit is removed.
            if (walked.Count < 2) { ZDOMan.instance.DestroyZDO(Active); Active = null; return; }
            ReplaceRoute(Active, walked);
            // Marking an abort with the farewell delay makes Tick wait that long, then walk the
            // stored list in reverse from the current spot.
            Active.Set("tm.abort", true);
            Active.Set("tm.returnDelay", MerchantVisit.FarewellSeconds);
            Active.Set("tm.leave", (float)Now);
            Active.Set("tm.pause", 0f);
            Active.Set("tm.paused", false);
            Active.Set("tm.waitStart", 0f);
        }

        private static void Camp(long sender, ZPackage pkg) { }
        /// <summary>
        /// Triggers a toast reaction when a nearby player performs a toast emote holding a tankard.
        /// This requires walk plus setup time since "tm.start", a player within 8 m of the seat,
        /// and ToastSeconds since the last toast; the -100 default lets the first toast through.
        /// </summary>
        private static void CheckToasts() {
            if (Active == null) return;
            bool ready = Now - Active.GetFloat("tm.start") >= Active.GetFloat("tm.walk") +
                MerchantMotion.SetupFor(Active);
            foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList()) {
                ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (player == null) continue;
                int emote = player.GetInt(ZDOVars.s_emoteID);
                // An emote id equal to the last accepted one for this player is the same emote and
                // is skipped.
                if (emotes.TryGetValue(player.m_uid, out int old) && old == emote) continue;
                int item = player.GetInt(ZDOVars.s_rightItem);
                if (ready && player.GetString(ZDOVars.s_emote) == "toast" &&
                    (item == "Tankard".GetStableHashCode() || item == "TankardAnniversary".GetStableHashCode()) &&
                    Vector3.Distance(player.GetPosition(), Active.GetVec3("tm.seat", Active.GetPosition())) <= 8f &&
                    Now - Active.GetFloat("tm.toast", -100f) >= MerchantMotion.ToastSeconds)
                { emotes[player.m_uid] = emote; Active.Set("tm.toast", (float)(Now + .3)); }
            }
        }

        /// <summary>
        /// Reads the stored route; a missing value or a count outside 2..128 gives an empty list,
        /// which callers treat as the end of the visit.
        /// </summary>
        internal static List<Vector3> ReadPath(ZDO z) {
            List<Vector3> path = new List<Vector3>();
            byte[] data = z.GetByteArray("tm.path");
            if (data == null) return path;
            ZPackage packet = new ZPackage(data);
            int count = packet.ReadInt();
            if (count < 2 || count > 128) return path;
            for (int index = 0; index < count; index++) path.Add(packet.ReadVector3());
            return path;
        }

        /// <summary>
        /// Returns the point reached after walking distance along the polyline, with the horizontal
        /// segment direction as forward. For points (0,0,0), (3,0,0), (3,0,4) and distance 5, the
        /// first segment uses 3 and the remaining 2 gives (3,0,2) facing +z. Past the end it
        /// returns the last point. The path needs at least two points.
        /// </summary>
        internal static Vector3 Along(List<Vector3> path, float distance, out Vector3 forward) {
            for (int index = 1; index < path.Count; index++) {
                Vector3 segment = path[index] - path[index - 1];
                float length = segment.magnitude;
                if (distance <= length) {
                    forward = Vector3.ProjectOnPlane(segment, Vector3.up).normalized;
                    // A segment shorter than 0.001 m takes its end point rather than dividing by a
                    // near-zero length.
                    return Vector3.Lerp(path[index - 1], path[index], length > .001f ? distance / length : 1);
                }
                distance -= length;
            }
            forward = Vector3.ProjectOnPlane(path[path.Count - 1] - path[path.Count - 2],
                Vector3.up).normalized;
            return path.Last();
        }
        private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
            !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

        /// <summary>
        /// Counts a gathered drop toward its resource requirement. The player must exist and the
        /// point must be finite and within 8 m of him. The name must be tracked and not a refined
        /// metal, amount must be 1..10000, and resources that need mining must report mining.
        /// </summary>
        private static void Found(long sender, ZPackage pkg) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || Progress == null) return;
            try {
                ZDO player = PlayerFor(sender);
                ZDOID id = pkg.ReadZDOID(); string name = pkg.ReadString();
                int amount = pkg.ReadInt(); Vector3 point = pkg.ReadVector3(); bool mining = pkg.ReadBool();
                if (player == null || !MerchantEconomy.Tracked(name) || amount < 1 ||
                    amount > 10000 || !Finite(point) || Vector3.Distance(player.GetPosition(), point) > 8f ||
                    MerchantEconomy.IsRefinedMetal(name) || MerchantEconomy.NeedsMining(name) && !mining) return;
                name = MerchantEconomy.Resource(name);
                int required = MerchantEconomy.Required(name);
                // Nothing is counted for a resource without a key or one whose count is already
                // full.
                if (MerchantEconomy.Key(name) == "" ||
                    Progress.GetInt(MerchantEconomy.CountPrefix + name) >= required) return;
                string identity = id.ToString();
                // HashSet.Add returns false for an id already present, so each drop counts only
                // once; a None id is rejected.
                if (id == ZDOID.None || !collected.Add(identity)) return;
                int total = Math.Min(required, Progress.GetInt(MerchantEconomy.CountPrefix + name) + amount);
                Progress.Set(MerchantEconomy.CountPrefix + name, total);
                if (total >= required)
                    ZoneSystem.instance.SetGlobalKey(MerchantEconomy.Key(name));
                if (MerchantEconomy.Unlocked("Copper") && MerchantEconomy.Unlocked("Tin"))
                    ZoneSystem.instance.SetGlobalKey(MerchantEconomy.Key("Bronze"));
                // The full seen list is rewritten after each accepted drop so it survives a
                // restart.
                Progress.Set("tm.seen", string.Join("|", collected));
            } catch (Exception error) { Plugin.Instance.LogWarning(
                "Rejected collection request: " + error.Message); }
        }
    }
}
