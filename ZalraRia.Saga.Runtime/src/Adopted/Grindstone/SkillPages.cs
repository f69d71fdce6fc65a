/*
 * Fills the skill book pages for each skill type. Weapon-style pages (bows, crossbows, blocking)
 * hand off to WeaponLines with the page's own about text. Saga skill pages hand off to BookLines
 * with their SagaSkill, and the other movement pages and the crafting page write nothing.
 * BookLines asks SkillBook for the lines at the page's effective level, using settings read fresh
 * on each call, and writes nothing while the skill's module is off. It writes the ordinary lines
 * first, then turns the milestone lines into perks under a single heading at the end.
 */
using Saga.Core.Ui.Journal;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Saga.Config;
using ZalraRia.Saga.Integration;
using ZalraRia.Saga.Progression;
using ZalraRia.Saga.Skills;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

// Bows, crossbows and blocking keep the game's description of the skill as their about text.
public static class RangedPages
{
    /// <summary>
    /// Passing page.About back leaves the about text as it was, while WeaponLines adds the equipped
    /// weapon's heading, damage range and attack cost.
    /// </summary>
    public static void Bows(SkillPage page)      { WeaponLines.Write(page, page.About); }
    public static void Crossbows(SkillPage page) { WeaponLines.Write(page, page.About); }
}

public static class BlockingPage
{
    /// <summary>
    /// A held item whose skill type is the page's gives its name, damage and cost; with none in
    /// either hand only the about text is set.
    /// </summary>
    public static void Write(SkillPage page) { WeaponLines.Write(page, page.About); }
}

/// <summary>
/// Sneak prints its skill book page; the other movement skills have no lines of their own, their
/// module lines come from the modules' Page.
/// </summary>
public static class MovementPages
{
    /// <summary>
    /// Sneak is the only movement page that writes core book lines here.
    /// </summary>
    public static void Sneak(SkillPage page) { BookLines.Write(page, SagaSkill.Sneak); }
    /// <summary>
    /// Empty bodies leave Entries and Perks as the page was created, empty unless other code adds
    /// to them.
    /// </summary>
    public static void Run(SkillPage page)   { }
    public static void Swim(SkillPage page)  { }
    public static void Jump(SkillPage page)  { }
    public static void Dodge(SkillPage page) { }
    public static void Ride(SkillPage page)  { }
}

/// <summary>No lines of its own: the crafting module's lines come from NativeCrafting.Page.</summary>
public static class CraftingPage
{
    public static void Write(SkillPage page) { }
}

/// <summary>
/// Each page passes its own SagaSkill, so the module check and the settings read happen separately
/// for every page written.
/// </summary>
public static class DefensePage     { public static void Write(SkillPage page) { BookLines.Write(page, SagaSkill.Defense); } }
public static class WoodcuttingPage { public static void Write(SkillPage page) { BookLines.Write(page, SagaSkill.WoodCutting); } }
public static class PickaxesPage    { public static void Write(SkillPage page) { BookLines.Write(page, SagaSkill.Pickaxes); } }
public static class FishingPage     { public static void Write(SkillPage page) { BookLines.Write(page, SagaSkill.Fishing); } }
public static class ForagingPage    { public static void Write(SkillPage page) { BookLines.Write(page, SagaSkill.Foraging); } }

/// <summary>
/// The core's skill book page of a Saga skill, read at the page's level with the values the
/// settings hold now. Nothing while the skill's module is off.
/// </summary>
public static class BookLines
{
    /// <summary>
    /// The lines are made into a list once, so the three passes below (ordinary lines, the Any
    /// check and the milestone pass) reuse the same lines instead of asking SkillBook again.
    /// </summary>
    public static void Write(SkillPage page, SagaSkill skill)
    {
        // When the module is off this returns before anything is written, so the page keeps only
        // its about text.
        if (!NativeSaga.Active(SagaModules.Id(SagaSkills.Get(skill).Module)))
            return;

        // NativeBook writes the sneak speed line itself, while Saga's sneak speed is active.
        IReadOnlyList<PageLine> lines = SkillBook.Page(skill, page.Level, Values()).Where(l => l.Key != "perk_sneak_speed").ToList();

        // Milestones become the page's perks, which the book shows after every line, so their
        // heading is written last and the closing note stays with the perk lines.
        foreach (PageLine line in lines.Where(l => !Milestone(l) && l.Key != SkillBook.HeadingMilestones))
        {
            // A heading line becomes a page heading; every other non-milestone kind is written as
            // a plain line with no term or tip, so it has no tooltip.
            if (line.Kind == LineKind.Heading)
                page.Heading(Text(line));
            else
                page.Line(Text(line));
        }

        // The milestone heading is written from its key only when at least one milestone exists,
        // because the source heading line was filtered out above. For example, lines Heading,
        // Text, Unlocked(25) and MilestoneAhead(50) give the entries Heading, Text and the
        // milestone heading, plus perks at 25 and 50.
        if (lines.Any(Milestone))
            page.Heading(SagaText.Text(SkillBook.HeadingMilestones));
        // Perks keep SkillBook's order and take each line's UnlockLevel; the formatted text serves
        // as the perk name and no tip is set.
        foreach (PageLine line in lines.Where(Milestone))
            page.Perk(Text(line), line.UnlockLevel);
    }

