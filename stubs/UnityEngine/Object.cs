// Stand-in for Unity's UnityEngine core objects (Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject), written for Saga; not the real library. Nothing renders:
// objects form a plain named hierarchy in this process.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        // A component's name is its object's name, as in Unity.
        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else objectName = value ?? "";
            }
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        static bool IsDead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // Unity's null equality: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool deadA = IsDead(a), deadB = IsDead(b);
            if (deadA || deadB) return deadA && deadB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);

        /// <summary>
        /// Destruction happens at once in this stub. Unity instead defers it until after the
        /// current frame's update loop, so code that looks at the object later in the same frame
        /// finds it already dead here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsDead(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                // This stub throws, while Unity only logs an error and leaves the transform in
                // place.
                case Transform: throw new InvalidOperationException("Destroying the transform component is not permitted.");
                case Component c: c.gameObject?.RemoveComponent(c); c.OnDestroyed(); break;
                default: obj.destroyed = true; break;
            }
        }

        static readonly List<(Object target, float due)> timed = new List<(Object, float)>();

        /// <summary>Destroys the object once Time.time reaches now + t (checked whenever the host advances Time.time).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) Destroy(obj);
            else timed.Add((obj, Time.time + t));
        }

        internal static void DestroyDue(float now)
        {
            for (int i = timed.Count - 1; i >= 0; i--)
            {
                if (timed[i].due > now) continue;
                Object target = timed[i].target;
                timed.RemoveAt(i);
                Destroy(target);
            }
        }

        /// <summary>
        /// Unity gives each object a unique id. This stub returns the runtime identity hash, which
        /// two objects can share.
        /// </summary>
        public int GetInstanceID() => GetHashCode();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>A copy of a ScriptableObject, or of a GameObject's tree (woken, under the parent).</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (T)so.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            // Anything other than a ScriptableObject is cast to GameObject, so passing a component
            // throws InvalidCastException here. Unity instead copies the component's GameObject
            // and returns the copied component.
            var source = (GameObject)(Object)original;
            GameObject clone = GameObject.CloneTree(source);
            clone.name = source.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            clone.AwakeTree();
            return (T)(Object)clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Awake and OnEnable have already run by the time position and rotation are set, while
            // Unity places the object before Awake runs.
            T copy = Instantiate(original, parent);
            Transform t = ((GameObject)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        internal Object CloneShallow() => (Object)MemberwiseClone();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(instance, "Awake");
            Messages.Send(instance, "OnEnable");
            return instance;
        }
    }

    /// <summary>Calls Unity's message methods (Awake, OnEnable, ...) by name, as the engine does.</summary>
    internal static class Messages
    {
        internal static void Send(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform(this) : new Transform(this));
            foreach (Type type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent) if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            bool now = activeInHierarchy;
            if (was != now) ActivationChanged(now);
        }

        void ActivationChanged(bool now)
        {
            foreach (GameObject go in Tree())
            {
                if (!ActiveBelow(go)) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.woken) { if (now) c.Wake(); }
                    else if (c is Behaviour b && b.enabled) Messages.Send(c, now ? "OnEnable" : "OnDisable");
                }
            }
        }

        // Whether go is active as far as the objects between it and this one go.
        bool ActiveBelow(GameObject go)
        {
            for (Transform t = go.transform; !ReferenceEquals(t, transform); t = t.parent)
                if (!t.gameObject.active) return false;
            return true;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject go in Tree())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components.ToArray()) c.Wake();
        }

        List<GameObject> Tree()
        {
            var list = new List<GameObject> { this };
            for (int i = 0; i < list.Count; i++)
                foreach (Transform child in list[i].transform.children) list.Add(child.gameObject);
            return list;
        }

        internal void Attach(Component c)
        {
            if (c is Transform t)
            {
                components.Insert(0, t);
                transform = t;
                return;
            }
            components.Add(c);
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = Component.Create(componentType, this);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Tree())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.components) if (c is T t) return t;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (GameObject go in Tree())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.components) if (c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components) if (c is T found) return found;
            }
            return default;
        }

        internal void DestroyTree()
        {
            transform.SetParent(null, false);
            List<GameObject> tree = Tree();
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.components.ToArray()) c.OnDestroyed();
                go.destroyed = true;
            }
        }

        internal static GameObject CloneTree(GameObject source)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneNode(source, null, map);
            foreach (Object copy in map.Values)
                if (copy is Component c && !(c is Transform)) Remap(c, map);
            return clone;
        }

        static GameObject CloneNode(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { active = source.active };
            map[source] = go;
            go.transform.CopyFrom(source.transform);
            map[source.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = c.CloneInto(go);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children.ToArray()) CloneNode(child.gameObject, go.transform, map);
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(value.GetType()));
                }
        }
    }

    public class Component : Object
    {
        [ThreadStatic] static GameObject pending;

        protected Component()
        {
            if (this is Transform) return;
            gameObject = pending;
            pending = null;
        }

        internal static Component Create(Type type, GameObject owner)
        {
            pending = owner;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { pending = null; }
            owner.Attach(c);
            return c;
        }

        internal Component CloneInto(GameObject owner)
        {
            var copy = (Component)CloneShallow();
            copy.gameObject = owner;
            copy.woken = false;
            owner.Attach(copy);
            return copy;
        }

        internal bool woken;

        internal void Wake()
        {
            if (woken) return;
            woken = true;
            Messages.Send(this, "Awake");
            if (this is Behaviour b && b.enabled && !destroyed) Messages.Send(this, "OnEnable");
        }

        internal void OnDestroyed()
        {
            if (destroyed) return;
            if (woken && gameObject != null && gameObject.activeInHierarchy && this is Behaviour b && b.enabled) Messages.Send(this, "OnDisable");
            if (woken) Messages.Send(this, "OnDestroy");
            destroyed = true;
        }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (!destroyed && gameObject != null && gameObject.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }
}
