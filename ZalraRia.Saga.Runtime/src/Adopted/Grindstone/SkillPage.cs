using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;

namespace Saga.Core.Ui.Journal;

/// <summary>
/// One skill's page in the skill book while a writer fills it: the about text, the lines in
/// order, and the perks that unlock at a level.
/// </summary>
public sealed class SkillPage
{
    public SkillPage(Player player, Skills.SkillType type, string about)
    {
        Player = player;
        Type = type;
        About = about;
        // The page reads the effective level, so modifiers count as they do in play.
        Level = CyribexSkills.EffectiveLevel(player, type);
    }

    public Player Player { get; }
    public Skills.SkillType Type { get; }
    public float Level { get; }
    public string About { get; set; }
    public List<PageEntry> Entries { get; } = new List<PageEntry>();
    public List<PagePerk> Perks { get; } = new List<PagePerk>();

    public void Heading(string text)
    {
        Entries.Add(new PageEntry(text, true, "", ""));
    }

    /// <summary>A line; the term and tip make its tooltip.</summary>
    public void Line(string text, string term = "", string tip = "")
    {
        Entries.Add(new PageEntry(text, false, term, tip));
    }

    public void Perk(string name, int level, string tip = "")
    {
        Perks.Add(new PagePerk(name, level, tip));
    }
}

public sealed class PageEntry
{
    public PageEntry(string text, bool isHeading, string term, string tip)
    {
        Text = text;
        IsHeading = isHeading;
        Term = term;
        Tip = tip;
    }

    public string Text { get; }
    public bool IsHeading { get; }
    public string Term { get; }
    public string Tip { get; }
}

/// <summary>A perk of a page and the level that unlocks it.</summary>
public sealed class PagePerk
{
    public PagePerk(string name, int level, string tip)
    {
        Name = name;
        Level = level;
        Tip = tip;
    }

    public string Name { get; }
    public int Level { get; }
    public string Tip { get; }
}
