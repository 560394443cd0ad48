// Stand-in of Unity's asset types (Resources, ScriptableObject, Sprite, Texture2D, AudioClip) for running the game's scripts outside Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Loads from EngineHost.ResourcesPath: a Sprite or Texture2D from &lt;path&gt;.png (size read
    /// from the PNG header), an AudioClip from &lt;path&gt;.wav, a ScriptableObject from &lt;path&gt;.json
    /// (through JsonUtility). A missing file gives null. Loaded objects are cached per path and type.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_cache.TryGetValue((path, systemTypeInstance), out Object cached) && cached != null) return cached;
            Object loaded = LoadFile(Path.Combine(EngineHost.ResourcesPath, path), systemTypeInstance);
            if (loaded == null) return null;
            loaded.name = Path.GetFileName(path);
            loaded.ResourcePath = path;
            _cache[(path, systemTypeInstance)] = loaded;
            return loaded;
        }

        /// <summary>Every asset of type T under the folder (and its subfolders), sorted by path; empty when there is none.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string root = EngineHost.ResourcesPath;
            string folder = Path.Combine(root, path ?? string.Empty);
            string extension = Extension(typeof(T));
            if (extension == null || !Directory.Exists(folder)) return Array.Empty<T>();
            return Directory.GetFiles(folder, "*" + extension, SearchOption.AllDirectories)
                .OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => Path.GetRelativePath(root, file))
                .Select(relative => Load<T>(relative.Substring(0, relative.Length - extension.Length).Replace(Path.DirectorySeparatorChar, '/')))
                .Where(asset => asset != null)
                .ToArray();
        }

        /// <summary>For JsonUtility: the asset at path, else a blank one of that name (Sprite, Texture2D, AudioClip); "" gives null.</summary>
        internal static Object LoadReference(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            Object asset = Load(path, type);
            if (asset != null) return asset;
            if (type == typeof(Sprite)) asset = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, true), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
            else if (type == typeof(Texture2D)) asset = new Texture2D(1, 1, TextureFormat.RGBA32, true);
            else if (type == typeof(AudioClip)) asset = new AudioClip();
            else return null;
            asset.name = Path.GetFileName(path);
            asset.ResourcePath = path;
            return asset;
        }

        internal static void Forget() => _cache.Clear();

        private static string Extension(Type type)
        {
            if (type == typeof(Sprite) || type == typeof(Texture2D)) return ".png";
            if (type == typeof(AudioClip)) return ".wav";
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ".json";
            return null;
        }

        private static Object LoadFile(string pathWithoutExtension, Type type)
        {
            string extension = Extension(type);
            string file = pathWithoutExtension + extension;
            if (extension == null || !File.Exists(file)) return null;
            if (type == typeof(AudioClip)) return new AudioClip();
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject asset = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), asset);
                return asset;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!texture.LoadImage(File.ReadAllBytes(file))) return null;
            if (type == typeof(Texture2D)) return texture;
            texture.name = Path.GetFileNameWithoutExtension(file);
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    /// <summary>A texture of known size; no pixels are kept, nothing is decoded or drawn.</summary>
    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Accepts a PNG and takes its width and height from the header; other data gives false.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
        }

        public void Apply()
        {
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        /// <summary>Keeps the texture and rect; pivot, pixels per unit and border matter to drawing only.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    /// <summary>A silent clip: only its name is known.</summary>
    public sealed class AudioClip : Object
    {
    }
}
