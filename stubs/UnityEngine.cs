// Stand-in for the Unity engine: only the members that the scripts in src/, the example host and
// the tests call. Objects live in one scene list; Engine.RunFrame is the frame loop that Unity runs.
// Sounds and particles are not rendered: playing one is written to standard error, as Debug.Log is.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN parts here, since 0 is scaled by an infinite factor, where
        /// Unity's normalized gives the zero vector.
        /// </summary>
        public Vector3 normalized => this * (1 / magnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        internal static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(axis, v) * 2;
            return v + t * q.w + Cross(axis, t);
        }
        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        // Unity's order: a turn about Z, then about X, then about Y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);

        static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * MathF.PI / 360;
            return new Quaternion(ax * MathF.Sin(half), ay * MathF.Sin(half), az * MathF.Sin(half), MathF.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.Rotate(q, v);

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp(t, 0, 1);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
            float angle = MathF.Acos(Math.Min(dot, 1f));
            float wa = 1 - t, wb = t;
            if (angle > 1e-4f) { wa = MathF.Sin(wa * angle) / MathF.Sin(angle); wb = MathF.Sin(wb * angle) / MathF.Sin(angle); }
            return new Quaternion(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w);
        }
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
    }

    public static class Mathf
    {
        public static float Round(float f) => MathF.Round(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Random
    {
        static System.Random generator = new System.Random();
        public static void InitState(int seed) => generator = new System.Random(seed);
        public static float Range(float min, float max) => min + (float)generator.NextDouble() * (max - min);
        public static int Range(int min, int max) => max > min ? generator.Next(min, max) : min;
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public TouchPhase phase;
        public Vector2 deltaPosition;
    }

    public static class Input
    {
        // The touches of the current frame, set by the host.
        public static Touch[] touches = new Touch[0];
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int sleepTimeout;
        /// <summary>
        /// A fixed size here, where Unity reports the device's screen.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    // Nothing is drawn: the host prints the screen's texts instead.
    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public static class GUI
    {
        /// <summary>
        /// Does nothing here, where Unity starts a clipped group of GUI drawing.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public class WaitForSeconds
    {
        public readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// An HTTP GET through HttpClient (and so through HttpClient's proxy). It finishes within its
    /// constructor, so the frame that yields it finds the text or the error ready.
    /// </summary>
    public class WWW : IDisposable
    {
        public readonly string text = "";
        public readonly string error;

        public WWW(string url)
        {
            try
            {
                using (HttpClient client = new HttpClient()) text = client.GetStringAsync(url).Result;
            }
            catch (Exception e)
            {
                error = e.GetBaseException().Message;
                Debug.Log("WWW " + url + ": " + error);
            }
        }

        public void Dispose() { }
    }

    public class GameObject
    {
        public string name;
        public string tag;
        public bool activeSelf = true;
        public readonly Transform transform;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag here, where Unity also calls OnEnable or OnDisable on the object's
        /// enabled scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public bool CompareTag(string value) => tag == value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity calls Awake on a new component of an active object before AddComponent
            // returns; this stub never calls Awake.
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
    }

    public class Component
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    /// <summary>
    /// Setting parent here only stores it and keeps localPosition, so the world place follows the
    /// new parent, where Unity's parent setter keeps the world place.
    /// </summary>
    public class Transform : Component
    {
        // A child follows its parent's place and turn.
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 position
        {
            // Scale plays no part here, where Unity also scales a child's place by its parents'
            // scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0, 0, 1);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Coroutines run here until they end, whatever becomes of the object that started them,
        /// where Unity stops them when that object is deactivated or destroyed.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(routine);
    }

    public class BoxCollider : Component
    {
        public Vector3 size;
    }

    public class Material
    {
        public Color color;
    }

    public class MeshRenderer : Behaviour
    {
        public Material material = new Material();
    }

    public class ParticleSystem : Component
    {
        public void Play() => Console.Error.WriteLine("particles: " + gameObject.name);
    }

    public class AudioClip
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1;
        public float pitch = 1;
        public void Play() => Console.Error.WriteLine("sound: " + gameObject.name);
        public void PlayDelayed(float delay) => Console.Error.WriteLine("sound: " + gameObject.name + " after " + delay + " s");
    }

    public struct AnimatorStateInfo
    {
        readonly string state;
        public AnimatorStateInfo(string state) { this.state = state; }
        public bool IsName(string name) => state == name;
    }

    /// <summary>
    /// Stands in for an animator and its controller asset: the scene gives the table of trigger →
    /// state, and a trigger moves straight to its state. Layers are not told apart.
    /// </summary>
    public class Animator : Behaviour
    {
        public Dictionary<string, string> transitions = new Dictionary<string, string>();
        public string state = "idle";
        public void SetTrigger(string name) => state = transitions.GetValueOrDefault(name, state);
        public void ResetTrigger(string name) { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(state);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Transform transform;
    }

    public static class Physics
    {
        /// <summary>The nearest active object with a box collider (centred on the object, not turned) that the ray meets.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            Vector3 d = direction.normalized;
            float nearest = maxDistance;
            foreach (GameObject o in Engine.objects)
            {
                BoxCollider box = o.GetComponent<BoxCollider>();
                if (box == null || !o.activeInHierarchy) continue;
                Vector3 centre = o.transform.position;
                // With the origin inside a box, enter stays 0 and that box is hit at the origin,
                // where Unity's Raycast misses a collider its origin lies in; Unity also scales
                // box sizes by the object's scale.
                float enter = 0, exit = nearest;
                for (int i = 0; i < 3; i++)
                {
                    float a = (centre[i] - box.size[i] / 2 - origin[i]) / d[i];
                    float b = (centre[i] + box.size[i] / 2 - origin[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(a, b));
                    exit = Math.Min(exit, Math.Max(a, b));
                }
                if (enter <= exit)
                {
                    nearest = enter;
                    hitInfo.point = origin + d * enter;
                    hitInfo.transform = o.transform;
                }
            }
            return hitInfo.transform != null;
        }
    }

    /// <summary>The frame loop that Unity runs, called by the host once a frame.</summary>
    public static class Engine
    {
        class Coroutine
        {
            public IEnumerator routine;
            public float wait;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

        /// <summary>Empties the scene, for a new one.</summary>
        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            started.Clear();
            Input.touches = new Touch[0];
            SceneManagement.SceneManager.loadedScene = null;
        }

        /// <summary>
        /// Start once, then Update, on each enabled MonoBehaviour of an active object (by name, as
        /// Unity finds them), then the coroutines whose wait is over. A failure is logged and the
        /// frame goes on.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.deltaTime = seconds;
            List<Coroutine> waiting = new List<Coroutine>(coroutines);
            List<MonoBehaviour> live = objects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();
            // Only Start and Update are called here; Unity's Awake, OnEnable and LateUpdate never
            // run.
            foreach (MonoBehaviour b in live.Where(started.Add).ToList()) Call(b, "Start");
            foreach (MonoBehaviour b in live) Call(b, "Update");
            foreach (Coroutine c in waiting)
            {
                if ((c.wait -= seconds) <= 0) Resume(c);
            }
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { routine = routine };
            coroutines.Add(c);
            Resume(c);
        }

        static void Call(MonoBehaviour b, string method)
        {
            try
            {
                b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }

        // Runs to the next yield: a WaitForSeconds counts frame time, anything else waits one frame.
        static void Resume(Coroutine c)
        {
            try
            {
                // A yielded IEnumerator is not run here, only waited on for a frame, where Unity
                // runs it as a nested coroutine.
                if (c.routine.MoveNext()) c.wait = c.routine.Current is WaitForSeconds w ? w.seconds : 0;
                else coroutines.Remove(c);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                coroutines.Remove(c);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = "";
    }

    public class Button : Behaviour
    {
        public bool interactable = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The scene last asked for, for the host.
        public static string loadedScene;

        public static void LoadScene(string sceneName)
        {
            // Only records the name, where Unity would also unload the current scene and destroy
            // its objects, which stay in this stub's scene list.
            loadedScene = sceneName;
            Debug.Log("LoadScene " + sceneName);
        }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        void Authenticate(Action<bool> callback);
        bool authenticated { get; }
        string userName { get; }
        string id { get; }
    }
}
