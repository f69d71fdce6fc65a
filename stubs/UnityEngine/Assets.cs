// Stand-in for Unity's Texture2D, Sprite, Animator and Application,
// written for Saga; not the real library. Nothing renders or animates: they keep their data and state.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Reads the size from a PNG header. Returns false for data that is no PNG or JPG.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            bool png = data.Length >= 24 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            if (png)
            {
                width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
                height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            }
            return true;
        }
    }

    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>Keeps the texture it is cut from; nothing draws it.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.Tight, default);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => texture == null ? null : new Sprite { texture = texture };
    }

    /// <summary>Keeps the triggers set on it; nothing plays.</summary>
    public class Animator : Behaviour
    {
        readonly HashSet<string> triggers = new HashSet<string>();

        public void SetTrigger(string name) => triggers.Add(name);
        /// <summary>Nothing here sets a bool parameter, so every one reads as unset.</summary>
        public bool GetBool(int id) => false;
        public static int StringToHash(string name) => name.GetHashCode();
    }

    public static class Application
    {
        /// <summary>True (no window) until the host says otherwise.</summary>
        public static bool isBatchMode { get; set; } = true;
    }
}
