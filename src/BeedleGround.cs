using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TravelingMerchant
{
    internal static class BeedleGround
    {
        private static readonly RaycastHit[] hits = new RaycastHit[48];
        private static int Mask => LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "Default_small");

        internal static bool Surface(Vector3 point, float reference, out float height, out Vector3 normal)
        {
            height = float.NegativeInfinity; normal = Vector3.up;
            // The ray starts 2 m above the reference height and runs 7 m, down to 5 m below it.
            // Hits more than 4 m below the reference are discarded.
            int n = Physics.RaycastNonAlloc(new Vector3(point.x, reference + 2f, point.z), Vector3.down, hits, 7f, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = hits[i]; Collider c = h.collider;
                // Steep hits (normal y below 0.65) are skipped.
                if (!c || h.normal.y < 0.65f || h.point.y < reference - 4f) continue;
                // Non-terrain surfaces more than 0.45 m above the reference are skipped, so a roof
                // or table overhead does not count as ground.
                if (c.gameObject.layer != LayerMask.NameToLayer("terrain") && h.point.y > reference + 0.45f) continue;
                if (c.GetComponentInParent<MerchantBody>() || c.GetComponentInParent<Character>() || c.GetComponentInParent<ItemDrop>() || c.GetComponentInParent<Fireplace>()) continue;
                // The highest hit that passes wins.
                if (h.point.y > height) { height = h.point.y; normal = h.normal; }
            }
            if (!float.IsNegativeInfinity(height)) return true;
            // Falls back to the zone ground height, within the same height window.
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(point, out float g) && g <= reference + 0.45f && g >= reference - 4f) { height = g; return true; }
            height = reference; return false;
        }

        internal static float Height(Vector3 point, float reference) => Surface(point, reference, out float h, out _) ? h : reference;

        internal static Quaternion Facing(Vector3 seat, Vector3 fire, Quaternion fallback)
        {
            Vector3 d = Vector3.ProjectOnPlane(fire - seat, Vector3.up);
            return d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d) : fallback;
        }

        internal static bool Flat(Vector3 seat, Quaternion facing, out Vector3 grounded, out float spread)
        {
            grounded = seat; spread = 100f;
            if (!Surface(seat, seat.y, out float center, out Vector3 n) || n.y < 0.97f) return false;
            float min = center, max = center;
            foreach (Vector3 o in new[] { new Vector3(-0.8f, 0, -0.9f), new Vector3(0.8f, 0, -0.9f), new Vector3(-0.8f, 0, 0.45f), new Vector3(0.8f, 0, 0.45f), new Vector3(0, 0, -0.9f), new Vector3(0, 0, 0.45f) })
            {
                if (!Surface(seat + facing * o, center, out float h, out n) || n.y < 0.95f) return false;
                min = Mathf.Min(min, h); max = Mathf.Max(max, h);
            }
            spread = max - min; grounded.y = center; return spread <= 0.16f;
        }

        internal static List<Vector3> Seats(ZDO sign, Vector3 anchor)
        {
            List<(Vector3 point, float score)> candidates = new List<(Vector3, float)>();
            Fireplace[] fires = Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None);
            for (int r = 0; r < 3; r++) for (int a = 0; a < 8; a++)
            {
                // Three rings at 2.5, 3.5 and 4.5 m around the sign, each with eight directions
                // 45° apart.
                Vector3 point = sign.GetPosition() + sign.GetRotation() * Quaternion.Euler(0, a * 45f, 0) * Vector3.forward * (2.5f + r);
                if (Vector3.Distance(point, anchor) < 2.2f || fires.Any((Fireplace f) => Vector3.Distance(point, f.transform.position) < 2.2f)) continue;
                Quaternion face = Facing(point, anchor, sign.GetRotation());
                // Spread dominates the score, then ring, then angle. A spread of 0.05 on ring 1 at
                // a = 2 scores 1.0 + 0.2 + 0.006 = 1.206.
                if (Flat(point, face, out Vector3 g, out float s) && MerchantNavigation.Clear(g, g)) candidates.Add((g, s * 20f + r * 0.2f + a * 0.003f));
            }
            return candidates.OrderBy((x) => x.score).Select((x) => x.point).ToList();
        }
    }
}
