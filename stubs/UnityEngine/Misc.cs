// Stand-in for Unity's Application, Screen, SystemInfo, PlayerPrefs, Caching, JsonUtility,
// Camera, renderers, ParticleSystem, Animator and the Android bridge types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android }

    public static class Application
    {
        static string data, persistent, made;

        /// <summary>
        /// Always WindowsEditor in this stub, whatever the host system is, unlike Unity, which
        /// reports the platform the player actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsEditor;
        public static bool runInBackground { get; set; }

        // Absolute, '/'-separated; from UNITY_DATA_PATH or <cwd>/Player/Assets.
        public static string dataPath
        {
            get => data ??= Full(Environment.GetEnvironmentVariable("UNITY_DATA_PATH") ?? "Player/Assets");
            set => data = Full(value);
        }

        // From UNITY_PERSISTENT_DATA_PATH or <cwd>/Player/Persistent; created when first used.
        public static string persistentDataPath
        {
            get
            {
                persistent ??= Full(Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") ?? "Player/Persistent");
                if (made != persistent) { Directory.CreateDirectory(persistent); made = persistent; }
                return persistent;
            }
            set => persistent = Full(value);
        }

        static string Full(string p) => Path.GetFullPath(p).Replace('\\', '/').TrimEnd('/');
    }

    public static class Screen
    {
        /// <summary>
        /// These start at 1920 by 1080 and change only when code sets them, unlike Unity, where
        /// width and height are read-only and report the real screen or window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; }
    }

    public static class SystemInfo
    {
        static string device;

        // A SHA-1 of /etc/machine-id (or the host name): stable for the machine.
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (device != null) return device;
                string seed = "";
                try { seed = File.ReadAllText("/etc/machine-id").Trim(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                if (seed == "") seed = Environment.MachineName;
                return device = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
            }
        }
    }

    // Kept in persistentDataPath/PlayerPrefs.json, written on each change.
    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, string> strings = new Dictionary<string, string>();
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
        }

        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        static Store store;
        static string loadedFrom;

        static string FilePath => Application.persistentDataPath + "/PlayerPrefs.json";

        static Store S
        {
            get
            {
                string path = FilePath;
                if (path != loadedFrom)
                {
                    loadedFrom = path;
                    store = File.Exists(path) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path), options) : new Store();
                }
                return store;
            }
        }

        internal static void Reload() => loadedFrom = null;
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(S, options));

        public static bool HasKey(string key) => S.strings.ContainsKey(key) || S.ints.ContainsKey(key) || S.floats.ContainsKey(key);
        public static string GetString(string key, string defaultValue = "") => S.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => S.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => S.floats.TryGetValue(key, out var v) ? v : defaultValue;
        /// <summary>
        /// Every setter writes the whole file at once, unlike Unity, which keeps changes in memory
        /// until Save is called or the application quits.
        /// </summary>
        public static void SetString(string key, string value) { Remove(key); S.strings[key] = value; Save(); }
        public static void SetInt(string key, int value) { Remove(key); S.ints[key] = value; Save(); }
        public static void SetFloat(string key, float value) { Remove(key); S.floats[key] = value; Save(); }
        public static void DeleteKey(string key) { Remove(key); Save(); }
        public static void DeleteAll() { store = new Store(); loadedFrom = FilePath; Save(); }

        static void Remove(string key) { S.strings.Remove(key); S.ints.Remove(key); S.floats.Remove(key); }
    }

    // Asset bundles are never cached.
    public static class Caching
    {
        public static bool ready => true;
        public static bool ClearCache() => true;
    }

    // Public fields only, handed to System.Text.Json; objects without a parameterless
    // constructor are created without running a constructor.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);

        static JsonSerializerOptions Options(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                {
                    var member = info.Properties[i].AttributeProvider;
                    // Only public fields survive: properties and [NonSerialized] fields are
                    // dropped, and private fields marked [SerializeField] are never written or
                    // read, unlike Unity's JsonUtility, which includes them.
                    if (member is PropertyInfo || (member is FieldInfo f && f.IsDefined(typeof(NonSerializedAttribute)))) info.Properties.RemoveAt(i);
                }
                Type t = info.Type;
                if (!t.IsValueType && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) == null)
                    info.CreateObject = () => RuntimeHelpers.GetUninitializedObject(t);
            });
            return new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = indented,
                TypeInfoResolver = resolver,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
        }

        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, compact);

        // Sets only the public fields named in the JSON.
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            using var doc = JsonDocument.Parse(json);
            Type t = objectToOverwrite.GetType();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var f = t.GetField(p.Name, BindingFlags.Instance | BindingFlags.Public);
                if (f != null) f.SetValue(objectToOverwrite, JsonSerializer.Deserialize(p.Value.GetRawText(), f.FieldType, compact));
            }
        }
    }

    public class Camera : Behaviour
    {
        float? aspectSet;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public float aspect { get => aspectSet ?? (float)Screen.width / Screen.height; set => aspectSet = value; }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in Host.components)
                    if (c is Camera cam && !cam.destroyed && cam.enabled && cam.tag == "MainCamera" && cam.gameObject.activeInHierarchy) return cam;
                return null;
            }
        }

        // Orthographic projection without rotation.
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 pos = transform.position;
            return new Vector3(pos.x + (p.x / Screen.width * 2 - 1) * orthographicSize * aspect,
                               pos.y + (p.y / Screen.height * 2 - 1) * orthographicSize, pos.z + p.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play and Stop only flip isPlaying and no particles are emitted; a non-looping system
        /// stays playing until Stop, unlike Unity, where isPlaying turns false once the system
        /// finishes.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        public string lastTrigger { get; private set; }
        public void SetTrigger(string name) => lastTrigger = name;
    }

    // Android bridge: this player is not Android, so these throw.
    public delegate void AndroidJavaRunnable();

    public class AndroidJavaObject
    {
        protected AndroidJavaObject() { }
        protected static Exception NotAndroid() => new NotSupportedException("Android Java bridge is not available in this player.");
        public void Call(string methodName, params object[] args) => throw NotAndroid();
        public T Call<T>(string methodName, params object[] args) => throw NotAndroid();
        public void CallStatic(string methodName, params object[] args) => throw NotAndroid();
        public T GetStatic<T>(string fieldName) => throw NotAndroid();
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) { throw NotAndroid(); }
    }
}
