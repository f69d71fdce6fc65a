using System;
using System.Linq;

namespace ZalraRia.Saga.Config
{
    /// <summary>Who decides a setting: each player, the server, or the server's cheat rules.</summary>
    public enum SettingScope
    {
        Local,
        ServerAuthoritative,
        Cheat
    }

    /// <summary>The value bundle a preset selector chooses; Custom keeps each member as it is.</summary>
    public enum SagaPreset
    {
        CyriBexDefault,
        Vanilla,
        Relaxed,
        Custom
    }

    public enum SkillGainNotices
    {
        Off,
        SagaSkills,
        All
    }

    /// <summary>How a cheat's stored value becomes the value the game reads.</summary>
    public static class SagaCheats
    {
        /// <summary>While the server locks cheats, a cheat reads its safe value.</summary>
        public static T Effective<T>(SagaSetting<T> setting, bool locked, T value) =>
            locked ? setting.Safe : value;

        /// <summary>The forced mastery level, or null while the override is off or locked.</summary>
        public static int? MasteryOverride(bool locked, bool enabled, int level) =>
            !locked && enabled ? level : (int?)null;
    }

    public static class NameList
    {
        /// <summary>A comma list with each name trimmed and empty names dropped: " a,, b " gives "a, b".</summary>
        public static string Normalize(string value) =>
            string.Join(", ", (value ?? "").Split(',').Select(name => name.Trim()).Where(name => name.Length > 0));
    }
}
