using Saga.Core.Ui.Journal;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

/// <summary>A weapon skill's page lines for the equipped weapon that trains the skill.</summary>
public static class WeaponLines
{
    /// <summary>The about text, then the equipped weapon's name, damage and cost.</summary>
    public static void Write(SkillPage page, string about)
    {
        page.About = about;

        ItemDrop.ItemData weapon = Weapon(page);
        if (weapon != null)
            page.Heading(weapon.m_shared.m_name);

        Damage(page, SagaText.Text("weapon_damage"));
        Cost(page, SagaText.Text("weapon_cost"), SagaText.Text("weapon_cost_help"));
    }

    /// <summary>
    /// The item in hand that trains the page's skill, the right hand first; bows and shields sit in
    /// the left. Null when neither hand holds one, so bare fists count as no weapon.
    /// </summary>
    public static ItemDrop.ItemData Weapon(SkillPage page)
    {
        foreach (ItemDrop.ItemData item in new[] { page.Player.GetRightItem(), page.Player.GetLeftItem() })
        {
            if (item != null && item.m_shared.m_skillType == page.Type)
                return item;
        }

        return null;
    }

    /// <summary>The weapon's damage as the roll at the page's level gives it; nothing without damage.</summary>
    public static void Damage(SkillPage page, string label)
    {
        ItemDrop.ItemData weapon = Weapon(page);
        float total = weapon == null ? 0f : weapon.GetDamage().GetTotalDamage();
        if (total <= 0f)
            return;

        Roll(page, out float low, out float high);
        page.Line(label + ": " + Whole(total * low) + " - " + Whole(total * high), label);
    }

    /// <summary>What one attack of the weapon costs, each resource it uses; nothing when it is free.</summary>
    public static void Cost(SkillPage page, string label, string tip)
    {
        Attack attack = Weapon(page)?.m_shared.m_attack;
        if (attack == null)
            return;

        List<string> parts = new List<string>();
        if (attack.m_attackStamina > 0f) parts.Add(SagaText.Format("cost_stamina", Whole(attack.m_attackStamina)));
        if (attack.m_attackEitr > 0f) parts.Add(SagaText.Format("cost_eitr", Whole(attack.m_attackEitr)));
        if (attack.m_attackHealth > 0f) parts.Add(SagaText.Format("cost_health", Whole(attack.m_attackHealth)));
        if (parts.Count > 0)
            page.Line(label + ": " + string.Join(", ", parts), label, tip);
    }

    /// <summary>
    /// The game's damage roll at the page's level, as shares of full damage: centred on 0.4 at
    /// level 0 and 1 at level 100, 0.15 either side, within 0 to 1. Level 50 gives 0.55 to 0.85.
    /// </summary>
    public static void Roll(SkillPage page, out float low, out float high)
    {
        float middle = Mathf.Lerp(0.4f, 1f, page.Level / 100f);
        low = Mathf.Clamp01(middle - 0.15f);
        high = Mathf.Clamp01(middle + 0.15f);
    }

    private static string Whole(float value) => string.Format(CultureInfo.InvariantCulture, "{0:0}", value);
}

public static class StaffLines
{
    /// <summary>
    /// The equipped staff's own line, its description under its name. False, with nothing
    /// written, when no staff of the page's skill is in hand.
    /// </summary>
    public static bool Write(SkillPage page)
    {
        ItemDrop.ItemData staff = WeaponLines.Weapon(page);
        if (staff == null)
            return false;

        page.Line(staff.m_shared.m_description, staff.m_shared.m_name);
        return true;
    }
}
