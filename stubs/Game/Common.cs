// Stand-in for the game's classes StringExtensionMethods, Utils, Localization, Game, EffectList,
// ZSyncAnimation, VisEquipment, ZInput and ZoneSystem, written for Saga.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// The string hash that stays the same across runs (the one Saga's SkillHash describes): two
    /// unchecked <c>h = ((h &lt;&lt; 5) + h) ^ c</c> hashes over the even and odd chars, combined as
    /// <c>h1 + h2 * 1566083941</c>.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// <summary>The name of the prefab an object was made from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

/// <summary>Replaces <c>$key</c> tokens with their translations; a token without one stays as written.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

public class Game : MonoBehaviour
{
    /// <summary>The world's carry weight rate (1 is the normal world).</summary>
    public static float m_carryWeightRate = 1f;
}

/// <summary>The effects played at a point; nothing renders here, so none are made.</summary>
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
        => new GameObject[0];
}

/// <summary>Passes animation triggers to the object's animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) => GetComponent<Animator>()?.SetTrigger(name);
}

/// <summary>The hash of the item shown in the character's left hand.</summary>
public class VisEquipment : MonoBehaviour
{
    public int m_currentLeftItemHash;

    public void SetLeftItem(string name) => m_currentLeftItemHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
}

/// <summary>Input through the engine's keys and axes; gamepad and touch state is set by the host.</summary>
public static class ZInput
{
    public static bool s_gamepadActive;
    public static bool s_touchActive;
    /// <summary>Buttons held this frame, by name; the host sets them.</summary>
    public static readonly HashSet<string> s_buttons = new HashSet<string>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    /// <summary>Clears the button so it reads as not pressed for the rest of the frame.</summary>
    public static void ResetButtonStatus(string name) => s_buttons.Remove(name);
    public static float GetJoyRightStickX() => Input.GetAxisRaw("JoyRightStickX");
    /// <summary>Grows downward, the opposite of the engine's axis (which grows upward).</summary>
    public static float GetJoyRightStickY() => -Input.GetAxisRaw("JoyRightStickY");
    public static bool IsExclusiveGamepadActive() => s_gamepadActive && !s_touchActive;
    public static bool IsTouchActive() => s_touchActive;
}

/// <summary>The world's global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}
