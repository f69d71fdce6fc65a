/*
 * Fills journal SkillPages for melee skills, each starting with WeaponLines.Write and a
 * skill-specific text. Axes then adds one extra line, and Unarmed adds a damage range taken from
 * the player's unarmed weapon. Fists scales that weapon's total damage by the low and high factors
 * from WeaponLines.Roll and prints both as whole numbers.
 */
using Saga.Core.Ui.Journal;
using System.Globalization;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

public static class MeleePages
{
    public static void Swords(SkillPage page)  { WeaponLines.Write(page, SagaText.Text("gs_98cd5136792543c3")); }
    public static void Knives(SkillPage page)  { WeaponLines.Write(page, SagaText.Text("gs_59ad1e3d0a38e3ca")); }
    public static void Clubs(SkillPage page)   { WeaponLines.Write(page, SagaText.Text("gs_12e59267dc362a60")); }
    public static void Polearms(SkillPage page) { WeaponLines.Write(page, SagaText.Text("gs_c426038bc13061ec")); }
    public static void Spears(SkillPage page)   { WeaponLines.Write(page, SagaText.Text("gs_78eefaad618bc983")); }

    public static void Axes(SkillPage page)
    {
        WeaponLines.Write(page, SagaText.Text("gs_4e7473fdafe212a3"));

        // The middle argument is a literal string rather than a SagaText lookup.
        page.Line(SagaText.Text("gs_c63fe50d8c4a2043"), "Woodcutting", SagaText.Text("gs_65e3465f3e4abfef"));
    }

    public static void Unarmed(SkillPage page)
    {
        WeaponLines.Write(page, SagaText.Text("gs_ca0959c68d5fd4cb"));
        Fists(page);
    }

    private static void Fists(SkillPage page)
    {
        // If the player has no unarmed weapon, the range line is skipped.
        ItemDrop unarmed = ((Humanoid)page.Player).m_unarmedWeapon;
        if (unarmed == null)
            return;

        float total = unarmed.m_itemData.GetDamage().GetTotalDamage();
        // Zero or negative total damage also writes no line.
        if (total <= 0f)
            return;

        // Roll supplies the multipliers through out parameters; both are applied to the same
        // total.
        WeaponLines.Roll(page, out float low, out float high);

        // The invariant "{0:0}" format rounds to a whole number. For example, with total 20 and
        // factors 0.8 and 1.2 the range texts are "16" and "24".
        string lowText = string.Format(CultureInfo.InvariantCulture, "{0:0}", total * low);
        string highText = string.Format(CultureInfo.InvariantCulture, "{0:0}", total * high);
        page.Line(SagaText.Format("gs_00f2a6196568d16b", lowText, highText), SagaText.Text("gs_d7bd736857dd14e9"), SagaText.Text("gs_43757991b744e7b2"));
    }
}
