/*
 * Poses a rigged character procedurally on top of a captured rest pose. The constructor measures
 * the table surface, the foot soles, the backpack underside and the hands from skinned mesh
 * vertices, and splits the backpack mesh into body and tray renderers. Each Apply call resets
 * every transform, then adds walking, sitting, table, hand, face and blink motion. Legs, arms and
 * the thumb all go through the two-bone solver Solve, which turns bones with Aim, and ContactPoint
 * re-skins single vertices so sole and pack heights can be read after a solve. Apply reads ground
 * heights from the floor callback and keeps stride state between calls in walkBlend, walkingLast
 * and the planted and swing arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TravelingMerchant
{
    /// <summary>
    /// Apply advances walkBlend by frame.Delta, so it expects one call per elapsed Delta; Dispose
    /// frees the two mesh copies the constructor creates.
    /// </summary>
    public sealed class BeedlePose
    {
        private readonly Transform host;
        private readonly Transform model;
        /// <summary>
        /// Every transform under model, in GetComponentsInChildren order; positions and rotations
        /// hold their local values from construction at the same indexes, and Apply restores them
        /// first.
        /// </summary>
        private readonly Transform[] bones;
        private readonly Vector3[] positions;
        private readonly Quaternion[] rotations;
        /// <summary>
        /// With duplicate names only the first transform in bones is kept, and a missing name
        /// throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, Transform> rig;
        /// <summary>
        /// TableTop's rotation relative to host at construction, pre-multiplied by the roll
        /// correction, so host.rotation * tableFrame gives the levelled table orientation.
        /// </summary>
        private readonly Quaternion tableFrame;
        /// <summary>
        /// Table surface centre in the corrected host-relative frame: x zero, y the highest top
        /// vertex, z the midpoint of the depth span.
        /// </summary>
        private readonly Vector3 tableSurfaceOffset;
        /// <summary>
        /// Surface normal in TableTop's local space, carrying the roll opposite to the one in
        /// tableFrame.
        /// </summary>
        private readonly Vector3 tableNormalLocal;
        private readonly float tableHalfWidth;
        private readonly float tableDepth;
        /// <summary>
        /// At most 16 lowest backpack vertices, used to rest the pack on the ground when seated.
        /// </summary>
        private readonly ContactPoint[] packBottom;
        /// <summary>
        /// Walking flag from the previous Apply call, used to detect the first walking frame.
        /// </summary>
        private bool walkingLast;
        /// <summary>
        /// Weight from 0 to 1 for walk motion; at 3 per second, stepping, bobbing and pack sway
        /// fade in or out over a third of a second.
        /// </summary>
        private float walkBlend;
        private readonly SkinnedMeshRenderer cloth;
        private readonly SkinnedMeshRenderer tableWood;
        /// <summary>
        /// Copies of the backpack mesh owned here: the body copy replaces the pack renderer's mesh,
        /// and the tray copy feeds tableWood.
        /// </summary>
        private readonly Mesh bodyRenderMesh;
        private readonly Mesh trayRenderMesh;
        /// <summary>
        /// Largest distance over both hands between the posed palm point and its goal after the
        /// last Apply; it is non-zero when the arm reach had to be clamped.
        /// </summary>
        public float HandContactError { get; private set; }
        /// <summary>
        /// Angle in degrees between host up and the placed table normal.
        /// </summary>
        public float TableSlope { get; private set; }
        public float BlinkAmount { get; private set; }
        public float SpeechAmount { get; private set; }
        public void Dispose()
        {
            UnityEngine.Object.Destroy(bodyRenderMesh);
            UnityEngine.Object.Destroy(trayRenderMesh);
        }
        /// <summary>
        /// Height of each foot's lowest sole vertex above the floor after the second leg solve.
        /// </summary>
        public float LeftSole { get; private set; }
        public float RightSole { get; private set; }
        /// <summary>
        /// Forward distance from the waist to the table's near edge, less 0.16.
        /// </summary>
        public float TableGap { get; private set; }
        public Transform Bone(string name)
        {
            // Indexes rig directly, so an unknown name throws KeyNotFoundException.
            return rig[name];
        }
        /// <summary>
        /// Keeps vertices whose weights on bones accepted by group sum above 0.65, keeps those
        /// within 0.008 of the lowest, sorts them by world z and thins them to at most 16. Heights
        /// come from the current pose through ContactPoint.World.
        /// </summary>
        private ContactPoint[] Bottom(SkinnedMeshRenderer skin, Func<string, bool> group)
        {
            var weights = skin.sharedMesh.boneWeights;
            var vertices = skin.sharedMesh.vertices;
            var binds = skin.sharedMesh.bindposes;
            var points = new List<ContactPoint>();
            for (var index = 0; index < weights.Length; index++)
            {
                var weight = weights[index];
                var value = 0f;
                if (group(skin.bones[weight.boneIndex0].name)) value += weight.weight0;
                if (group(skin.bones[weight.boneIndex1].name)) value += weight.weight1;
                if (group(skin.bones[weight.boneIndex2].name)) value += weight.weight2;
                if (group(skin.bones[weight.boneIndex3].name)) value += weight.weight3;
                if (value > .65f) points.Add(new ContactPoint(skin, vertices[index], weight, binds));
            }
            // Throws when no vertex qualifies, so a name mismatch surfaces during construction.
            if (points.Count == 0) throw new InvalidOperationException("Missing contact vertices: " + skin.name);
            var min = points.Min(p => p.World.y);
            // The 0.008 band keeps the whole flat underside, not just the single lowest vertex.
            var low = points.Where(p => p.World.y < min + .008f).OrderBy(p => p.World.z).ToArray();
            // Index i*(n-1)/15 with integer division always includes the first and last point; for
            // n = 31 it picks 0, 2, 4 … 30.
            return low.Length <= 16 ? low : Enumerable.Range(0, 16).Select(i => low[i * (low.Length - 1) / 15]).ToArray();
        }
        /// <summary>
        /// Palm point in wrist local space, 65% of the way from the wrist to the Finger_C_1 joint.
        /// </summary>
        private readonly Vector3[] palmLocal = new Vector3[2];
        /// <summary>
        /// Ankle and toe rotations relative to host at construction, reused so the feet keep their
        /// rest orientation whatever the body does.
        /// </summary>
        private readonly Quaternion[] footFrames = new Quaternion[2];
        /// <summary>
        /// Wrist-local rotation whose forward is the finger direction and whose up is the cross
        /// vector built in the constructor.
        /// </summary>
        private readonly Quaternion[] handFrames = new Quaternion[2];
        private readonly Quaternion[] toeFrames = new Quaternion[2];
        private readonly ContactPoint[][] soles = new ContactPoint[2][];
        /// <summary>
        /// Ankle height above the lowest sole vertex at construction; it is added to the foot
        /// target to place the ankle.
        /// </summary>
        private readonly float[] ankleAboveSole = new float[2];
        /// <summary>
        /// World point that a stance foot stays locked to until it lifts.
        /// </summary>
        private readonly Vector3[] planted = new Vector3[2];
        /// <summary>
        /// Where the current swing begins; refreshed every stance frame so the swing starts from
        /// the planted spot.
        /// </summary>
        private readonly Vector3[] swingStart = new Vector3[2];
        private readonly bool[] wasStance = new bool[2];
        /// <summary>
        /// Measures everything from the pose the model holds now, and that pose also becomes the
        /// rest pose Apply restores. It throws if a named renderer or bone is absent.
        /// </summary>
        public BeedlePose(Transform host, Transform model)
        {
            this.host = host;
            this.model = model;
            bones = model.GetComponentsInChildren<Transform>();
            positions = bones.Select(t => t.localPosition).ToArray();
            rotations = bones.Select(t => t.localRotation).ToArray();
            rig = bones.GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            var pack = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(x => x.name == "Flyer__Mt_BackPack_02");
            var clothMesh = pack.sharedMesh;
            var clothWeights = clothMesh.boneWeights;
            var clothVertices = clothMesh.vertices;
            var clothBinds = clothMesh.bindposes;
            var top = new List<ContactPoint>();
            for (var index = 0; index < clothWeights.Length; index++)
            {
                // Only the first influence slot is tested, so a vertex counts when that slot is
                // TableTop with more than 0.6 weight.
                if (pack.bones[clothWeights[index].boneIndex0].name == "TableTop" && clothWeights[index].weight0 > .6f)
                    top.Add(new ContactPoint(pack, clothVertices[index], clothWeights[index], clothBinds));
            }
            // Offsets from TableTop are expressed in host axes, so the fit below does not depend
            // on the host's heading.
            var local = top.Select(x => host.InverseTransformDirection(x.World - rig["TableTop"].position)).ToArray();
            var centerY = local.Average(x => x.y);
            var centerZ = local.Average(x => x.z);
            // A principal-axis fit in the y-z plane, where half of atan2(2·yz, zz − yy) is the
            // tilt of the spread's main axis from z. For points on y = z, yy = zz and yz > 0, so
            // atan2 gives 90° and roll is 45°.
            var yy = local.Sum(x => (x.y - centerY) * (x.y - centerY));
            var zz = local.Sum(x => (x.z - centerZ) * (x.z - centerZ));
            var yz = local.Sum(x => (x.y - centerY) * (x.z - centerZ));
            var roll = .5f * Mathf.Atan2(2f * yz, zz - yy) * Mathf.Rad2Deg;
            var correction = Quaternion.AngleAxis(roll, Vector3.right);
            // The normal is stored in TableTop space so TableSlope can rebuild it from the table's
            // posed rotation.
            tableNormalLocal = Quaternion.Inverse(rig["TableTop"].rotation) * host.rotation * (Quaternion.AngleAxis(-roll, Vector3.right) * Vector3.up);
            tableFrame = correction * Quaternion.Inverse(host.rotation) * rig["TableTop"].rotation;
            var tableBounds = local.Select(x => correction * x).ToArray();
            // Width and depth are measured on the levelled points; tableHalfWidth later places the
            // hands outside the side edges.
            tableHalfWidth = (tableBounds.Max(x => x.x) - tableBounds.Min(x => x.x)) * .5f;
            tableDepth = tableBounds.Max(x => x.z) - tableBounds.Min(x => x.z);
            tableSurfaceOffset = new Vector3(0, tableBounds.Max(x => x.y), (tableBounds.Min(x => x.z) + tableBounds.Max(x => x.z)) * .5f);

            // Rendering uses up to four influences per vertex, matching the four weights
            // ContactPoint blends.
            foreach (var skin in model.GetComponentsInChildren<SkinnedMeshRenderer>()) skin.quality = SkinQuality.Bone4;
            var body = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name == "Belt__Mt_Body");
            cloth = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name == "Flyer__Mt_BackPack_02");
            var backPack = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name == "Base_1__Mt_BackPack");
            packBottom = Bottom(backPack, n => n.StartsWith("BackPack", StringComparison.Ordinal));

            var packMesh = backPack.sharedMesh;
            var packWeights = packMesh.boneWeights;
            var packTriangles = packMesh.triangles;
            // True when a vertex has more than 0.02 weight on TableTop in any of its four slots.
            bool UsesTable(int vertex)
            {
                var weight = packWeights[vertex];
                return weight.weight0 > .02f && backPack.bones[weight.boneIndex0].name == "TableTop" ||
                    weight.weight1 > .02f && backPack.bones[weight.boneIndex1].name == "TableTop" ||
                    weight.weight2 > .02f && backPack.bones[weight.boneIndex2].name == "TableTop" ||
                    weight.weight3 > .02f && backPack.bones[weight.boneIndex3].name == "TableTop";
            }
            var bodyTriangles = new List<int>();
            var trayTriangles = new List<int>();
            // A triangle with any such vertex goes to the tray list, so each triangle lands in
            // exactly one of the two meshes.
            for (var index = 0; index < packTriangles.Length; index += 3)
            {
                var wood = UsesTable(packTriangles[index]) ||
                    UsesTable(packTriangles[index + 1]) ||
                    UsesTable(packTriangles[index + 2]);
                var target = wood ? trayTriangles : bodyTriangles;
                target.Add(packTriangles[index]);
                target.Add(packTriangles[index + 1]);
                target.Add(packTriangles[index + 2]);
            }
            // Instantiate copies the mesh, so the shared asset's triangles are not changed.
            var staticBodyMesh = UnityEngine.Object.Instantiate(packMesh);
            staticBodyMesh.triangles = bodyTriangles.ToArray();
            backPack.sharedMesh = staticBodyMesh;
            bodyRenderMesh = staticBodyMesh;

            var staticTrayMesh = UnityEngine.Object.Instantiate(packMesh);
            staticTrayMesh.triangles = trayTriangles.ToArray();
            trayRenderMesh = staticTrayMesh;
            // A child renderer draws the tray triangles with the pack's bones, root bone and
            // materials, so it deforms with the same rig, and updateWhenOffscreen keeps it skinned
            // while off screen.
            var trayFrame = new GameObject("BeedleTrayFrame");
            trayFrame.layer = backPack.gameObject.layer;
            trayFrame.transform.SetParent(backPack.transform, false);
            tableWood = trayFrame.AddComponent<SkinnedMeshRenderer>();
            tableWood.sharedMesh = staticTrayMesh;
            tableWood.bones = backPack.bones;
            tableWood.rootBone = backPack.rootBone;
            tableWood.sharedMaterials = backPack.sharedMaterials;
            tableWood.localBounds = backPack.localBounds;
            tableWood.quality = SkinQuality.Bone4;
            tableWood.updateWhenOffscreen = true;
            for (var side = 0; side < 2; side++)
            {
                var suffix = side == 0 ? "L" : "R";
                // Sole points come from the body mesh vertices bound to that side's ankle and toe.
                soles[side] = Bottom(body, n => n == "Ankle_" + suffix || n == "Toe_" + suffix);
                var ankle = rig["Ankle_" + suffix];
                ankleAboveSole[side] = ankle.position.y - soles[side].Min(p => p.World.y);
                footFrames[side] = Quaternion.Inverse(host.rotation) * ankle.rotation;
                toeFrames[side] = Quaternion.Inverse(host.rotation) * rig["Toe_" + suffix].rotation;
                var wrist = rig["Wrist_" + suffix];
                palmLocal[side] = wrist.InverseTransformPoint(rig["Finger_C_1_" + suffix].position) * .65f;
                var fingers = (rig["Finger_C_1_" + suffix].position - wrist.position).normalized;
                // Crossing the finger direction with the Finger_E_1 to Finger_B_1 vector gives the
                // frame's up axis; the sign flip for the right side mirrors it so both hands share
                // one convention.
                var cross = Vector3.Cross(fingers, rig["Finger_B_1_" + suffix].position - rig["Finger_E_1_" + suffix].position).normalized * (side == 0 ? 1 : -1);
                handFrames[side] = Quaternion.LookRotation(wrist.InverseTransformDirection(fingers), wrist.InverseTransformDirection(cross));
            }
        }
        /// <summary>
        /// Clamped smoothstep: 0 at or below 0, 1 at or above 1, 0.5 at 0.5, with zero slope at
        /// both ends.
        /// </summary>
        private static float Ease(float value) { return Mathf.SmoothStep(0, 1, Mathf.Clamp01(value)); }
        /// <summary>
        /// Rebuilds the whole pose from rest on each call, so only walkBlend and the stride arrays
        /// carry over between frames. floor receives a point and the host's y and returns the
        /// ground height used there. The order is root and spine, legs, backpack, table, then the
        /// hands, which aim at the placed table, then the face.
        /// </summary>
        public void Apply(BeedlePoseFrame frame, Func<Vector3, float, float> floor)
        {
            for (var i = 0; i < bones.Length; i++) { bones[i].localPosition = positions[i]; bones[i].localRotation = rotations[i]; }
            var seated = Mathf.Clamp01(frame.Sitting);
            var tray = Mathf.Clamp01(frame.Tray);
            var reach = Mathf.Clamp01(frame.Reach);
            // Delta is floored at 0.001, so the blend still moves on a zero or negative delta.
            walkBlend = Mathf.MoveTowards(walkBlend, frame.Walking ? 1f : 0f, Mathf.Max(.001f, frame.Delta) * 3f);
            // One full gait cycle per 0.78 of distance, so phase advances 2π every 0.78.
            var phase = frame.Distance / .78f * Mathf.PI * 2f;
            var walk = Mathf.Sin(phase) * walkBlend * (1 - seated);
            // Standing lowers the root by 0.065; seated lowers it by the waist's rest height above
            // host minus 0.32.
            var lift = Mathf.Lerp(.065f, rig["Waist"].position.y - host.position.y - .32f, seated);
            // Walking adds a 0.009 bob at twice the stride frequency, faded out by sitting.
            rig["Skl_Root"].position -= host.up * (lift + .009f * Mathf.Cos(phase * 2f) * walkBlend * (1 - seated));
            rig["Skl_Root"].position += host.right * (walk * .012f);
            var spine = rig["Spine_2"];
            // Forward lean goes from 7 to 2 degrees as the character sits, plus a 0.6 degree sway
            // over time.
            spine.rotation = Quaternion.AngleAxis(Mathf.Lerp(7, 2, seated) + .6f * Mathf.Sin(frame.Time * 1.4f), host.right) * spine.rotation;
            for (var side = 0; side < 2; side++)
            {
                var suffix = side == 0 ? "L" : "R"; var x = side == 0 ? -1 : 1;
                // Cycle fraction for each leg, with the two sides half a cycle apart; the first
                // 55% is stance.
                var local = Mathf.Repeat(frame.Distance / .78f + (side == 0 ? 0 : .5f), 1);
                var stance = local < .55f;
                var target = host.position + host.right * (x * .12f) + host.forward * .02f;
                var swingLift = 0f;
                if (frame.Walking)
                {
                    if (stance)
                    {
                        // On touchdown or the first walking frame, the foot is planted where the
                        // cycle puts it: 0.195 ahead of the neutral spot at local 0, sliding to
                        // 0.195 behind at local 0.55. After that, planted stays fixed in the world
                        // while the body moves past it.
                        if (!walkingLast || !wasStance[side]) planted[side] = target + host.forward * (.195f - .39f * local / .55f);
                        target = planted[side]; swingStart[side] = target;
                    }
                    else
                    {
                        var swing = (local - .55f) / .45f;
                        // A walk that starts mid-swing has no stance position yet, so the swing
                        // starts 0.195 behind the neutral spot.
                        if (!walkingLast) swingStart[side] = target - host.forward * .195f;
                        // The swing runs from where stance ended to 0.195 ahead; at swing 0.5 the
                        // eased factor is 0.5 and the lift peaks at 0.065.
                        target = Vector3.Lerp(swingStart[side], target + host.forward * .195f, Ease(swing));
                        swingLift = Mathf.Sin(swing * Mathf.PI) * .065f;
                    }
                }
                else target = host.position + host.right * (x * Mathf.Lerp(.12f, .14f, seated)) + host.forward * Mathf.Lerp(.02f, -.1f, seated);
                wasStance[side] = stance;
                // 0.006 of clearance above the ground plus any swing lift.
                target.y = floor(target, host.position.y) + .006f + swingLift;
                var ankle = rig["Ankle_" + suffix];
                var ankleTarget = target + Vector3.up * ankleAboveSole[side];
                var kneePole = host.position + host.right * (x * Mathf.Lerp(.16f, .42f, seated)) + host.forward * Mathf.Lerp(.9f, .28f, seated) + host.up * Mathf.Lerp(.4f, .1f, seated);
                // First pass: solve the leg, set the foot's rotation, then measure where the
                // rotated sole actually ends up.
                Solve(rig["Leg_1_" + suffix], rig["Leg_2_" + suffix], ankle, ankleTarget, kneePole);
                FootRotation(side, suffix, seated);
                var soleDrop = soles[side].Min(p => p.World.y);
                // Shifts the ankle goal by the sole's miss and solves again, so the lowest sole
                // vertex lands on the target height instead of the ankle; a sole 0.01 too low
                // raises the goal by 0.01.
                ankleTarget.y += target.y - soleDrop;
                Solve(rig["Leg_1_" + suffix], rig["Leg_2_" + suffix], ankle, ankleTarget, kneePole);
                FootRotation(side, suffix, seated);
                // Residual height after the second pass, exposed through LeftSole and RightSole.
                var solvedSole = soles[side].Min(p => p.World.y) - floor(target, host.position.y);
                if (side == 0) LeftSole = solvedSole; else RightSole = solvedSole;
            }
            // Updated after both legs so each side sees the same previous value.
            walkingLast = frame.Walking;
            if (seated > 0)
            {
                // Puts the pack's lowest point 0.012 above the ground sampled 0.5 behind the host,
                // weighted by seated so it settles gradually.
                var backSurface = floor(host.position - host.forward * .5f, host.position.y);
                var packSoleDrop = packBottom.Min(p => p.World.y);
                rig["BackPack_Root"].position += host.up * ((backSurface + .012f - packSoleDrop) * seated);
            }
            var pack = rig["BackPack_Root"];
            // The pack rolls with the lateral sway and pitches with a phase-lagged swing, and both
            // are zero when walkBlend is zero.
            pack.rotation = Quaternion.AngleAxis(-walk * 1.1f, host.forward) * Quaternion.AngleAxis(Mathf.Sin(phase - .6f) * walkBlend * .55f, host.right) * pack.rotation;

            var tableRoot = rig["TableTop"];
            // The folded tray sits 0.23 below and 0.35 behind Maedare_1.
            var flatPosition = rig["Maedare_1"].position - host.up * .23f - host.forward * .35f;
            // The working position puts the surface centre 0.045 above the waist and 0.175 plus
            // half the depth in front, so the near edge is 0.175 ahead of the waist. Subtracting
            // host.rotation * tableSurfaceOffset converts that surface point into the TableTop
            // origin.
            var workingPosition = rig["Waist"].position + host.up * .045f + host.forward * (.175f + tableDepth * .5f) - host.rotation * tableSurfaceOffset;
            // The sine bows the path forward by up to 0.055, peaking at tray 0.5.
            tableRoot.position = Vector3.Lerp(flatPosition, workingPosition, tray) + host.forward * Mathf.Sin(tray * Mathf.PI) * .055f;
            tableRoot.rotation = host.rotation * tableFrame;
            // Cloth and tray are hidden while tray is 0.08 or less.
            cloth.enabled = tray > .08f;
            tableWood.enabled = cloth.enabled;
            var workspace = tableRoot.position + host.rotation * tableSurfaceOffset;
            // At tray 1 the near edge sits 0.175 ahead of the waist, so TableGap is about 0.015.
            TableGap = Vector3.Dot(workspace - host.forward * (tableDepth * .5f) - rig["Waist"].position, host.forward) - .16f;
            // The roll in tableFrame and the opposite roll in tableNormalLocal cancel in this
            // product.
            TableSlope = Vector3.Angle(host.up, tableRoot.rotation * tableNormalLocal);
            HandContactError = 0;
            for (var side = 0; side < 2; side++)
            {
                var suffix = side == 0 ? "L" : "R"; var x = side == 0 ? -1 : 1;
                var arm = rig["Arm_1_" + suffix];
                // Each hand blends from a rest spot near its shoulder to a point just outside its
                // side edge of the surface, 18% of the depth toward the near side and 0.02 lower.
                var rest = arm.position + host.forward * .13f - host.up * .08f - host.right * (x * .025f);
                var rim = workspace + host.right * (x * (tableHalfWidth + .012f)) - host.forward * (tableDepth * .18f + x * .015f) - host.up * .02f;
                // With reach, normal turns from sideways and slightly up to mostly down, and
                // travelFront turns from backward to pointing toward the body's centre line.
                var normal = Vector3.Slerp((host.up * .25f - host.right * x).normalized, (host.forward * .18f - host.up).normalized, reach).normalized;
                var travelFront = Vector3.Slerp(-host.forward, -host.right * x, reach);
                // Projecting onto the plane of normal keeps the two LookRotation axes
                // perpendicular.
                travelFront = Vector3.ProjectOnPlane(travelFront, normal).normalized;
                // Multiplying by the inverse hand frame points the wrist's finger axis along
                // normal and its cross axis along travelFront.
                var desiredRotation = Quaternion.LookRotation(normal, travelFront) * Quaternion.Inverse(handFrames[side]);
                var desiredPalm = Vector3.Lerp(rest, rim, reach);
                var wrist = rig["Wrist_" + suffix];
                // Subtracts the rotated, world-scaled palm offset, so once the wrist takes
                // desiredRotation the palm point lands on desiredPalm.
                var target = desiredPalm - desiredRotation * Vector3.Scale(palmLocal[side], wrist.lossyScale);
                Solve(arm, rig["Arm_2_" + suffix], wrist, target, arm.position + host.right * (x * .16f) - host.up * .32f - host.forward * .04f);
                wrist.rotation = desiredRotation;
                HandContactError = Mathf.Max(HandContactError, Vector3.Distance(wrist.TransformPoint(palmLocal[side]), desiredPalm));
                var wholeHand = Vector3.Cross(normal, travelFront).normalized;
                foreach (var finger in new[] { "B", "C", "D", "E" })
                    foreach (var bone in new[] { "1", "2", "3" })
                    {
                        var segment = rig["Finger_" + finger + "_" + bone + "_" + suffix];
                        // Curl per joint blends from 75, 88 and 62 degrees at no reach to 18, 34
                        // and 22 at full reach; at reach 0.5 the second joint bends 61 degrees.
                        // Joints turn base first, so each curl carries the next joint with it.
                        segment.rotation = Quaternion.AngleAxis(Mathf.Lerp(bone == "1" ? 75 : bone == "2" ? 88 : 62, bone == "1" ? 18 : bone == "2" ? 34 : 22, reach), wholeHand) * segment.rotation;
                    }
                var thumb = rim - host.right * x * .035f + host.up * .04f + host.forward * .025f;
                // With no reach the thumb goes to Finger_B_2's position; at full reach it goes to
                // a point beside the rim.
                var thumbTarget = Vector3.Lerp(rig["Finger_B_2_" + suffix].position, thumb, reach);
                Solve(rig["Finger_A_1_" + suffix], rig["Finger_A_2_" + suffix], rig["Finger_A_3_" + suffix], thumbTarget, rig["Wrist_" + suffix].position + host.forward * .12f);
            }

            SpeechAmount = Mathf.Clamp01(frame.Speech);
            var chin = rig["Chin"];
            // Speech opens the chin by up to 13.5 degrees and raises the upper lip by up to
            // 0.0015.
            chin.rotation = Quaternion.AngleAxis(SpeechAmount * 13.5f, host.right) * chin.rotation;
            rig["Lip_U"].position += host.up * (SpeechAmount * .0015f);
            BlinkAmount = Mathf.Clamp01(frame.Blink);
            foreach (var side in new[] { "L", "R" })
            {
                var up = rig["Eyelid_U_" + side]; var down = rig["Eyelid_D_" + side];
                // Blink turns the upper lid by up to 32 degrees and the lower lid by 12 degrees
                // the other way.
                up.rotation = Quaternion.AngleAxis(BlinkAmount * 32f, host.right) * up.rotation;
                down.rotation = Quaternion.AngleAxis(-BlinkAmount * 12f, host.right) * down.rotation;
            }
        }
        /// <summary>
        /// Starts from the rest foot rotation relative to host, then tilts it up to 70% toward
        /// following the shin when seated. The toe moves and turns toward a fixed offset behind and
        /// below the ankle in proportion to sitting, so at sitting 0 the foot keeps its rest
        /// orientation and the toe is left as it is.
        /// </summary>
        private void FootRotation(int side, string suffix, float sitting)
        {
            var ankle = rig["Ankle_" + suffix];
            var foot = host.rotation * footFrames[side];
            var upright = (rig["Leg_2_" + suffix].position - ankle.position).normalized;
            ankle.rotation = Quaternion.Slerp(foot, Quaternion.FromToRotation(host.up, upright) * foot, sitting * .7f);
            var toe = rig["Toe_" + suffix]; var desiredToe = ankle.position - host.forward * .088f - host.up * .045f;
            toe.position = Vector3.Lerp(toe.position, desiredToe, sitting);
            toe.rotation = Quaternion.Slerp(toe.rotation, host.rotation * Quaternion.Euler(0, 180, 0) * toeFrames[side], sitting);
        }
        /// <summary>
        /// The shortest rotation that puts the child along direction; the bone's twist about that
        /// line is kept.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 direction)
        {
            bone.rotation = Quaternion.FromToRotation(child.position - bone.position, direction) * bone.rotation;
        }
        /// <summary>
        /// Two-bone solve by the law of cosines: the reach is clamped 0.001 inside what the two
        /// lengths allow, the middle joint is placed in the plane of target and pole, and the lower
        /// bone is aimed at the target. With two 0.4 bones and a 0.6 reach, distance = (0.16 − 0.16
        /// + 0.36) / 1.2 = 0.3 along the line, with √(0.16 − 0.09) ≈ 0.265 to the side. A target
        /// beyond 0.8 leaves the end short, which shows in HandContactError and the sole values.
        /// </summary>
        private static void Solve(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
        {
            var start = upper.position;
            var top = Vector3.Distance(start, lower.position);
            var bottom = Vector3.Distance(lower.position, end.position);
            var targetVector = target - start;
            var length = Mathf.Clamp(targetVector.magnitude, Mathf.Abs(top - bottom) + .001f, top + bottom - .001f);
            var forward = targetVector.normalized;
            var distance = (top * top - bottom * bottom + length * length) / (2f * length);
            // When pole lies on the target line, the projection is zero and the middle joint gets
            // no sideways bend.
            var side = Vector3.ProjectOnPlane(pole - start, forward).normalized;
            Aim(upper, lower, forward * distance + side * Mathf.Sqrt(Mathf.Max(0, top * top - distance * distance)));
            Aim(lower, end, target - lower.position);
        }

        /// <summary>
        /// One skinned vertex, stored in each influencing bone's space through the bind poses.
        /// World re-skins it in the current pose by blending the four bone-space positions by
        /// weight, skipping zero weights.
        /// </summary>
        private sealed class ContactPoint
        {
            private readonly Transform[] bones;
            private readonly Vector3[] local;
            private readonly float[] weights;
            public ContactPoint(SkinnedMeshRenderer skin, Vector3 vertex, BoneWeight w, Matrix4x4[] bind)
            {
                var ids = new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                weights = new[] { w.weight0, w.weight1, w.weight2, w.weight3 };
                bones = new Transform[4]; local = new Vector3[4];
                // bind[id] maps the mesh-space vertex into that bone's space at bind time, so the
                // stored positions do not depend on the pose at construction.
                for (var i = 0; i < 4; i++) { bones[i] = skin.bones[ids[i]]; local[i] = bind[ids[i]].MultiplyPoint3x4(vertex); }
            }
            public Vector3 World
            {
                get { var point = Vector3.zero; for (var i = 0; i < 4; i++) if (weights[i] > 0) point += bones[i].TransformPoint(local[i]) * weights[i]; return point; }
            }
        }
    }
}
