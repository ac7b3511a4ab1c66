/*
 * Stand-in for the engine's runtime services: Debug (to the console), Time (advanced by the
 * frame loop), Application, Cursor, Screen, Random, PlayerPrefs (kept in a file between runs)
 * and Resources (UXML and style sheets from folders, plus objects the player registers).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Writes to standard error with a plain text prefix for each level, unlike Unity, which sends
    /// messages to its own console and log file.
    /// </summary>
    public static class Debug
    {
        static void Write(string level, object message) => Console.Error.WriteLine(level + message);
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)(DateTime.UtcNow - Start).TotalSeconds;
        public static int frameCount { get; private set; }
        static readonly DateTime Start = DateTime.UtcNow;

        /// <summary>
        /// Both clocks move by the same delta here, since this stub has no timeScale; in Unity,
        /// time and deltaTime follow Time.timeScale while the unscaled values do not.
        /// </summary>
        internal static void Advance(float delta)
        {
            deltaTime = unscaledDeltaTime = delta;
            time += delta;
            unscaledTime += delta;
            frameCount++;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode", StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fixed answers in this stub, whatever the host system is; Unity reports the real editor
        /// state and the platform it actually runs on.
        /// </summary>
        public static bool isEditor => false;
        public static bool isFocused { get; internal set; } = true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Casino_Data");
        public static string persistentDataPath { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "casino");
        public static bool isQuitting { get; internal set; }
        /// <summary>Asked before quitting; a handler that answers false holds the quit until Quit is called again.</summary>
        public static event Func<bool> wantsToQuit;
        /// <summary>
        /// Here Quit only sets isQuitting once every handler agrees; Unity goes on to shut the
        /// player down.
        /// </summary>
        public static void Quit()
        {
            foreach (Func<bool> ask in wantsToQuit?.GetInvocationList() ?? Array.Empty<Delegate>())
                if (!ask()) return;
            isQuitting = true;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Random
    {
        static readonly System.Random source = new();
        public static float value => (float)source.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : source.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)source.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>Kept in a file; several processes may share it, so Save merges only this one's changes.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static readonly Dictionary<string, string> changes = new();
        /// <summary>The file the preferences live in; the player may point it elsewhere.</summary>
        public static string FilePath { get; set; } = Path.Combine(Application.persistentDataPath, "prefs.txt");

        static Dictionary<string, string> Read()
        {
            var read = new Dictionary<string, string>();
            if (File.Exists(FilePath))
                foreach (var line in File.ReadAllLines(FilePath))
                    if (line.IndexOf('\t') is var tab and > 0)
                        read[Uri.UnescapeDataString(line[..tab])] = Uri.UnescapeDataString(line[(tab + 1)..]);
            return read;
        }

        static Dictionary<string, string> Values => values ??= Read();

        /// <summary>
        /// Every set or delete writes the file at once through Save, whereas Unity keeps changes in
        /// memory until Save is called or the player quits.
        /// </summary>
        static void Change(string key, string value)
        {
            if (value == null) Values.Remove(key); else Values[key] = value;
            changes[key] = value;
            Save();
        }

        public static void DeleteKey(string key) => Change(key, null);
        public static void SetString(string key, string value) => Change(key, value ?? "");
        public static void SetInt(string key, int value) => SetString(key, value.ToString());
        public static void SetFloat(string key, float value) => SetString(key, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => int.TryParse(GetString(key, null), out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) =>
            float.TryParse(GetString(key, null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;

        public static void Save()
        {
            if (changes.Count == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var merged = Read();
            foreach (var (key, value) in changes)
                if (value == null) merged.Remove(key); else merged[key] = value;
            changes.Clear();
            File.WriteAllLines(FilePath, merged.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
        }

        /// <summary>Forgets what was read, so the next read loads the file again.</summary>
        public static void Reload() => values = null;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> registered = new();

        /// <summary>Folders searched for resource files, in order.</summary>
        public static List<string> Folders { get; } = new();

        /// <summary>The player registers objects it built (e.g. CasinoLook) under a path.</summary>
        public static void Register(string path, Object asset) => registered[path] = asset;

        /// <summary>Forgets the registered assets, as the player's end unloads them (they then compare equal to null).</summary>
        internal static void UnloadRegistered()
        {
            foreach (var asset in registered.Values) asset.destroyed = true;
            registered.Clear();
        }

        public static T Load<T>(string path) where T : Object
        {
            if (registered.TryGetValue(path, out var asset)) return asset as T;
            // A file becomes an asset through the type's own FromFile (UXML, USS/TSS).
            var load = typeof(T).GetMethod("FromFile", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, new[] { typeof(string) });
            if (load == null) return null;
            foreach (var folder in Folders)
            {
                var dir = Path.GetDirectoryName(Path.Combine(folder, path));
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
                if (file != null) return (T)load.Invoke(null, new object[] { file });
            }
            return null;
        }
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
    }
}
