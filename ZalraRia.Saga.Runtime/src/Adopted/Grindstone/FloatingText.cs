using TMPro;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>A short text shown in the world at a point, such as a callout above a player.</summary>
public static class FloatingText
{
  private const float Lifetime = 1.5f;

  public static void Show(Vector3 position, string text)
  {
    var root = new GameObject("Saga_floating_text");
    root.transform.position = position;
    var label = root.AddComponent<TextMeshPro>();
    label.text = text;
    label.alignment = TextAlignmentOptions.Center;
    Object.Destroy(root, Lifetime);
  }
}
