// Stand-in for the engine's core (namespace UnityEngine): objects, components, behaviours,
// coroutine yields, PlayerPrefs, Resources, audio, Time, Mathf and the small value types.
// Only the members src/ calls; the frame driver is in Motor.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

[assembly: InternalsVisibleTo("Wirt")]
[assembly: InternalsVisibleTo("Galsanix.Tests")]

namespace UnityEngine
{
    /// <summary>Base of everything the engine owns.</summary>
    public class Object
    {
        internal string name;

        /// <summary>Keeps the object (or the object of a component) alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var obj = target as GameObject ?? (target as Component)?.gameObject;
            if (obj != null) Motor.Keep(obj);
        }
    }

    /// <summary>A thing in the scene that carries components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Components start empty here, while in Unity every game object is created with a
        /// Transform component.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            Motor.Register(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(System.Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only OnEnable runs when a behaviour is added. Unity calls Awake before it and Start
            // before the first Update, and this stub sends neither message.
            if (c is MonoBehaviour b) Motor.Enable(b);
            return c;
        }

        internal T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (c is T t) return t;
            return null;
        }
    }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        internal GameObject gameObject;

        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();
    }

    public class Behaviour : Component { }

    /// <summary>Base of the game's scripts; the engine calls their private OnEnable, Update, OnDisable.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool alive;

        /// <summary>Runs the routine up to its first yield, then each frame on.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Motor.Start(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal double waitUntil;
        internal AsyncOperation waitFor;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Something that finishes later; a coroutine waits for it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal virtual bool isDone => true;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// The required type is ignored, so adding the component adds nothing else here. Unity's
        /// AddComponent also adds each required component that is missing.
        /// </summary>
        public RequireComponent(System.Type requiredComponent) { }
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture { }
    public sealed class AudioClip : Object { }

    /// <summary>Plays clips into nothing; each clip played is recorded for the host.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale) => Motor.PlayedClips.Add((clip.name, volumeScale));

        public void Play()
        {
            if (clip != null) Motor.PlayedClips.Add((clip.name, volume));
        }
    }

    /// <summary>Assets by path; they come from files under Motor.ResourcesFolder (the game ships blank sounds there, no art).</summary>
    public static class Resources
    {
        static readonly Dictionary<(System.Type, string), Object> Loaded = new Dictionary<(System.Type, string), Object>();

        /// <summary>The asset at the path (the same object each time), or null when no file is there.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (Loaded.TryGetValue((typeof(T), path), out var known)) return (T)known;
            var dir = Path.GetDirectoryName(Path.Combine(Motor.ResourcesFolder, path));
            if (!Directory.Exists(dir) || Directory.GetFiles(dir, Path.GetFileName(path) + ".*").Length == 0) return null;
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileName(path);
            Loaded[(typeof(T), path)] = asset;
            return asset;
        }
    }

    /// <summary>Settings kept in a JSON file (Motor.PrefsPath); Save writes it.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> _values;

        static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (File.Exists(Motor.PrefsPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(Motor.PrefsPath));
                    foreach (var p in doc.RootElement.EnumerateObject())
                        _values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()
                            : p.Value.TryGetInt32(out var i) ? i : (object)p.Value.GetSingle();
                }
                return _values;
            }
        }

        /// <summary>Forgets the values read so far; the next access reads the file again.</summary>
        internal static void Reload() => _values = null;

        public static int GetInt(string key, int defaultValue) =>
            Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static float GetFloat(string key, float defaultValue) =>
            Values.TryGetValue(key, out var v) && (v is float || v is int) ? Convert.ToSingle(v) : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static string GetString(string key, string defaultValue) =>
            Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void DeleteKey(string key) => Values.Remove(key);

        /// <summary>
        /// Values reach the file only through Save here, while Unity also writes them when the
        /// application quits.
        /// </summary>
        public static void Save()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(Motor.PrefsPath));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Motor.PrefsPath, JsonSerializer.Serialize(Values));
        }
    }

    public static class Time
    {
        /// <summary>
        /// Both read the frame clock, which moves only when Motor.Frame advances it. In Unity,
        /// realtimeSinceStartup follows real elapsed time, however long a frame takes.
        /// </summary>
        public static float realtimeSinceStartup => (float)Motor.Clock;
        public static float unscaledTime => (float)Motor.Clock;
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }

        /// <summary>Recorded, not launched; the host prints it.</summary>
        public static void OpenURL(string url) => Motor.OpenedUrls.Add(url);
    }

    public static class Screen
    {
        public static bool fullScreen { get; set; }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("Warnung: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Fehler: " + message);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        KeypadEnter = 271,
    }
}
