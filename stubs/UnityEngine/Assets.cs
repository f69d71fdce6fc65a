// Stand-in for Unity's Texture2D, Sprite, Animator and Application,
// written for Saga; not the real library. Nothing renders or animates: they keep their data and state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        /// <summary>The encoded image last loaded (PNG/JPG bytes as given).</summary>
        internal byte[] encoded;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Keeps the bytes; reads the size from a PNG header. Returns false for data that is no PNG or JPG.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            bool png = data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            encoded = (byte[])data.Clone();
            if (png)
            {
                width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
                height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            }
            return true;
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, default);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // Unity takes the pivot as a fraction of the rect and keeps it in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), border = border };
        }
    }

    /// <summary>Keeps the parameters set on it; nothing plays.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        readonly HashSet<string> triggers = new HashSet<string>();

        public void SetTrigger(string name) => triggers.Add(name);
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetBool(int id, bool value) => SetBool(NameOf(id), value);
        public bool GetBool(int id) => GetBool(NameOf(id));
        public static int StringToHash(string name) => name.GetHashCode();

        // A parameter set by name is found by its hash too.
        string NameOf(int id)
        {
            foreach (string name in parameters.Keys) if (StringToHash(name) == id) return name;
            return "#" + id;
        }
    }

    public static class Application
    {
        /// <summary>True (no window) until the host says otherwise.</summary>
        public static bool isBatchMode { get; set; } = true;
    }
}
