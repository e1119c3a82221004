// Stand-in for the Unity engine's core: objects, game objects, components, behaviours with their
// coroutines, meshes, time and maths. Nothing is rendered. Host.PlayFrame plays one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";

        internal bool Destroyed { get; set; }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _id;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            var aLive = a is object && !a.Destroyed;
            var bLive = b is object && !b.Destroyed;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;

        /// <summary>Destroys at once: a GameObject with its components and children.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList())
                {
                    Destroy(child.gameObject);
                }

                foreach (var component in go.Components.ToList())
                {
                    Destroy(component);
                }

                go.transform.parent = null;
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                Host.Live.Remove(component);
            }

            obj.Destroyed = true;
        }

        /// <summary>
        /// Host.Live only ever holds components, so FindObjectsByType&lt;GameObject&gt; gives an
        /// empty array here, while Unity returns the game objects. The sortMode argument is
        /// ignored, and results come in the order they were added.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Host.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>Runs the new component's Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            Host.Live.Add(component);
            // Only Awake is called here. This stub never calls OnEnable or Start, which Unity runs
            // before the first Update.
            Host.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>Itself first, then its children's objects, depth first.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            GetComponent<T>() ?? transform.Children.Select(c => c.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its first yield now; it resumes each frame after Update until it ends.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields is ignored, and it resumes on the next frame; Unity
            // instead waits out a WaitForSeconds or a nested routine before resuming.
            if (routine.MoveNext())
            {
                Host.Coroutines.Add((this, routine));
            }
        }
    }

    /// <summary>The host's side of the engine: plays frames and clears the scene.</summary>
    public static class Host
    {
        internal static readonly List<Component> Live = new();
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = new();

        /// <summary>Plays one frame of dt seconds: time advances, then every Update, the coroutines and every LateUpdate run.</summary>
        public static void PlayFrame(float dt)
        {
            Time.frameCount++;
            Time.time += dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.unscaledDeltaTime = dt;
            CallAll("Update");
            foreach (var coroutine in Coroutines.ToList())
            {
                if (coroutine.Owner == null || !coroutine.Routine.MoveNext())
                {
                    Coroutines.Remove(coroutine);
                }
            }

            CallAll("LateUpdate");
        }

        /// <summary>Destroys every object and sets time back to 0.</summary>
        public static void Clear()
        {
            foreach (var component in Live.ToList())
            {
                Object.Destroy(component.gameObject);
            }

            Coroutines.Clear();
            Time.time = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Time.timeScale = 1f;
        }

        private static void CallAll(string method)
        {
            foreach (var behaviour in Live.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour != null)
                {
                    Call(behaviour, method);
                }
            }
        }

        internal static void Call(Component component, string method)
        {
            var info = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                info?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"[Error  :Engine] {ex.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Bounds
    {
        public Vector3 min { get; }
        public Vector3 max { get; }

        internal Bounds(IReadOnlyCollection<Vector3> points)
        {
            min = points.Count == 0 ? default : new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z));
            max = points.Count == 0 ? default : new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z));
        }
    }

    public sealed class Mesh : Object
    {
        private readonly List<Vector3> _vertices = new();

        public Vector3[] vertices
        {
            get => _vertices.ToArray();
            set => SetVertices(value.ToList());
        }

        public Bounds bounds { get; private set; }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(_vertices);
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            _vertices.Clear();
            _vertices.AddRange(inVertices);
        }

        public void RecalculateBounds() => bounds = new Bounds(_vertices);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum AudioType { MPEG }

    /// <summary>Decoded audio's length and rate; the samples themselves are not kept.</summary>
    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
        public int frequency { get; internal set; }
    }

    /// <summary>Plays nothing aloud: there is no audio device. Play and Stop set isPlaying.</summary>
    public sealed class AudioSource : Component
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public bool mute { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that does not loop, whereas Unity
        /// clears it when such a clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}
