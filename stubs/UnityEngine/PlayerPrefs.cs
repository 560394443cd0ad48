// Stand-in of Unity's PlayerPrefs for running the game's scripts outside Unity.
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Key/value settings kept in &lt;persistentDataPath&gt;/playerprefs.json as
    /// {"int":{...},"float":{...},"string":{...}}, loaded on first use and rewritten on every change.
    /// </summary>
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> @int { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> @float { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> @string { get; set; } = new Dictionary<string, string>();
        }

        private static Store _store;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Store Loaded
        {
            get
            {
                if (_store != null) return _store;
                _store = new Store();
                if (File.Exists(FilePath))
                {
                    try
                    {
                        _store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store();
                    }
                    catch (JsonException exception)
                    {
                        Debug.LogWarning("PlayerPrefs: ignoring unreadable " + FilePath + ": " + exception.Message);
                    }
                }

                return _store;
            }
        }

        /// <summary>Drops the loaded copy, so the next call reads the file again.</summary>
        internal static void Forget() => _store = null;

        public static int GetInt(string key, int defaultValue = 0) => Loaded.@int.TryGetValue(key, out int value) ? value : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Loaded.@float.TryGetValue(key, out float value) ? value : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Loaded.@string.TryGetValue(key, out string value) ? value : defaultValue;

        public static bool HasKey(string key) => Loaded.@int.ContainsKey(key) || Loaded.@float.ContainsKey(key) || Loaded.@string.ContainsKey(key);

        /// <summary>
        /// Each setter first clears the key from all three tables, so a key holds one type at a
        /// time. It then rewrites the whole file at once, whereas Unity keeps changes in memory
        /// until Save is called or the application quits.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            RemoveKey(key);
            Loaded.@int[key] = value;
            Save();
        }

        public static void SetFloat(string key, float value)
        {
            RemoveKey(key);
            Loaded.@float[key] = value;
            Save();
        }

        public static void SetString(string key, string value)
        {
            RemoveKey(key);
            Loaded.@string[key] = value ?? string.Empty;
            Save();
        }

        public static void DeleteKey(string key)
        {
            RemoveKey(key);
            Save();
        }

        private static void RemoveKey(string key)
        {
            Loaded.@int.Remove(key);
            Loaded.@float.Remove(key);
            Loaded.@string.Remove(key);
        }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Loaded, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
    }
}
