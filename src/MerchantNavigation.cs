/*
 * Plans walking routes for the merchant. Find asks the game's Pathfinding for a path with an extra
 * agent type, which Agent registers by reflection with a wider radius. NaturalRoute then snaps the
 * path to the ground, rounds its corners with cubic Bézier arcs and adds a sideways bow. Each
 * reshaping is kept only if the capsule sweeps in Clear and ClearRoute and the NavMesh checks in
 * OnWalkableMesh pass. Agent must run before OnWalkableMesh because it sets meshAgentId, and Find
 * calls it first. MerchantPropPlacement reuses Floor and Clear to pick an open spot beside a seat.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace TravelingMerchant;

/// <summary>Merchant-sized Pathfinding agent with explicit physics geometry validation.</summary>
public static class MerchantNavigation
{
    /// <summary>
    /// Capsule radius for every physics query here; the NavMesh agent is built 0.02 m wider, so
    /// mesh edges keep slightly more distance from walls than the capsule needs.
    /// </summary>
    const float Radius = 0.9f;
    /// <summary>
    /// Pathfinding instance the agent was registered on; when Pathfinding.instance differs, Agent
    /// registers the merchant agent again.
    /// </summary>
    static Pathfinding agentHost;
    static Pathfinding.AgentType merchantAgent;
    static int meshAgentId;
    internal static int RoundedRoutes;
    internal static int BowedRoutes;
    static float nextDiagnostic;

    static Pathfinding.AgentType Agent()
    {
        Pathfinding pathfinding = Pathfinding.instance;
        if (agentHost == pathfinding)
            return merchantAgent;
        // The new agent type is the current count of m_agentSettings, the next index; with N
        // existing settings the merchant becomes agent type N.
        merchantAgent = (Pathfinding.AgentType)((System.Collections.IList)AccessTools.Field(typeof(Pathfinding), "m_agentSettings").GetValue(pathfinding)).Count;
        // Starts from the HumanoidBigNoSwim settings, then widens, heightens and disables swimming
        // on the profile added for the merchant.
        object settings = AccessTools.Method(typeof(Pathfinding), "GetSettings").Invoke(pathfinding, [Pathfinding.AgentType.HumanoidBigNoSwim]);
        object profile = AccessTools.Method(typeof(Pathfinding), "AddAgent").Invoke(pathfinding, [merchantAgent, settings]);
        System.Type profileType = profile.GetType();
        System.Reflection.FieldInfo buildField = AccessTools.Field(profileType, "m_build");
        // NavMeshBuildSettings is a struct, so it is edited as a copy and must be written back
        // with SetValue or the changes are lost.
        NavMeshBuildSettings build = (NavMeshBuildSettings)buildField.GetValue(profile);
        // Keeps the Unity NavMesh agent type id so OnWalkableMesh samples and raycasts against
        // this agent's mesh.
        meshAgentId = build.agentTypeID;
        build.agentRadius = Radius + 0.02f;
        build.agentHeight = 2.9f;
        build.agentSlope = 45f;
        buildField.SetValue(profile, build);
        AccessTools.Field(profileType, "m_canSwim").SetValue(profile, false);
        agentHost = pathfinding;
        return merchantAgent;
    }

    /// <summary>
    /// Layers whose colliders can block the merchant; FloorMask adds terrain, but only for ground
    /// probes.
    /// </summary>
    static int Mask => LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");
    static int FloorMask => Mask | LayerMask.GetMask("terrain");
    /// <summary>
    /// A collider blocks only when it is solid and not part of the merchant, seat furniture, any
    /// Character or a dropped item, so chairs the merchant walks to and other creatures do not
    /// invalidate a route.
    /// </summary>
    static bool Obstacle(Collider collider) => collider && !collider.isTrigger && !collider.GetComponentInParent<MerchantBody>() && !MerchantSeating.FurnitureCollider(collider) && !collider.GetComponentInParent<Character>() && !collider.GetComponentInParent<ItemDrop>();

    public static bool Clear(Vector3 from, Vector3 to)
    {
        // With radius 0.9 the capsule's lowest point is 0.04 m above the foot point and its top is
        // 2.9 m, matching the agent height.
        Vector3 bottom = Vector3.up * 0.94f, top = Vector3.up * 2f;
        // The destination is tested for overlap separately, so a spot the capsule would end inside
        // is rejected even if the sweep reports nothing.
        if (Physics.OverlapCapsule(to + bottom, to + top, Radius, Mask, QueryTriggerInteraction.Ignore).Any(Obstacle))
            return false;
        Vector3 difference = to - from;
        // For coincident points only the overlap test applies, which lets Clear(point, point) act
        // as a placement check without casting in a zero direction.
        if (difference.sqrMagnitude < 0.000001f)
            return true;
        return !Physics.CapsuleCastAll(from + bottom, from + top, Radius, difference.normalized, difference.magnitude, Mask, QueryTriggerInteraction.Ignore).Any(hit => Obstacle(hit.collider));
    }

    public static bool ClearRoute(List<Vector3> path)
    {
        for (int i = 1; i < path.Count; i++)
            if (!Clear(path[i - 1], path[i]))
                return false;
        // An empty or single-point path is not clear, even though the loop finds no failing
        // segment.
        return path.Count >= 2;
    }

    public static float Length(List<Vector3> path)
    {
        float total = 0;
        for (int i = 1; i < path.Count; i++)
            total += Vector3.Distance(path[i - 1], path[i]);
        return total;
    }

    /// <summary>
    /// Probes from 1 m above the point down 2.5 m, returning the nearest hit that faces upward
    /// (normal.y &gt; 0.4, slopes under about 66°) and passes Obstacle; otherwise returns fallback.
    /// </summary>
    public static float Floor(Vector3 point, float fallback)
    {
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up, Vector3.down, 2.5f, FloorMask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits.Where(hit => hit.normal.y > 0.4f && Obstacle(hit.collider)).OrderBy(hit => hit.distance))
            return hit.point.y;
        return fallback;
    }

    /// <summary>
    /// Repeats the tests in Clear but reports the first offending collider and where it was found,
    /// or "none".
    /// </summary>
    public static string Blocker(Vector3 from, Vector3 to)
    {
        Vector3 bottom = Vector3.up * 0.94f, top = Vector3.up * 2f;
        foreach (Collider collider in Physics.OverlapCapsule(to + bottom, to + top, Radius, Mask, QueryTriggerInteraction.Ignore))
            if (Obstacle(collider))
                return collider.name + " overlap at " + to;
        Vector3 difference = to - from;
        if (difference.sqrMagnitude > 0.000001f)
            foreach (RaycastHit hit in Physics.CapsuleCastAll(from + bottom, from + top, Radius, difference.normalized, difference.magnitude, Mask, QueryTriggerInteraction.Ignore))
                if (Obstacle(hit.collider))
                    return hit.collider.name + " cast at " + hit.point;
        return "none";
    }

    /// <summary>
    /// Resamples the corner polyline into evenly spaced, ground-snapped points, and returns an
    /// empty list if any step climbs too steeply.
    /// </summary>
    static List<Vector3> GroundRoute(List<Vector3> corners, float referenceY)
    {
        List<Vector3> route = [];
        // Spacing is at least 0.45 m and otherwise gives about 90 segments: a 20 m path uses 0.45
        // m, a 90 m path 1 m.
        float spacing = Mathf.Max(0.45f, Length(corners) / 90f);
        for (int i = 1; i < corners.Count; i++)
        {
            // Each leg gets ceil(length / spacing) steps; legs after the first start at step 1 so
            // a shared corner is not added twice.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(corners[i - 1], corners[i]) / spacing));
            for (int step = i == 1 ? 0 : 1; step <= steps; step++)
            {
                Vector3 point = Vector3.Lerp(corners[i - 1], corners[i], step / (float)steps);
                // Height is looked up relative to the previous sample's height and raised 6 mm
                // above it.
                point.y = BeedleGround.Height(point, referenceY) + 0.006f;
                referenceY = point.y;
                if (route.Count > 0)
                {
                    Vector3 between = point - route.Last();
                    // Rejects the route when the rise between samples exceeds 1.1 times the
                    // horizontal distance plus 0.15 m; samples 0.45 m apart allow at most 0.645 m.
                    if (Mathf.Abs(between.y) > Vector3.ProjectOnPlane(between, Vector3.up).magnitude * 1.1f + 0.15f)
                        return [];
                }
                route.Add(point);
            }
        }
        return route;
    }

    /// <summary>
    /// Replaces each interior corner with a cubic Bézier arc between points backed off along the
    /// incoming and outgoing legs; the endpoints stay fixed.
    /// </summary>
    static List<Vector3> RoundCorners(List<Vector3> corners)
    {
        if (corners.Count < 3)
            return new(corners);
        List<Vector3> rounded = [corners[0]];
        for (int i = 1; i < corners.Count - 1; i++)
        {
            Vector3 incoming = corners[i] - corners[i - 1], outgoing = corners[i + 1] - corners[i];
            // Back-off is 35% of the shorter adjoining leg, capped at 1.8 m; legs of 4 m and 10 m
            // give 1.4 m.
            float limit = Mathf.Min(1.8f, Mathf.Min(incoming.magnitude, outgoing.magnitude) * 0.35f);
            // A corner stays sharp when a leg is under about 0.43 m (limit below 0.15) or the turn
            // is under 3°.
            if (limit < 0.15f || Vector3.Angle(incoming, outgoing) < 3f)
            {
                rounded.Add(corners[i]);
                continue;
            }
            Vector3 a = corners[i] - incoming.normalized * limit;
            Vector3 b = corners[i] + outgoing.normalized * limit;
            rounded.Add(a);
            // Control points make the arc leave a along the incoming direction and reach b along
            // the outgoing one; controlA lies 0.5 × limit past the corner.
            Vector3 controlA = a + incoming.normalized * limit * 1.5f;
            Vector3 controlB = b - outgoing.normalized * limit * 1.5f;
            // Eight samples follow a, and the last equals b.
            for (int step = 1; step <= 8; step++)
            {
                float f = step / 8f, inverse = 1 - f;
                rounded.Add(inverse * inverse * inverse * a + 3 * inverse * inverse * f * controlA + 3 * inverse * f * f * controlB + f * f * f * b);
            }
        }
        rounded.Add(corners.Last());
        return rounded;
    }

    /// <summary>
    /// Passes only if every point has this agent's NavMesh within 1.4 m and at most 0.12 m away
    /// horizontally, with no NavMesh raycast hit between consecutive sampled positions.
    /// </summary>
    static bool OnWalkableMesh(List<Vector3> route)
    {
        NavMeshQueryFilter filter = new()
        {
            agentTypeID = meshAgentId,
            areaMask = NavMesh.AllAreas
        };
        Vector3 previous = Vector3.zero;
        for (int i = 0; i < route.Count; i++)
        {
            if (!NavMesh.SamplePosition(route[i], out NavMeshHit sample, 1.4f, filter) || Vector3.ProjectOnPlane(sample.position - route[i], Vector3.up).magnitude > 0.12f)
                return false;
            if (i > 0 && NavMesh.Raycast(previous, sample.position, out _, filter))
                return false;
            previous = sample.position;
        }
        return true;
    }

    static List<Vector3> NaturalRoute(List<Vector3> original, float referenceY)
    {
        // Both the plain and the rounded ground routes are built first; the rounded one wins only
        // if it has 2–128 points and passes the physics and mesh checks.
        List<Vector3> body = GroundRoute(original, referenceY), rounded = GroundRoute(RoundCorners(original), referenceY);
        bool roundedValid = rounded.Count >= 2 && rounded.Count <= 128 && ClearRoute(rounded) && OnWalkableMesh(rounded);
        // Only paths with at least one interior corner count as rounded.
        if (roundedValid && original.Count > 2)
            RoundedRoutes++;
        List<Vector3> ground = roundedValid ? rounded : body;
        if (ground.Count < 2)
            return ground;
        float total = Length(ground);
        // Routes under 12 m get no bow.
        if (total < 12f)
            return ground;
        List<Vector3> route = [];
        float distance = 0f;
        // The bow side comes from the parity of the start's x and z, each times 3 and truncated,
        // so a given start bows the same way; (1.2, _, 0.5) gives 3 ^ 1 = 2, even, so side is +1.
        float side = (((int)(ground[0].x * 3) ^ (int)(ground[0].z * 3)) & 1) == 0 ? 1 : -1;
        for (int i = 0; i < ground.Count; i++)
        {
            if (i > 0)
                distance += Vector3.Distance(ground[i - 1], ground[i]);
            // Horizontal tangent from a central difference, one-sided at the route's ends.
            Vector3 tangent = Vector3.ProjectOnPlane(ground[Mathf.Min(i + 1, ground.Count - 1)] - ground[Mathf.Max(0, i - 1)], Vector3.up).normalized;
            // sin² of the travelled fraction is 0 at both ends and 1 halfway, so the offset peaks
            // at 0.75 m mid-route and is 0.375 m at a quarter.
            float taper = Mathf.Pow(Mathf.Sin(Mathf.PI * distance / total), 2f);
            Vector3 point = ground[i] + Vector3.Cross(Vector3.up, tangent) * (0.75f * taper * side);
            point.y = BeedleGround.Height(point, ground[i].y) + 0.006f;
            route.Add(point);
        }
        // If the bowed route fails any check, the unbowed ground route is returned.
        bool bowedValid = route.Count <= 128 && ClearRoute(route) && OnWalkableMesh(route);
        if (bowedValid)
            BowedRoutes++;
        return bowedValid ? route : ground;
    }

    /// <summary>
    /// True only when the native path exists and the reshaped route has 2–128 points, clears the
    /// capsule checks and ends within 1.5 m of end; path keeps the produced route even on failure.
    /// </summary>
    internal static bool Find(Vector3 start, Vector3 end, out List<Vector3> path)
    {
        path = [];
        // Short-circuiting means Agent runs only when a Pathfinding instance exists.
        bool native = Pathfinding.instance && Pathfinding.instance.GetPath(start, end, path, Agent(), true);
        if (native && path.Count >= 2)
            path = NaturalRoute(path, start.y);
        bool validRoute = native && path.Count >= 2 && path.Count <= 128 && ClearRoute(path);
        bool valid = validRoute && Vector3.Distance(path.Last(), end) < 1.5f;
        // Failure warnings are limited to one every 3 s and name the obstacle on the first blocked
        // segment.
        if (!valid && Plugin.Diagnostics.Value && Time.time >= nextDiagnostic)
        {
            nextDiagnostic = Time.time + 3f;
            string blocker = "";
            for (int i = 1; i < path.Count; i++)
                if (!Clear(path[i - 1], path[i]))
                { blocker = Blocker(path[i - 1], path[i]); break; }
            Plugin.Instance.LogWarning($"Find: native={native} count={path.Count} clear={validRoute} start={start} end={end} blocker={blocker}");
        }
        return valid;
    }

    /// <summary>
    /// Returns the part of route within distance metres: every passed corner plus an interpolated
    /// end. For a route through (0,0,0), (3,0,0) and (3,0,4) with distance 5, the end is (3,0,2).
    /// Needs a non-empty route; a longer distance returns the whole route.
    /// </summary>
    internal static List<Vector3> Traversed(List<Vector3> route, float distance)
    {
        List<Vector3> traversed = [route[0]];
        for (int i = 1; i < route.Count; i++)
        {
            float length = Vector3.Distance(route[i - 1], route[i]);
            if (distance <= length)
            {
                // The guard avoids dividing by a zero-length segment; ends within 1 cm of the last
                // point are skipped.
                Vector3 partial = Vector3.Lerp(route[i - 1], route[i], length > 0.0001f ? distance / length : 0);
                if (Vector3.Distance(partial, traversed.Last()) > 0.01f)
                    traversed.Add(partial);
                break;
            }
            distance -= length;
            traversed.Add(route[i]);
        }
        return traversed;
    }
}

/// <summary>Adjacent, traversable open area for portable props around a chosen seat.</summary>
internal static class MerchantPropPlacement
{
    /// <summary>
    /// Tries seven fixed offsets in the seat's frame, at either side and at negative z, and returns
    /// the first that is within 0.25 m of floor, at least 2 m from fire, free of obstacles,
    /// reachable by a sweep from approach and at least 1.3 m horizontally from every chair.
    /// </summary>
    internal static bool Find(Vector3 seat, Quaternion rotation, float floor, Vector3 approach, Vector3 fire, out Vector3 result)
    {
        Chair[] chairs = Object.FindObjectsByType<Chair>(FindObjectsSortMode.None);
        foreach (Vector3 local in new[]
        {
            new Vector3(-1.6f, 0.0f, 0.35f), new Vector3(1.6f, 0.0f, 0.35f),
            new Vector3(-1.6f, 0.0f, 1.5f), new Vector3(1.6f, 0.0f, 1.5f),
            new Vector3(-0.8f, 0.0f, -1.8f), new Vector3(0.8f, 0.0f, -1.8f),
            new Vector3(0.0f, 0.0f, -2.1f)
        })
        {
            Vector3 point = seat + rotation * local;
            point.y = MerchantNavigation.Floor(new Vector3(point.x, floor, point.z), floor);
            if (Mathf.Abs(point.y - floor) > 0.25f || Vector3.Distance(point, fire) < 2f || !MerchantNavigation.Clear(point, point))
                continue;
            // The sweep ends 95% of the way along the horizontal vector from approach, shifted by
            // (-1, 0, -0.15) in the seat frame, to the candidate, added to approach.
            Vector3 next = approach + Vector3.ProjectOnPlane(point - (approach + rotation * new Vector3(-1.0f, 0.0f, -0.15f)), Vector3.up) * 0.95f;
            next.y = MerchantNavigation.Floor(next, floor);
            if (MerchantNavigation.Clear(approach, next) &&
                !chairs.Any(chair => Vector3.ProjectOnPlane(chair.transform.position - point, Vector3.up).magnitude < 1.3f))
            {
                result = point;
                return true;
            }
        }
        result = Vector3.zero;
        return false;
    }
}
