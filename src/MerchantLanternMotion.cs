/*
 * Hangs a physics-driven lantern from a point on a backpack mesh. Initialize builds a
 * counter-scaled hook under the pack, then places the lantern body and a kinematic anchor in a
 * private local-physics scene that this component steps itself. The calls run in a fixed order:
 * Initialize leaves the lantern hidden and kinematic, and the first LateUpdate places it under the
 * hook, adds the joint and makes it dynamic. Only after that does FixedUpdate drag the anchor to
 * the hook and simulate the scene. OnDestroy removes the objects in that separate scene, which are
 * not children of the pack.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static ItemDrop.ItemData;

namespace TravelingMerchant;

public sealed class MerchantLanternMotion: MonoBehaviour {
    /// <summary>
    /// Heights are in the lantern's local space: the ring sits 0.29 above its origin and the joint
    /// pivot 0.29 + 0.40 = 0.69 above it, so the lantern origin is placed 0.69 below the hook.
    /// </summary>
    private const float RingHeight = 0.29f, HangerLength = 0.40f, PivotHeight = RingHeight + HangerLength;
    public Transform VisualRoot { get; private set; }
    public Rigidbody Body { get; private set; }
    public ConfigurableJoint Joint { get; private set; }
    public Light Lamp { get; private set; }
    private Mesh chainMesh;
    private Transform hook;
    private Rigidbody anchor;
    /// <summary>
    /// Attachment point from the last physics step, compared with the current one to detect jumps.
    /// </summary>
    private Vector3 previous;
    private Scene physicsScene;
    private PhysicsScene simulation;
    /// <summary>
    /// Set once LateUpdate has placed the lantern and created the joint; FixedUpdate does nothing
    /// until then.
    /// </summary>
    private bool initialized;
    public Vector3 RoofPosition => hook.position;
    public Vector3 Attachment => hook.position;
    public Vector3 RingPosition => VisualRoot.TransformPoint(Vector3.up * RingHeight);
    public Transform Suspension { get; private set; }
    public Light RoadLamp { get; private set; }

    internal void Initialize(Transform pack) {
        hook = new GameObject("BackpackLantern").transform;
        hook.SetParent(pack, false);
        hook.localPosition = RoofMount(pack);
        // Inverting the pack's local scale keeps the hook's children at their authored size; with
        // a pack scale of 2, the hook scale is 0.5.
        hook.localScale = new(1 / pack.localScale.x, 1 / pack.localScale.y, 1 / pack.localScale.z);
        // Shader.Find returns null for a missing shader, so the shader of the pack's own renderer
        // is used instead.
        Material metal = new(Shader.Find("Custom/Creature") ?? pack.GetComponentInChildren<Renderer>().sharedMaterial.shader) { color = new(0.12f, 0.1f, .075f) };
        metal.SetFloat("_Glossiness", .25f);
        Bar("Roof mounting eye", Vector3.up * .008f, new(.026f, .012f, .026f), Quaternion.identity, metal);

        // Local physics mode gives this scene its own physics world, so the lantern and anchor
        // interact only with each other; the instance ID keeps the scene name distinct per
        // component.
        physicsScene = SceneManager.CreateScene("TravelingMerchantLantern-" + GetInstanceID(), new(LocalPhysicsMode.Physics3D));
        simulation = physicsScene.GetPhysicsScene();
        GameObject anchorObject = new("MerchantLanternAnchor");
        SceneManager.MoveGameObjectToScene(anchorObject, physicsScene);
        anchor = anchorObject.AddComponent<Rigidbody>();
        // The anchor is moved by script to follow the hook and serves as the fixed end of the
        // joint.
        anchor.isKinematic = true;
        anchor.useGravity = false;
        anchor.position = Attachment;
        // Only the hook's yaw is copied, so the lantern starts hanging upright even when the pack
        // is tilted.
        anchor.rotation = Quaternion.Euler(0, hook.eulerAngles.y, 0);
        GameObject lanternObject = new("MerchantDanglingLantern");
        VisualRoot = lanternObject.transform;
        SceneManager.MoveGameObjectToScene(lanternObject, physicsScene);
        VisualRoot.SetPositionAndRotation(Attachment - Vector3.up * PivotHeight, Quaternion.Euler(0, hook.eulerAngles.y, 0));
        GameObject loaded = UnityEngine.Object.Instantiate(Plugin.Assets.LoadAsset<GameObject>("Assets/Built/MerchantLantern.prefab"), VisualRoot, false);
        loaded.name = "LanternModel";
        GameObject chain = new("Visible interlocking lantern chain");
        Suspension = chain.transform;
        Suspension.SetParent(lanternObject.transform, false);
        chainMesh = ChainMesh();
        chain.AddComponent<MeshFilter>().sharedMesh = chainMesh;
        Material chainMaterial = new(metal) { name = "Lantern iron chain", color = new(.30f, .27f, .21f) };
        chainMaterial.SetFloat("_Glossiness", .5f);
        chain.AddComponent<MeshRenderer>().sharedMaterial = chainMaterial;
        BoxCollider box = lanternObject.AddComponent<BoxCollider>();
        box.center = new(0, .11f, 0);
        box.size = new(.105f, .2f, .105f);
        box.isTrigger = false;
        BoxCollider local = anchorObject.AddComponent<BoxCollider>();
        local.center = new(-.13f, -.56f, 0); local.size = new(.04f, .32f, .2f);
        Body = lanternObject.AddComponent<Rigidbody>();
        Body.mass = .35f;
        Body.useGravity = true;
        // Stays kinematic until LateUpdate has created the joint, so it cannot fall before it is
        // attached.
        Body.isKinematic = true;
        Body.linearDamping = .4f;
        Body.angularDamping = 1.2f;
        Body.centerOfMass = new(0, .11f, 0);
        Body.interpolation = RigidbodyInterpolation.Interpolate;
        Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        Body.solverIterations = 12;
        Body.solverVelocityIterations = 4;
        Lamp = new GameObject("MerchantLanternLight").AddComponent<Light>();
        Lamp.transform.SetParent(lanternObject.transform, false);
        Lamp.transform.localPosition = Vector3.up * .115f;
        Lamp.type = LightType.Point;
        Lamp.color = new(1, .67f, .32f);
        Lamp.intensity = 1.8f;
        Lamp.range = 5;
        Lamp.shadows = LightShadows.None;
        RoadLamp = new GameObject("Merchant road lantern light").AddComponent<Light>();
        RoadLamp.transform.SetParent(lanternObject.transform, false);
        RoadLamp.transform.localPosition = Vector3.up * .12f;
        RoadLamp.type = LightType.Spot;
        RoadLamp.range = 9;
        RoadLamp.spotAngle = 90;
        RoadLamp.intensity = 1.4f;
        RoadLamp.color = Lamp.color;
        RoadLamp.shadows = LightShadows.None;
        // Seeds jump detection so the first physics step is not mistaken for a teleport.
        previous = Attachment;
        // Hidden until LateUpdate positions it under the hook.
        lanternObject.SetActive(false);
    }
    /// <summary>
    /// Builds twelve links as thin elliptical tubes: 20 points around an ellipse with half-widths
    /// 0.012 and 0.023, each swept by a 6-point circle of radius 0.003, giving 12 × 20 × 6 = 1440
    /// vertices, each owning one quad of 6 indices.
    /// </summary>
    private static Mesh ChainMesh() {
        Vector3[] vertices = new Vector3[12 * 20 * 6];
        int[] triangles = new int[12 * 20 * 6 * 6];
        for (int link = 0; link < 12; link++) {
            // Links are spaced 0.36 / 11 apart, so link 0 sits at 0.31 and link 11 at 0.67,
            // spanning from just above the ring to just below the pivot.
            float y = .31f + link * .36f / 11;
            // Odd links turn 90 degrees about the vertical, so neighbours sit crosswise and appear
            // to interlock.
            Quaternion rotation = Quaternion.Euler(0, link % 2 * 90, 0);
            for (int major = 0; major < 20; major++) {
                float theta = major * Mathf.PI * 2 / 20;
                Vector3 center = new(.012f * Mathf.Cos(theta), .023f * Mathf.Sin(theta), 0);
                // Dividing cosine and sine by the half-widths gives the ellipse's normal, so the
                // tube's cross-section stays perpendicular to the link outline.
                Vector3 outward = new Vector3(Mathf.Cos(theta) / .012f, Mathf.Sin(theta) / .023f, 0).normalized;
                for (int minor = 0; minor < 6; minor++) {
                    float phi = minor * Mathf.PI * 2 / 6;
                    int i = (link * 20 + major) * 6 + minor;
                    vertices[i] = Vector3.up * y + rotation * (center + .003f * (outward * Mathf.Cos(phi) + Vector3.forward * Mathf.Sin(phi)));
                    // The modulo wraps the last major and minor index back to zero, closing each
                    // tube without seam vertices.
                    int right = (link * 20 + (major + 1) % 20) * 6 + minor;
                    int up = (link * 20 + major) * 6 + (minor + 1) % 6;
                    int diagonal = (link * 20 + (major + 1) % 20) * 6 + (minor + 1) % 6;
                    int t = i * 6;
                    triangles[t] = i; triangles[t + 1] = right; triangles[t + 2] = up;
                    triangles[t + 3] = up; triangles[t + 4] = right; triangles[t + 5] = diagonal;
                }
            }
        }
        Mesh mesh = new() { name = "Twelve interlocking lantern links", vertices = vertices, triangles = triangles };
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }

    /// <summary>
    /// Finds the roof height at pack-local x = -0.30, z = -0.58 by projecting that point straight
    /// down onto the mesh. For each triangle it computes barycentric weights in the XZ plane, skips
    /// triangles that do not contain the point, and interpolates the y of those that do.
    /// </summary>
    private static Vector3 RoofMount(Transform pack) {
        float height = float.MaxValue;
        MeshFilter filter = pack.Find("DetailedMesh")?.GetComponent<MeshFilter>() ?? pack.GetComponentInChildren<MeshFilter>();
        if (filter && filter.sharedMesh.isReadable) {
            Vector3[] vertices = filter.sharedMesh.vertices; int[] triangles = filter.sharedMesh.triangles;
            for (int i = 0; i < triangles.Length; i += 3) {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                // Only triangles with all corners above 0.48 count, so lower surfaces under the
                // roof are ignored.
                if (Mathf.Min(a.y, Mathf.Min(b.y, c.y)) < .48f) continue;
                float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                // Triangles seen edge-on from above have near-zero projected area and would divide
                // by zero.
                if (Mathf.Abs(denominator) < .000001f) continue;
                float u = ((b.z - c.z) * (-.30f - c.x) + (c.x - b.x) * (-.58f - c.z)) / denominator;
                float v = ((c.z - a.z) * (-.30f - c.x) + (a.x - c.x) * (-.58f - c.z)) / denominator;
                float w = 1 - u - v;
                // Example: corners at (x, z) (-0.4, -0.7), (-0.2, -0.7) and (-0.3, -0.4) give a
                // denominator of 0.06 and weights u = 0.3, v = 0.3, w = 0.4; all are non-negative,
                // so with heights 0.6, 0.6 and 0.7 the roof sits at 0.64.
                if (u < 0 || v < 0 || w < 0) continue;
                // Where several roof triangles cover the point, the lowest hit is kept.
                height = Mathf.Min(height, u * a.y + v * b.y + w * c.y);
            }
        }
        // Falls back to 0.59 when the mesh is unreadable or no triangle covers the point;
        // subtracting 0.002 sinks the hook slightly into the surface.
        return new(-.30f, (height < float.MaxValue ? height : .59f) - .002f, -.58f);
    }
    /// <summary>
    /// Pins the lantern's pivot, 0.69 above its origin, to the anchor's origin with all linear
    /// motion locked, so the lantern can only swing: up to 12 degrees about X and Z and 15 about Y,
    /// with soft springs at the limits.
    /// </summary>
    private void CreateJoint() {
        Joint = VisualRoot.gameObject.AddComponent<ConfigurableJoint>();
        Joint.connectedBody = anchor;
        Joint.autoConfigureConnectedAnchor = false;
        Joint.anchor = Vector3.up * PivotHeight;
        Joint.connectedAnchor = Vector3.zero;
        Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Locked;
        Joint.angularXMotion = Joint.angularYMotion = Joint.angularZMotion = ConfigurableJointMotion.Limited;
        Joint.lowAngularXLimit = new() { limit = -12 };
        Joint.highAngularXLimit = new() { limit = 12 };
        Joint.angularYLimit = new() { limit = 15 };
        Joint.angularZLimit = new() { limit = 12 };
        Joint.angularXLimitSpring = new() { spring = 0.5f, damper = 0.3f };
        Joint.angularYZLimitSpring = new() { spring = 0.5f, damper = 0.3f };
        // Projection pulls the body back once it drifts more than 0.01 or 5 degrees from the
        // joint's constraints.
        Joint.projectionMode = JointProjectionMode.PositionAndRotation;
        Joint.projectionDistance = .01f;
        Joint.projectionAngle = 5;
        Joint.enableCollision = true;
        Joint.massScale = Joint.connectedMassScale = 1;
    }
    private void Bar(string name, Vector3 position, Vector3 scale, Quaternion rotation, Material metal) {
        GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        bar.name = name;
        bar.transform.SetParent(hook, false);
        bar.transform.localPosition = position; bar.transform.localScale = scale; bar.transform.localRotation = rotation;
        // The primitive's collider is removed so the fitting is visual only.
        UnityEngine.Object.Destroy(bar.GetComponent<Collider>());
        bar.GetComponent<Renderer>().sharedMaterial = metal;
    }
    private void FixedUpdate() {
        if (!initialized || !anchor || !Body) return;
        Vector3 point = Attachment; float delta = Time.fixedDeltaTime;
        // A move of more than 3 units in one step counts as a teleport: lantern and anchor are
        // snapped into place with zero velocity rather than dragged, which would whip the joint.
        if (Vector3.Distance(point, previous) > 3) {
            Body.position = point - Vector3.up * PivotHeight;
            Body.rotation = Quaternion.Euler(0, hook.eulerAngles.y, 0);
            Body.linearVelocity = Body.angularVelocity = Vector3.zero;
            anchor.position = point;
            anchor.rotation = Quaternion.Euler(0, hook.eulerAngles.y, 0);
        } else {
            // MovePosition and MoveRotation let the kinematic anchor pass its velocity into the
            // joint, so ordinary walking makes the lantern swing.
            anchor.MovePosition(point);
            anchor.MoveRotation(Quaternion.Euler(0, hook.eulerAngles.y, 0));
        }
        previous = point;
        // The private scene is not stepped automatically, so it advances here by one fixed
        // timestep after the anchor has moved.
        simulation.Simulate(delta);
    }
    private void LateUpdate() {
        // Runs once, after the frame's Update calls, so the hook's pose is current when the
        // lantern is first placed.
        if (!initialized && Body && anchor) {
            Vector3 start = Attachment; Quaternion yaw = Quaternion.Euler(0, hook.eulerAngles.y, 0);
            anchor.transform.SetPositionAndRotation(start, yaw);
            VisualRoot.SetPositionAndRotation(start - Vector3.up * PivotHeight, yaw);
            anchor.position = start; anchor.rotation = yaw;
            // The rigidbody pose is set as well as the transform so both agree before the joint is
            // added.
            Body.position = VisualRoot.position; Body.rotation = yaw;
            VisualRoot.gameObject.SetActive(true);
            // The joint is created only after placement, since its angular limits are measured
            // from the relative pose at creation.
            CreateJoint();
            Body.isKinematic = false;
            Body.linearVelocity = Body.angularVelocity = Vector3.zero;
            previous = start;
            initialized = true;
        }
    }
    /// <summary>
    /// Each frame the road light is re-aimed and the point light varies by two sine terms that
    /// together add at most ±0.06, keeping its intensity between 1.74 and 1.86.
    /// </summary>
    private void Update() {
        // Aims the spotlight about 21 degrees below the parent's forward when that forward is
        // level, since it drops 0.38 per unit ahead.
        if (RoadLamp && transform.parent)
            RoadLamp.transform.rotation = Quaternion.LookRotation(transform.parent.forward - Vector3.up * .38f);
        // A separate low oscillator breaks the otherwise ideal flame loop
        // while staying within analogous lantern-light intensity.
        if (Lamp) Lamp.intensity = 1.8f + .035f * Mathf.Sin(Time.time * 13.7f) + .025f * Mathf.Sin(Time.time * 2.7f);
    }
    /// <summary>
    /// The lantern, the anchor and their scene live outside the pack hierarchy, and the chain mesh
    /// and materials were created at runtime, so each is destroyed explicitly here.
    /// </summary>
    private void OnDestroy() {
        if (chainMesh) UnityEngine.Object.Destroy(chainMesh);
        if (Suspension) {
            Renderer r = Suspension.GetComponent<Renderer>();
            if (r && r.sharedMaterial) UnityEngine.Object.Destroy(r.sharedMaterial);
        }
        if (VisualRoot) UnityEngine.Object.Destroy(VisualRoot.gameObject);
        if (anchor) UnityEngine.Object.Destroy(anchor.gameObject);
        if (physicsScene.IsValid() && physicsScene.isLoaded) SceneManager.UnloadSceneAsync(physicsScene);
        // Destroys the materials on the hook's fittings, including the metal material created in
        // Initialize.
        if (hook) foreach (Renderer r in hook.GetComponentsInChildren<Renderer>()) if (r.sharedMaterial) UnityEngine.Object.Destroy(r.sharedMaterial);
    }
}
