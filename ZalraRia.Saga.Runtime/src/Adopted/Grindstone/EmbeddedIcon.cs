using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>An icon shipped inside this assembly as the resource "Saga.&lt;name&gt;.png".</summary>
public static class EmbeddedIcon
{
  /// <summary>The icon as a sprite over the whole image, or null when no such resource is embedded.</summary>
  public static Sprite Load(string name)
  {
    using var stream = typeof(EmbeddedIcon).Assembly.GetManifestResourceStream("Saga." + name + ".png");
    if (stream == null)
      return null;

    var bytes = new byte[stream.Length];
    stream.ReadExactly(bytes);
    var texture = new Texture2D(2, 2);
    texture.LoadImage(bytes);
    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
  }
}
