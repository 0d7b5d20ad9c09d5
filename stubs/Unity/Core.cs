// Stand-in for Unity's object model and player loop: Object, GameObject, Component, Transform, MonoBehaviour,
// ScriptableObject, Time, Debug, and Engine (the stand-in's own frame step). Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    /// <summary>
    /// The order is ignored: behaviours get their messages in creation order, where Unity sorts
    /// scripts by this value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public Object() => Engine.Track(this);
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;
        internal virtual void Release() => destroyed = true;
        /// <summary>
        /// delay is ignored: the object is released at the end of the current Engine.Step, where
        /// Unity waits delay seconds.
        /// </summary>
        public static void Destroy(Object o, float delay = 0) { if (o) Engine.Defer(o); }
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets = false) { if (o) o.Release(); }
        /// <summary>
        /// A shallow copy: fields holding arrays, lists or other references are shared with the
        /// original, whereas Unity copies the serialized data of an instantiated ScriptableObject.
        /// </summary>
        protected internal virtual Object CloneObject() { var copy = (Object)MemberwiseClone(); copy.id = ++nextId; Engine.Track(copy); return copy; }
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, (position, rotation));
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));
        static T Clone<T>(T original, Transform parent, bool stays, (Vector3, Quaternion)? at) where T : Object
        {
            if (original is GameObject go) return Cloner.Copy(go, parent, stays, at) as T;
            if (original is Component c) return Cloner.Copy(c.gameObject, parent, stays, at).GetComponents<Component>()[Array.IndexOf(c.gameObject.GetComponents<Component>(), c)] as T;
            return (T)original.CloneObject();
        }
        /// <summary>
        /// mode is ignored; results come in creation order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.Live.OfType<T>().Where(o => o && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Transform transformField;
        bool activeSelf_ = true;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted; Unity throws when a tag is not defined in the project's tag
        /// list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transformField = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transformField);
            foreach (Type type in types.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
        }
        public Transform transform => transformField;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => this && activeSelf_ && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only Awake is sent on activation; neither this nor Behaviour.enabled sends OnEnable or
        /// OnDisable, which Unity does.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            if (value && activeInHierarchy) Engine.Wake(this);
        }
        internal void Attach(Component c) { c.gameObjectField = this; components.Add(c); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            go.GetComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
            // Cube gets a BoxCollider, Quad a MeshCollider and every other shape a
            // CapsuleCollider, so a Sphere and a Plane differ from Unity, which gives them a
            // SphereCollider and a MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Quad) go.AddComponent<MeshCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
        internal override void Release()
        {
            if (!this) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Release();
            foreach (Component c in components.ToArray()) c.Release();
            transformField.parentField?.children.Remove(transformField);
            transformField.parentField = null;
            base.Release();
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField?.transformField;
        public override string name { get => gameObjectField?.name ?? ""; set { if (gameObjectField != null) gameObjectField.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }
        internal override void Release()
        {
            if (!this) return;
            Engine.Destroyed(this);
            gameObjectField?.components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool enabledField = true;
        public bool enabled { get => enabledField; set { if (enabledField == value) return; enabledField = value; if (value && gameObject && gameObject.activeInHierarchy) Engine.Wake(this); } }
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class Coroutine { internal IEnumerator routine; internal Stack<IEnumerator> stack = new(); }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { routine = routine };
            c.stack.Push(routine);
            routines.Add(c);
            Engine.Advance(this, c);
            return c;
        }
        public void StopAllCoroutines() => routines.Clear();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentField; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in children.ToList()) foreach (var t in c.Walk()) yield return t; }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            bool wasActive = gameObject && gameObject.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (!wasActive && gameObject && gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
        public Vector3 position
        {
            get => parentField ? parentField.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentField ? parentField.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentField ? parentField.rotation * localRotation : localRotation;
            set => localRotation = parentField ? Quaternion.Inverse(parentField.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentField ? Vector3.Scale(parentField.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentField ? parentField.TransformPoint(q) : q;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = parentField ? parentField.InverseTransformPoint(p) : p;
            q = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Matrix4x4 localToWorldMatrix => (parentField ? parentField.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentField) if (t == p) return true; return false; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Only read by callers: Engine.Step runs FixedUpdate once per frame whatever this is,
        /// where Unity runs it zero or more times per frame at this fixed interval.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    /// <summary>The stand-in's own player loop: wakes, starts and updates behaviours, runs coroutines, moves audio on and flushes destruction.</summary>
    public static class Engine
    {
        static readonly List<Object> live = new();
        static readonly HashSet<Object> pending = new();
        static readonly HashSet<Component> awoken = new(), started = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static IEnumerable<Object> Live => live.ToArray();
        internal static void Track(Object o) => live.Add(o);
        internal static void Defer(Object o) => pending.Add(o);
        internal static void Destroyed(Component c)
        {
            if (awoken.Remove(c)) Send(c, "OnDestroy");
            started.Remove(c);
            live.Remove(c);
        }
        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }
        internal static void Send(Component c, string message)
        {
            try { Message(c.GetType(), message)?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static void Wake(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>()) Wake(c);
        }
        internal static void Wake(Component c)
        {
            if (!c || awoken.Contains(c) || !c.gameObject.activeInHierarchy) return;
            if (c is Behaviour b && !b.enabled && c is not MonoBehaviour) return;
            awoken.Add(c);
            Send(c, "Awake");
        }
        internal static void Advance(MonoBehaviour owner, Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); owner.routines.Remove(c); return; }
                if (!more) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (top.Current is AsyncOperation op && op.isDone) continue;
                return;
            }
            owner.routines.Remove(c);
        }
        static IEnumerable<MonoBehaviour> Running() => live.OfType<MonoBehaviour>().Where(b => b && b.isActiveAndEnabled && awoken.Contains(b)).ToArray();
        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float delta = 1f / 30f)
        {
            Time.deltaTime = delta * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += delta;
            foreach (var b in Running()) if (b && b.isActiveAndEnabled && started.Add(b)) Send(b, "Start");
            foreach (var b in Running()) if (b && b.isActiveAndEnabled) Send(b, "FixedUpdate");
            foreach (var b in Running()) if (b && b.isActiveAndEnabled) Send(b, "Update");
            foreach (var b in Running()) foreach (var c in b.routines.ToArray()) if (b && b.isActiveAndEnabled) Advance(b, c);
            foreach (var b in Running()) if (b && b.isActiveAndEnabled) Send(b, "LateUpdate");
            foreach (var source in live.OfType<AudioSource>().ToArray()) if (source && source.enabled && source.gameObject.activeInHierarchy) source.Advance(Time.deltaTime);
            while (pending.Count > 0)
            {
                var batch = pending.ToArray(); pending.Clear();
                foreach (var o in batch) if (o) o.Release();
            }
        }
        /// <summary>Runs frames until the given number of seconds has passed, or until done() holds.</summary>
        public static bool Run(float seconds, Func<bool> done = null, float delta = 1f / 30f)
        {
            for (float t = 0; t < seconds; t += delta)
            {
                if (done?.Invoke() == true) return true;
                Step(delta);
            }
            return done?.Invoke() ?? true;
        }
        /// <summary>Destroys every object, as a new scene load with nothing kept; time goes on.</summary>
        public static void Reset()
        {
            foreach (var go in live.OfType<GameObject>().Where(g => g && g.transform.parent == null).ToArray()) go.Release();
            foreach (var o in live.ToArray()) o.Release();
            live.Clear(); pending.Clear(); awoken.Clear(); started.Clear();
        }
    }

    /// <summary>Deep copy of a hierarchy: public and [SerializeField] fields copied, serializable data copied by value, references into the hierarchy pointed at the copy.</summary>
    static class Cloner
    {
        internal static GameObject Copy(GameObject source, Transform parent, bool stays, (Vector3 p, Quaternion r)? at)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = Shell(source, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && from is not Transform) Fields(from, pair.Value, map);
            root.transform.SetParentSilently(null);
            if (at is { } a) { root.transform.localPosition = a.p; root.transform.localRotation = a.r; }
            root.name = source.name + "(Clone)";
            if (parent != null)
            {
                root.transform.parentField = parent; parent.children.Add(root.transform);
                if (stays && at is { } b) { root.transform.position = b.p; root.transform.rotation = b.r; }
                else if (stays) { root.transform.position = source.transform.position; root.transform.rotation = source.transform.rotation; }
            }
            if (root.activeInHierarchy) Engine.Wake(root);
            return root;
        }
        static GameObject Shell(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.layer = source.layer; go.tag = source.tag;
            go.SetActiveSilently(source.activeSelf);
            map[source] = go; map[source.transform] = go.transform;
            Fields(source.transform, go.transform, map);
            var t = go.transform; var s = source.transform;
            t.localPosition = s.localPosition; t.localRotation = s.localRotation; t.localScale = s.localScale;
            foreach (Component c in source.components.Where(c => c && c is not Transform))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy); map[c] = copy;
            }
            foreach (Transform child in s.children)
            {
                var childCopy = Shell(child.gameObject, map);
                childCopy.transform.parentField = t; t.children.Add(childCopy.transform);
            }
            return go;
        }
        static void Fields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        f.SetValue(to, Value(f.GetValue(from), map));
        }
        /// <summary>
        /// A generic dictionary is deep-copied here though Unity does not serialize dictionaries,
        /// and an object of a type not marked serializable is shared with the original, where Unity
        /// would leave such a field at the new component's own value.
        /// </summary>
        static object Value(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Object) return v;
            if (v is Delegate) return v;
            Type type = v.GetType();
            if (type.IsArray)
            {
                var a = (Array)v; var copy = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(Value(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type); map[v] = copy;
                foreach (var item in list) copy.Add(Value(item, map));
                return copy;
            }
            if (v is IDictionary dict && type.IsGenericType)
            {
                var copy = (IDictionary)Activator.CreateInstance(type); map[v] = copy;
                foreach (DictionaryEntry e in dict) copy[e.Key] = Value(e.Value, map);
                return copy;
            }
            if (type.IsValueType) return v;
            if (!type.IsSerializable) return v;
            var obj = Activator.CreateInstance(type, true); map[v] = obj;
            for (Type t = type; t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(obj, Value(f.GetValue(v), map));
            return obj;
        }
        static void SetParentSilently(this Transform t, Transform p) { t.parentField?.children.Remove(t); t.parentField = p; }
    }

    static class GameObjectExtensions
    {
        internal static void SetActiveSilently(this GameObject go, bool value) =>
            typeof(GameObject).GetField("activeSelf_", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go, value);
    }
}
