// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): scene objects, components,
// MonoBehaviour Awake/Update/OnDestroy, coroutines, time and the vector maths the plug-in uses.
// Engine.Step advances the world by one frame; the host program or a test calls it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The object goes at once here, OnDestroy included, whereas Unity destroys it only after
        /// the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToList()) Destroy(c);
                go.destroyed = true;
                Engine.Scene.Remove(go);
            }
            else if (obj is Component c)
            {
                Engine.Call(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        /// <summary>
        /// Both arguments are ignored and every component of type T in the scene is returned. Unity
        /// leaves out inactive objects when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
            => Engine.Scene.ToList().SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>Clones a prefab into the scene: each component is copied field by field.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(original.name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            // Each component is added, and its Awake run, before its fields are copied, and
            // private non-serialized fields are copied too. Unity runs Awake on a clone only after
            // its serialized values are in place.
            foreach (var src in original.components.Where(c => !(c is Transform)))
            {
                var copy = go.AddComponent(src.GetType());
                for (var t = src.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, f.GetValue(src));
            }
            return go;
        }
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.Scene.Add(this);
        }

        /// <summary>A prefab: kept out of the scene, so only Instantiate brings copies of it in.</summary>
        internal GameObject AsPrefab() { Engine.Scene.Remove(this); return this; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once up to its first yield, then once a frame as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            if (co.Advance()) Engine.Coroutines.Add(co);
            return co;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float wakeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        /// <summary>Runs to the next yield; false once the routine has finished. A yielded IEnumerator runs nested.</summary>
        internal bool Advance()
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                // Any yielded value other than WaitForSeconds or an IEnumerator, a Coroutine
                // included, resumes the routine on the next frame. Unity waits for a yielded
                // Coroutine to finish.
                wakeAt = top.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
                return true;
            }
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>The engine's frame loop, as the host program drives it (not a Unity API).</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>One frame of <paramref name="dt"/> seconds: every Update, then the coroutines that are due.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            var due = Coroutines.ToList();
            foreach (var b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (!b.destroyed) Call(b, "Update");
            foreach (var co in due)
            {
                if (co.owner.destroyed) { Coroutines.Remove(co); continue; }
                if (Time.time >= co.wakeAt && !co.Advance()) Coroutines.Remove(co);
            }
        }

        /// <summary>Runs frames of <paramref name="dt"/> seconds for <paramref name="seconds"/> seconds.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        /// <summary>Destroys every scene object and starts the clock and the scene name anew.</summary>
        public static void Reset()
        {
            foreach (var go in Scene.ToList()) Object.Destroy(go);
            Coroutines.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
            SceneManagement.SceneManager.LoadScene("Title");
        }

        internal static void Call(Component c, string method)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// Loading a scene here only changes the active scene's name, at once, and keeps every object.
    /// Unity finishes loading in a later frame and destroys the old scene's objects.
    /// </summary>
    public static class SceneManager
    {
        private static Scene _active = new Scene { name = "Title" };
        public static Scene GetActiveScene() => _active;
        /// <summary>Makes <paramref name="sceneName"/> the active scene.</summary>
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}