    /// <summary>
    /// Unlocked and still-ahead milestones both count, so the perk list shows reached and future
    /// levels alike.
    /// </summary>
    private static bool Milestone(PageLine line) => line.Kind == LineKind.Unlocked || line.Kind == LineKind.MilestoneAhead;

    /// <summary>
    /// The args are boxed into an object array for SagaText.Format, with the key choosing the text.
    /// </summary>
    private static string Text(PageLine line) => SagaText.Format(line.Key, line.Args.Cast<object>().ToArray());

    /// <summary>
    /// Built anew on each Write, so a changed setting shows on the next page written.
    /// </summary>
    private static BookValues Values()
    {
        SagaConfig s = Plugin.Settings;
        // Values for every skill are read, not just the one being written, because one BookValues
        // serves all pages.
        return new BookValues
        {
            SneakSpeedAt100 = s.Get(SagaSettings.Sneak.SpeedAt100),
            SneakVisibilityFactor = s.Get(SagaSettings.Sneak.VisibilitySkillFactor),
            StaminaRefundAt100 = s.Get(SagaSettings.Woodcutting.StaminaRefundAt100),
            AxeWearAt100 = s.Get(SagaSettings.Woodcutting.AxeWearReductionAt100),
            CleanSplitAt100 = s.Get(SagaSettings.Woodcutting.CleanSplitChanceAt100),
            ReplantingAt100 = s.Get(SagaSettings.Woodcutting.ReplantingAt100),
            WoodFindAt0 = s.Get(SagaSettings.Woodcutting.FindChanceAt0),
            WoodFindAt100 = s.Get(SagaSettings.Woodcutting.FindChanceAt100),
            SeamChanceAt0 = s.Get(SagaSettings.Mining.SeamChanceAt0),
            SeamChanceAt100 = s.Get(SagaSettings.Mining.SeamChanceAt100),
            SeamWindowAt0 = s.Get(SagaSettings.Mining.SeamWindowAt0),
            SeamWindowAt100 = s.Get(SagaSettings.Mining.SeamWindowAt100),
            ExtraOreAt100 = s.Get(SagaSettings.Mining.ExtraOreChanceAt100),
            PickaxeWearAt100 = s.Get(SagaSettings.Mining.PickaxeWearReductionAt100),
            MineFindAt0 = s.Get(SagaSettings.Mining.FindChanceAt0),
            MineFindAt100 = s.Get(SagaSettings.Mining.FindChanceAt100),
            ReadTheRockLevel = s.Get(SagaSettings.Mining.ReadTheRockLevel),
            EchoLevel = s.Get(SagaSettings.Mining.EchoLevel),
            UnbrokenLevel = s.Get(SagaSettings.Mining.UnbrokenLevel),
            ExtraYieldAt100 = s.Get(SagaSettings.Foraging.ExtraYieldChanceAt100),
            SweepRadiusAt100 = s.Get(SagaSettings.Foraging.SweepRadiusAt100),
            SweepLevel = s.Get(SagaSettings.Foraging.SweepLevel),
            StrikeWindowAt0 = s.Get(SagaSettings.Fishing.StrikeWindowAt0),
            StrikeWindowAt100 = s.Get(SagaSettings.Fishing.StrikeWindowAt100),
            BigOneAt100 = s.Get(SagaSettings.Fishing.BigOneChanceAt100),
            BonusItemAt100 = s.Get(SagaSettings.Fishing.BonusItemChanceAt100),
            BaitSaverAt100 = s.Get(SagaSettings.Fishing.BaitSaverAt100),
            CastDistanceAt100 = s.Get(SagaSettings.Fishing.CastDistanceAt100),
            SpeciesSenseLevel = s.Get(SagaSettings.Bites.SpeciesSenseLevel),
            SizeSenseLevel = s.Get(SagaSettings.Bites.SizeSenseLevel),
            WaterSenseLevel = s.Get(SagaSettings.Bites.WaterSenseLevel),
            GraceLevel = s.Get(SagaSettings.Fishing.GraceLevel),
            LegendaryLevel = s.Get(SagaSettings.Fishing.LegendaryLevel),
            DoubleBonusLevel = s.Get(SagaSettings.Fishing.DoubleBonusLevel),
            // Only the values the defense page prints.
            Defense = new DefenseValues
            {
                MaxHealthAt100 = s.Get(SagaSettings.Defense.MaxHealthAt100),
                FoodHealthAt100 = s.Get(SagaSettings.Defense.FoodHealthAt100),
                DamageReductionAt100 = s.Get(SagaSettings.Defense.DamageReductionAt100),
                RegenerationAt100 = s.Get(SagaSettings.Defense.RegenerationAt100),
                PoiseAt100 = s.Get(SagaSettings.Defense.PoiseAt100),
                ParryWindowAt100 = s.Get(SagaSettings.Defense.ParryWindowAt100),
                BlockStaminaReductionAt100 = s.Get(SagaSettings.Defense.BlockStaminaReductionAt100),
                DodgeStaminaReductionAt100 = s.Get(SagaSettings.Defense.DodgeStaminaReductionAt100),
                RiposteLevel = s.Get(SagaSettings.Defense.RiposteLevel),
                ShieldWallLevel = s.Get(SagaSettings.Defense.ShieldWallLevel),
                HardenedLevel = s.Get(SagaSettings.Defense.HardenedLevel),
                LastStandLevel = s.Get(SagaSettings.Defense.LastStandLevel)
            }
        };
    }
}
