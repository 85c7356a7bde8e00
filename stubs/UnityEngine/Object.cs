// Stand-in for the engine's object model: objects, game objects, components and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() { return id; }

        // Destroyed at once (the engine waits for the end of the frame): == null is true from
        // then on, while ReferenceEquals still sees the object.
        public static void Destroy(Object o)
        {
            if (o != null) o.Kill();
        }

        internal virtual void Kill() { destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null), bNull = ReferenceEquals(b, null);
            if (aNull || bNull) return (aNull || a.destroyed) && (bNull || b.destroyed);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return this == (o as Object); }
        public override int GetHashCode() { return id; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            FrameLoop.objects.Add(this);
            Attach(new RectTransform());
        }

        // Every object here is a UI object, so its transform is always a RectTransform.
        public Transform transform { get { return (Transform)components[0]; } }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component
        {
            return (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        // Awake runs as soon as the component is added.
        private Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even when the object is inactive, whereas Unity waits until the
            // object is first activated.
            FrameLoop.Call(c, "Awake");
            return c;
        }

        internal override void Kill()
        {
            base.Kill();
            foreach (Transform child in transform) Destroy(child.gameObject);
            foreach (Component c in components) c.destroyed = true;
            transform.SetParent(null, false);
            FrameLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.components.OfType<T>().ToArray(); }

        // This object first, then up through its parents.
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here, whereas Unity's form without includeInactive
            // skips them.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.GetComponents<T>());
            foreach (Transform child in t) Collect(child, includeInactive, result);
        }

        internal override void Kill()
        {
            base.Kill();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return FrameLoop.Start(this, routine); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool atEndOfFrame;
    }

    public sealed class WaitForEndOfFrame { }

    // The engine's player loop. Stand-in only: the example and the tests run frames with it.
    public static class FrameLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // A sixtieth of a second a frame, so waits and idle times repeat exactly.
                Time.frameCount++;
                Time.realtimeSinceStartup += 1f / 60f;
                foreach (Canvas c in objects.SelectMany(o => o.components.OfType<Canvas>()).ToList()) c.FitScreen();
                // Start is never sent here, unlike Unity, which calls it before a behaviour's
                // first Update.
                CallAll("Update");
                Resume(false);
                CallAll("LateUpdate");
                GUI.BeginPass();
                // OnGUI runs once a frame here, whereas Unity calls it once for each GUI event,
                // layout and repaint included.
                CallAll("OnGUI");
                Resume(true);
                Input.Release();
            }
        }

        // Stand-in only: an empty scene for the next test.
        public static void Reset()
        {
            foreach (GameObject o in objects.ToArray()) Object.Destroy(o);
            running.Clear();
        }

        private static void CallAll(string method)
        {
            List<Behaviour> all = objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<Behaviour>()).ToList();
            foreach (Behaviour b in all)
                if (b != null && b.isActiveAndEnabled) Call(b, method);
        }

        // Calls the message by name, private ones too; a fault is logged and the frame goes on.
        internal static void Call(Component c, string method)
        {
            string key = c.GetType().FullName + "." + method;
            MethodInfo m;
            if (!methods.TryGetValue(key, out m))
            {
                for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { if (m != null) m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            if (Step(c)) running.Add(c);
            return c;
        }

        // A routine stops with its owner's object.
        private static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in running.Where(r => r.atEndOfFrame == endOfFrame).ToList())
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy || !Step(c)) running.Remove(c);
        }

        // Runs the routine to its next yield; false once it has ended.
        private static bool Step(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Debug.Log(e);
                return false;
            }
            c.atEndOfFrame = c.routine.Current is WaitForEndOfFrame;
            return true;
        }
    }
}
