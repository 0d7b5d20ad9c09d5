// Stand-in for Unity's physics, navigation and scenes: no collision world (casts and overlaps find nothing), colliders,
// rigidbodies and joints hold their settings, every NavMesh point is walkable, scenes are plain containers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public struct LayerMask
    {
        static readonly List<string> layers = new() { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "static_solid", "Default_small", "vehicle" };
        public static int NameToLayer(string name) => layers.IndexOf(name);
        public static string LayerToName(int layer) => layer >= 0 && layer < layers.Count ? layers[layer] : "";
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) => 0;
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Array.Empty<RaycastHit>();
        public static Collider[] OverlapCapsule(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Array.Empty<Collider>();
        public static RaycastHit[] CapsuleCastAll(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Array.Empty<RaycastHit>();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => Array.Empty<Collider>();
    }

    /// <summary>
    /// Simulate returns true without advancing any bodies, where Unity steps the simulation of that
    /// physics scene.
    /// </summary>
    public struct PhysicsScene { public bool Simulate(float step) => true; }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = .5f, height = 2; }
    public class MeshCollider : Collider { }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public Vector3 position, linearVelocity, angularVelocity, centerOfMass;
        public Quaternion rotation = Quaternion.identity;
        public float mass = 1, linearDamping, angularDamping;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public int solverIterations, solverVelocityIterations;
        /// <summary>
        /// MovePosition and MoveRotation overwrite the stored pose at once, whereas Unity applies
        /// them during the next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
    }

    public struct SoftJointLimit { public float limit; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    public class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody;
        public bool autoConfigureConnectedAnchor, enableCollision;
        public Vector3 anchor, connectedAnchor;
        public ConfigurableJointMotion xMotion, yMotion, zMotion, angularXMotion, angularYMotion, angularZMotion;
        public SoftJointLimit lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
        public SoftJointLimitSpring angularXLimitSpring, angularYZLimitSpring;
        public JointProjectionMode projectionMode;
        public float projectionDistance, projectionAngle, massScale, connectedMassScale;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings { public int agentTypeID; public float agentRadius, agentHeight, agentSlope; }
    public struct NavMeshQueryFilter { public int agentTypeID, areaMask; }
    public struct NavMeshHit { public Vector3 position; }
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) { hit = new NavMeshHit { position = source }; return true; }
        public static bool Raycast(Vector3 source, Vector3 target, out NavMeshHit hit, NavMeshQueryFilter filter) { hit = new NavMeshHit { position = target }; return false; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LocalPhysicsMode { None, Physics2D, Physics3D }
    public struct CreateSceneParameters { public LocalPhysicsMode localPhysicsMode; public CreateSceneParameters(LocalPhysicsMode mode) { localPhysicsMode = mode; } }
    public struct Scene
    {
        internal string name;
        public bool isLoaded => name != null;
        public bool IsValid() => name != null;
        public PhysicsScene GetPhysicsScene() => default;
    }
    public static class SceneManager
    {
        public static Scene CreateScene(string name, CreateSceneParameters parameters) => new Scene { name = name };
        /// <summary>
        /// Moving a GameObject to a scene does nothing here, unlike Unity, which moves the root
        /// object into that scene.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
        /// <summary>
        /// Unloading returns a fresh AsyncOperation and leaves the Scene value unchanged, so
        /// isLoaded stays true, while Unity unloads the scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene) => new AsyncOperation();
    }
}
