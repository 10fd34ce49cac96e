// Stand-in for Unity's value types, static services and assets (UnityEngine): time, input,
// application, logging, PlayerPrefs, Resources and blank assets. Only the members the scripts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color blue => new Color(0, 0, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
        /// <summary>
        /// This conversion truncates each channel without clamping, so a channel of 0.999 becomes
        /// 254 and one outside 0..1 wraps around; Unity clamps each channel to 0..1 and rounds,
        /// giving 255 for 0.999.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        /// <summary>
        /// The upper bound can never be returned here, since NextDouble is below 1, while Unity's
        /// float Range includes max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => UnityStandIn.Engine.FrameTime;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    }

    /// <summary>Input for one frame, fed by the host.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static string inputString { get; private set; } = "";
        public static Vector3 mousePosition { get; set; }
        public static bool mouseButton;
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool anyKeyDown => down.Count > 0 || inputString != "" || mouseButton;
        /// <summary>
        /// Here this is the same as anyKeyDown, so it is true only for keys, text or the mouse fed
        /// for the current frame; Unity's anyKey stays true while any key or button is held.
        /// </summary>
        public static bool anyKey => anyKeyDown;
        /// <summary>
        /// Only button 0 is modelled; buttons 1 and 2 always read as not held, unlike Unity, which
        /// reports each of them.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseButton;

        /// <summary>Presses keys and types characters for the next frame.</summary>
        public static void Feed(IEnumerable<KeyCode> keys, string typed = "")
        {
            foreach (KeyCode k in keys) down.Add(k);
            inputString += typed;
        }
        internal static void Clear() { down.Clear(); inputString = ""; mouseButton = false; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => UnityStandIn.Engine.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => UnityStandIn.Engine.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => UnityStandIn.Engine.Log(message?.ToString(), LogType.Error);
    }

    public static class Application
    {
        /// <summary>The environment variable that names the persistent data folder (tests use a temporary one).</summary>
        public const string DataPathVariable = "UNITY_STANDIN_DATA";
        public static string version => "1.0.0";
        /// <summary>
        /// Always true here, so any script branch meant for an editor run is the one taken.
        /// </summary>
        public static bool isEditor => true;
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable(DataPathVariable);
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wordclient");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static event Action Quitting;
        public static void Quit() { Debug.Log("Application.Quit"); Quitting?.Invoke(); }
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
        public static void LoadLevel(string name) => UnityStandIn.Engine.RequestScene(name);
    }

    public static class PlayerPrefs
    {
        static string File => Path.Combine(Application.persistentDataPath, "playerprefs.txt");
        static Dictionary<string, string> Read() =>
            System.IO.File.Exists(File)
                ? System.IO.File.ReadAllLines(File).Select(l => l.Split('\t')).Where(p => p.Length == 2)
                    .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]))
                : new Dictionary<string, string>();
        static void Write(Dictionary<string, string> d) =>
            System.IO.File.WriteAllLines(File, d.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
        public static string GetString(string key, string defaultValue = "") => Read().TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) { var d = Read(); d[key] = value; Write(d); }
        public static bool HasKey(string key) => Read().ContainsKey(key);
        public static void DeleteAll() => Write(new Dictionary<string, string>());
    }

    public struct Resolution { public int width, height; }
    public static class Screen
    {
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Resolution currentResolution => new Resolution { width = 1280, height = 720 };
        /// <summary>
        /// This does nothing, and currentResolution stays at 1280 by 720.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// This gives the machine's name, not an identifier derived from the device hardware as
        /// Unity's does.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    /// <summary>Loads prefabs from the host's table; any other path gives a blank placeholder asset.</summary>
    public static class Resources
    {
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        static readonly Dictionary<(string, Type), Object> placeholders = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type type)
        {
            if (Prefabs.TryGetValue(path, out GameObject prefab))
                return type.IsAssignableFrom(typeof(GameObject)) ? prefab : prefab.GetComponent(type);
            if (type == typeof(Object) || type.IsAbstract) type = typeof(Texture2D);
            if (!placeholders.TryGetValue((path, type), out Object o))
            {
                o = type == typeof(Texture2D) ? new Texture2D(1, 1) : type == typeof(Sprite) ? Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero)
                    : (Object)Activator.CreateInstance(type, true);
                o.name = path;
                placeholders[(path, type)] = o;
            }
            return o;
        }
        internal static void Clear() => placeholders.Clear();
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width, height;
        internal Color32[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect, name = texture?.name };
    }

    public class AudioClip : Object
    {
        public float length;
    }

    /// <summary>Plays nothing: Play only marks the source as playing its clip.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool isPlaying { get; private set; }
        public int playCount;
        /// <summary>
        /// isPlaying stays true until Stop is called, since no clip ever ends here; in Unity it
        /// turns false when the clip finishes.
        /// </summary>
        public void Play() { isPlaying = clip != null; playCount++; }
        public void Stop() => isPlaying = false;
    }

    public class RuntimeAnimatorController : Object { }
    public struct AnimatorStateInfo { }

    /// <summary>Plays nothing: Play records the state asked for.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public string state;
        public void Play(string stateName) => state = stateName;
    }
}
