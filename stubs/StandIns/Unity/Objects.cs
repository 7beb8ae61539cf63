// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// MonoBehaviour messages, driven by StandIn.UnityLoop. Only what src/ and the start program use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>A delay schedules the destroy on the frame loop's clock.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { StandIn.UnityLoop.ScheduleDestroy(obj, Time.time + t); return; }
            // With no delay the object goes at once here; Unity defers the destroy until after the
            // current update loop, so in Unity the object still compares as live for the rest of
            // that frame.
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
        }

        /// <summary>
        /// Empty here, and UnityLoop.Reset destroys such objects too, while Unity keeps them
        /// through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored, and only components are searched, so asking for GameObject
            // finds nothing here, while Unity returns game objects.
            return GameObject.All.SelectMany(g => g.Components).OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            Components.Add(transform);
            All.Add(this);
        }

        /// <summary>Awake runs at once, as Unity does when a component is added.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            Components.Add(c);
            if (c is MonoBehaviour mb) mb.SendMessageTo("Awake");
            return c;
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            if (c is MonoBehaviour mb) mb.SendMessageTo("Awake");
            return c;
        }

        public T GetComponent<T>() => Components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in Components.ToList()) c.DestroyNow();
            destroyed = true;
            transform.SetParent(null);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject { get => _gameObject; internal set => _gameObject = value; }
        public Transform transform => _gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }

            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.GetComponentInChildren<T>();
                if (found != null) return found;
            }

            return default;
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) mb.SendMessageTo("OnDestroy");
            destroyed = true;
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a message method such as Update, private or public, on this behaviour.</summary>
        internal void SendMessageTo(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;

        public Transform parent { get; private set; }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }

        public Vector3 position
        {
            get => parent == null ? _localPosition : parent.position + parent.rotation * _localPosition;
            set => _localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? _localRotation : parent.rotation * _localRotation;
            set => _localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>
    /// The engine's player loop: each Step advances the clocks by one frame and sends FixedUpdate
    /// (after the physics step), Update, LateUpdate and OnGUI to every live behaviour.
    /// </summary>
    public static class UnityLoop
    {
        private static readonly List<(Object obj, float at)> PendingDestroys = new List<(Object, float)>();

        public static void Step()
        {
            Time.Advance();
            // One FixedUpdate each frame here, since a frame lasts exactly one fixed step; Unity
            // may run none or several per frame.
            Send("FixedUpdate");
            foreach (var rb in FindAll<Rigidbody>().ToList()) rb.Integrate(Time.fixedDeltaTime);
            // Start and OnEnable are never sent by this loop, while Unity sends both before a
            // behaviour's first Update.
            Send("Update");
            Send("LateUpdate");
            GUI.BeginFrame();
            // OnGUI runs once per frame here; Unity calls it several times a frame, once per GUI
            // event such as layout and repaint.
            Send("OnGUI");
            GUI.EndFrame();
            UnityEngine.InputSystem.InputSystem.EndFrame();

            for (int i = PendingDestroys.Count - 1; i >= 0; i--)
            {
                if (Time.time >= PendingDestroys[i].at)
                {
                    var obj = PendingDestroys[i].obj;
                    PendingDestroys.RemoveAt(i);
                    Object.Destroy(obj);
                }
            }
        }

        /// <summary>Destroys every object, as a scene unload does, and starts the clocks over.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToList()) go.DestroyNow();
            PendingDestroys.Clear();
            Time.Restart();
        }

        internal static void ScheduleDestroy(Object obj, float at) => PendingDestroys.Add((obj, at));

        public static IEnumerable<T> FindAll<T>() => GameObject.All.SelectMany(g => g.Components).Where(c => !c.destroyed).OfType<T>();

        public static GameObject Find(string name) => GameObject.All.FirstOrDefault(g => string.Equals(g.name, name, System.StringComparison.OrdinalIgnoreCase));

        private static void Send(string message)
        {
            foreach (var mb in FindAll<MonoBehaviour>().ToList())
            {
                if (!mb.destroyed && mb.enabled) mb.SendMessageTo(message);
            }
        }
    }
}
