// Stand-in for the engine's objects: game objects with their components and transform tree,
// behaviours that get their messages, time, keys, and the frame loop that the engine itself runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        static int count;
        int id = ++count;
        internal bool destroyed, kept;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        // Destroyed objects compare equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            // Destroys at once, sending OnDisable and OnDestroy during this call; the engine only
            // marks the object and destroys it later in the same frame.
            if (!(o is null) && !o.destroyed) o.Gone();
        }

        internal virtual void Gone() { destroyed = true; }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (!(go is null)) go.kept = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // For a GameObject the copy shares the original's components list and transform and is
            // not added to the engine's object list, while the engine copies the object with its
            // components and children.
            var copy = (T)original.MemberwiseClone();
            copy.id = ++count;
            copy.Cloned();
            return copy;
        }

        internal virtual void Cloned() { }

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        // Nothing here sets an object inactive.
        public bool activeInHierarchy => true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal override void Gone()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Gone();
            foreach (var c in components.ToArray()) c.Gone();
            transform.SetParent(null, false);
            Engine.objects.Remove(this);
            base.Gone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; !(t is null); t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, result);
        }

        static void Collect<T>(Transform t, List<T> result)
        {
            result.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, result);
        }

        internal override void Gone()
        {
            gameObject.components.Remove(this);
            base.Gone();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        public void SetParent(Transform to, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = to;
            to?.children.Add(this);
            // Only position and rotation are kept; the engine, with worldPositionStays, also
            // adjusts localScale to keep the world scale.
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public Matrix4x4 localToWorldMatrix =>
            (parent is null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; !(t is null); t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                // Switching a behaviour on sends nothing here, while the engine sends OnEnable.
                if (on && !value && gameObject.activeInHierarchy) (this as MonoBehaviour)?.Send("OnDisable");
                on = value;
            }
        }

        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Calls one of the engine's messages (Awake, Update, OnDisable, OnDestroy) where the
        // behaviour has it, letting what it throws out as itself.
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        internal override void Gone()
        {
            if (isActiveAndEnabled) Send("OnDisable");
            Send("OnDestroy");
            base.Gone();
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }

    public sealed class Animator : Behaviour
    {
        /// <summary>
        /// Starts as CullUpdateTransforms here, while a new Animator in the engine starts as
        /// AlwaysAnimate.
        /// </summary>
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        // True in the frame the key went down.
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    // The stand-in's own driver, which the engine runs itself: frames and the clearing of a scene.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();

        internal static List<T> Live<T>() => objects.SelectMany(o => o.components).OfType<T>().ToList();

        // One frame: time moves on, the keys go down, each live behaviour gets Update, then each
        // enabled camera is drawn, lowest depth first.
        public static void Frame(float seconds = 1 / 60f, params KeyCode[] keys)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Input.down.Clear();
            Input.down.UnionWith(keys);
            foreach (var b in Live<MonoBehaviour>()) if (b != null && b.isActiveAndEnabled) b.Send("Update");
            foreach (var cam in Live<Camera>().OrderBy(c => c.depth)) if (cam != null && cam.isActiveAndEnabled) cam.Render();
            Graphics.queued.Clear();
            Input.down.Clear();
        }

        // Destroys every object of the scene, and with `all` also those kept across scenes.
        public static void Clear(bool all)
        {
            foreach (var o in objects.ToArray()) if (o.transform.parent is null && (all || !o.kept)) Object.Destroy(o);
        }
    }
}
