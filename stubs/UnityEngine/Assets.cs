// Stand-in for Unity's assets: AssetBundle (a zip archive), AssetBundleRequest, TextAsset,
// AudioClip, Texture2D (size from the PNG header), Sprite, Font and U2D.SpriteAtlas.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine.U2D;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();

        internal static AssetBundle FromZip(byte[] zip, string name)
        {
            if (zip == null) return null;
            var bundle = new AssetBundle { name = name ?? "" };
            try
            {
                using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
                foreach (var e in archive.Entries)
                {
                    if (e.FullName.EndsWith("/")) continue;
                    using var s = e.Open();
                    var m = new MemoryStream();
                    s.CopyTo(m);
                    bundle.entries.Add(new KeyValuePair<string, byte[]>(e.FullName.Replace('\\', '/'), m.ToArray()));
                }
            }
            catch (InvalidDataException) { return null; }
            return bundle;
        }

        public string[] GetAllAssetNames() => entries.Select(e => e.Key.ToLowerInvariant()).ToArray();

        // The entry whose file name matches, with or without its extension (case-insensitive);
        // for a SpriteAtlas, the folder of that name.
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            Object asset = null;
            if (typeof(T) == typeof(SpriteAtlas))
            {
                var sprites = FolderSprites(name);
                if (sprites.Length > 0) asset = new SpriteAtlas(sprites) { name = name };
            }
            else
            {
                var e = entries.FirstOrDefault(x => Matches(Path.GetFileName(x.Key), name));
                if (e.Value != null) asset = Make(typeof(T), e.Key, e.Value);
            }
            return new AssetBundleRequest(asset, asset == null ? new Object[0] : new[] { asset });
        }

        // Every PNG sprite in the folder of that name, at any depth.
        public AssetBundleRequest LoadAssetWithSubAssetsAsync<T>(string name) where T : Object
        {
            // Only Sprite is handled here, taken as every PNG in a folder of that name; any other
            // type gives no assets at all, whereas Unity returns the named asset together with its
            // sub-assets.
            Object[] all = typeof(T) == typeof(Sprite) ? FolderSprites(name) : new Object[0];
            return new AssetBundleRequest(all.FirstOrDefault(), all);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The argument is ignored: only the entries are dropped. Unity, given true, also
            // destroys the assets already loaded from the bundle.
            entries.Clear();
            destroyed = true;
        }

        static bool Matches(string file, string name) =>
            string.Equals(file, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase);

        Sprite[] FolderSprites(string folder) => entries
            .Where(e => e.Key.Split('/').Reverse().Skip(1).Any(d => string.Equals(d, folder, StringComparison.OrdinalIgnoreCase)))
            .Select(e => Make(typeof(Sprite), e.Key, e.Value) as Sprite)
            .Where(s => s != null).ToArray();

        static Object Make(Type type, string path, byte[] data)
        {
            string n = Path.GetFileNameWithoutExtension(path);
            if (type == typeof(TextAsset)) return new TextAsset(data) { name = n };
            if (type == typeof(AudioClip)) return new AudioClip(n, data);
            // Only the name is kept and the font file's bytes are dropped, where Unity would load
            // the font itself.
            if (type == typeof(Font)) return new Font(n);
            if (type == typeof(Texture2D)) return Texture2D.FromPng(data, n);
            if (type == typeof(Sprite))
            {
                var t = Texture2D.FromPng(data, n);
                if (t == null) return null;
                var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100);
                s.name = n;
                return s;
            }
            // Types not listed above, such as GameObject, give null here, though Unity loads any
            // asset type a bundle holds.
            return null;
        }
    }

    // Already done when returned.
    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; }
        public Object[] allAssets { get; }
        internal AssetBundleRequest(Object asset, Object[] all) { this.asset = asset; allAssets = all; Finish(); }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(byte[] bytes) { data = bytes ?? new byte[0]; }
        public string text => Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
    }

    // Holds the file's bytes; nothing is decoded, so length is 0.
    public class AudioClip : Object
    {
        public AudioClip(string name, byte[] bytes = null) { this.name = name; this.bytes = bytes ?? new byte[0]; }
        public byte[] bytes { get; }
        public float length => 0f;
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }

        // Width and height from the IHDR chunk; null when the bytes are not a PNG.
        internal static Texture2D FromPng(byte[] d, string name)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d == null || d.Length < 24 || !d.Take(8).SequenceEqual(sig)) return null;
            int Read(int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
            return new Texture2D(Read(16), Read(20)) { name = name };
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        readonly Sprite[] sprites;
        public SpriteAtlas(params Sprite[] sprites) { this.sprites = sprites ?? new Sprite[0]; }
        public int spriteCount => sprites.Length;

        // Matches the sprite name with or without an extension (case-insensitive).
        public Sprite GetSprite(string name) => sprites.FirstOrDefault(s =>
            string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.name, Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
    }
}
