// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform, Time)
// and for Il2CppInterop's object base and arrays. One scene of live objects, a real transform
// hierarchy, no drawing and no physics simulation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Il2CppInterop takes this pointer from native memory, but here it is a counter that
        /// starts at 1 and goes up by one per object, so its value only tells objects apart.
        /// </summary>
        private static long _next;
        /// <summary>The native object's address: unique per object.</summary>
        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref _next));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(long size) { _items = new T[size]; }
        public Il2CppReferenceArray(T[] items) { _items = (T[])items.Clone(); }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        private static readonly List<(Object obj, float at)> _timed = new();

        /// <summary>
        /// Unity waits for the end of the current frame before it destroys an object. This method
        /// destroys it at once, as DestroyImmediate would, so the object compares equal to null on
        /// the very next line.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.OnDestroy();
            obj.destroyed = true;
        }

        /// <summary>Destroys the object once Time.time has passed t seconds from now.</summary>
        public static void Destroy(Object obj, float t) => _timed.Add((obj, Time.time + t));

        internal virtual void OnDestroy() { }

        internal static void DestroyDue()
        {
            foreach (var d in _timed.Where(d => Time.time >= d.at).ToList())
            {
                _timed.Remove(d);
                Destroy(d.obj);
            }
        }

        /// <summary>Every live object of the type on an active game object (inactive ones too when asked).</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            GameObject.scene.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();

        // Like the engine's objects, a destroyed one compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new();
        internal readonly List<Component> components = new();
        private bool _active = true;

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            scene.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // Here every primitive gets a BoxCollider. Unity gives a sphere a SphereCollider and a
            // capsule or cylinder a CapsuleCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        private Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        /// <summary>
        /// This walk never looks at the active state, so it can return a component from an inactive
        /// parent. Unity's version skips inactive game objects unless it is asked to include them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Depth first, this object first; inactive branches only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.OfType<T>());
                foreach (Transform c in g.transform.children.ToList()) Walk(c.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        internal override void OnDestroy()
        {
            foreach (Transform c in transform.children.ToList()) Destroy(c.gameObject);
            transform.SetParent(null, false);
            foreach (Component c in components) c.destroyed = true;
            scene.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroy()
        {
            // Unity logs this as an error and carries on, but here it throws. Object.Destroy calls
            // OnDestroy before it sets the destroyed flag, so the throw leaves that flag unset.
            if (this is Transform) throw new InvalidOperationException("Destroying the transform component is not allowed.");
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);

        public bool IsChildOf(Transform t) => this == t || (_parent != null && _parent.IsChildOf(t));

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>The host's frame step: moves the clock and runs the timed destroys that fall due.</summary>
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            Object.DestroyDue();
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
