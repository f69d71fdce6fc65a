/*
 * Holds an immutable pair of ordered boss lists, attuned and set aside, that is parsed from and
 * written back to comma-separated name text. Limit merges the two lists into one oldest-to-newest
 * history and keeps the newest entries attuned. Preview and Use both apply Limit first, so a
 * preview matches what Use will then return. ReadLimited caches its last parse in a static memo
 * keyed on both texts and the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Saga.Powers
{
    public readonly struct AttunePreview
    {
        public AttunePreview(AttuneKind kind, Boss? replaced)
        { Kind = kind; Replaced = replaced; }
        public AttuneKind Kind { get; }
        public Boss? Replaced { get; }
    }

    /// <summary>Local character state. The two texts mirror `saga.powers.attuned/.aside` exactly.</summary>
    public sealed class Attunement
    {
        public const string AttunedKey = "saga.powers.attuned";
        public const string AsideKey = "saga.powers.aside";
        /// <summary>
        /// Snapshot of the inputs and result of the latest ReadLimited call, replaced as a whole
        /// object on each miss.
        /// </summary>
        private sealed class ReadMemo
        {
            internal readonly string Attuned;
            internal readonly string Aside;
            internal readonly int Limit;
            internal readonly Attunement State;

            internal ReadMemo(string attuned, string aside, int limit, Attunement state)
            { Attuned = attuned; Aside = aside; Limit = limit; State = state; }
        }
        private static ReadMemo lastRead;
        public static Attunement Empty { get; } = new Attunement(Array.Empty<Boss>(), Array.Empty<Boss>());

        private Attunement(IReadOnlyList<Boss> attuned, IReadOnlyList<Boss> aside)
        { Attuned = attuned; Aside = aside; }

        public IReadOnlyList<Boss> Attuned { get; }
        public IReadOnlyList<Boss> Aside { get; }

        /// <summary>
        /// Range 1..8, so a limit of 0 acts as 1 and 12 acts as 8.
        /// </summary>
        private static int Clamp(int limit) => Math.Min(8, Math.Max(1, limit));

        /// <summary>Keep only the newest `limit` stones, preserving unused stones as reserve when it rises.</summary>
        public Attunement Limit(int limit)
        {
            // Aside comes first, so reserve stones count as older than attuned ones. With aside
            // [A], attuned [B,C] and limit 2, attuned stays [B,C] and aside [A]; with limit 3,
            // attuned becomes [A,B,C] and aside empties. No stone is dropped, only moved.
            var history = Aside.Concat(Attuned).ToList();
            // Capping at the history size keeps the Skip and Take offsets from going negative when
            // there are fewer stones than the limit.
            int allowed = Math.Min(history.Count, Clamp(limit));
            return new Attunement(history.Skip(history.Count - allowed).ToList(),
                history.Take(history.Count - allowed).ToList());
        }

        public AttunePreview Preview(Boss stone, int limit)
        {
            var current = Limit(limit);
            // Choosing a stone that is already attuned toggles it off.
            if (current.Attuned.Contains(stone))
                return new AttunePreview(AttuneKind.Release, null);
            if (current.Attuned.Count < Clamp(limit))
                return new AttunePreview(AttuneKind.Attune, null);
            // The list is full, so the oldest attuned stone at index 0 is the one displaced.
            return new AttunePreview(AttuneKind.Replace, current.Attuned[0]);
        }

        public Attunement Use(Boss stone, int limit)
        {
            // The returned state always has an empty aside list, so any reserve is dropped once a
            // stone is used.
            var current = Limit(limit).Attuned.ToList();
            if (current.Remove(stone))
                return new Attunement(current, Array.Empty<Boss>());
            // Removing index 0 evicts the oldest stone to make room.
            if (current.Count >= Clamp(limit))
                current.RemoveAt(0);
            // The new stone is appended last, which keeps the newest-last order that Limit relies
            // on.
            current.Add(stone);
            return new Attunement(current, Array.Empty<Boss>());
        }

        public string AttunedText => Write(Attuned);
        public string AsideText => Write(Aside);
        /// <summary>
        /// Writes the same catalog names that Parse requires, so the text parses back to the same
        /// lists.
        /// </summary>
        private static string Write(IEnumerable<Boss> bosses) => string.Join(",", bosses.Select(PowerCatalog.Name));

        /// <summary>Effect lookup can happen many times per frame; only a changed setting/state rebuilds it.</summary>
        public static Attunement ReadLimited(string attuned, string aside, int limit)
        {
            var memo = lastRead;
            // The memo is read once into a local, so every check and the returned state come from
            // one snapshot. A hit needs the same limit and ordinal-equal texts.
            if (memo != null && memo.Limit == limit && string.Equals(memo.Attuned, attuned, StringComparison.Ordinal) &&
                string.Equals(memo.Aside, aside, StringComparison.Ordinal))
                return memo.State;
            var state = Read(attuned, aside).Limit(limit);
            lastRead = new ReadMemo(attuned, aside, limit, state);
            return state;
        }

        /// <summary>Unknown, duplicate, and noncanonical tokens are ignored; an invalid list becomes whatever remains.</summary>
        public static Attunement Read(string attuned, string aside)
        {
            var active = Parse(attuned);
            // A stone named in both texts stays only in the attuned list.
            return new Attunement(active, Parse(aside).Where(b => !active.Contains(b)).ToList());
        }

        private static List<Boss> Parse(string text)
        {
            var list = new List<Boss>();
            // Null text is treated as empty. A token is kept only when its trimmed form is exactly
            // the catalog name, and only its first occurrence is used.
            foreach (var token in (text ?? "").Split(','))
                if (PowerCatalog.TryParse(token, out Boss boss) && token.Trim() == PowerCatalog.Name(boss) && !list.Contains(boss))
                    list.Add(boss);
            return list;
        }
    }
}
