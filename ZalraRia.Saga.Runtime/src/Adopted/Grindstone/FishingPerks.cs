/*
 * Fishing perks: BigOne rolls a hooked fish up in quality and writes the new quality to the fish's
 * network data, and LegendaryCatch announces legendary catches when the setting allows.
 */
using System;
using UnityEngine;

namespace ZalraRia.Saga.Runtime.Adopted.Grindstone;

public static class BigOne
{
  public static float Chance(float level)
  {
    // The chance is the level's share of the chance at 100, times the conditions factor, clamped
    // to 0..1.
    return Mathf.Clamp01(FishSkill.Share(FishingBigFishSettings.BigOneChanceAt100.Value, level)
      * FishingConditions.BigOneFactor());
  }

  /// <summary>Rolls the hooked fish up in quality, one step at a time, up to the top quality.</summary>
  public static void OnHooked(FishingFloat fishingFloat, FloatFight fight, Fish fish)
  {
    var item = FishInfo.Item(fish);
    var level = FishInfo.Level(fish);

    // Only the owner of a valid fish below top quality 5 rolls.
    if (item == null || level >= 5 || !fish.m_nview.IsValid() || !fish.m_nview.IsOwner())
      return;

    var chance = Chance(fight.Level);

    var quality = level;
    // Each win adds one step and the first loss stops; at chance 0.5 from level 2, ending at
    // exactly 4 is 0.5 × 0.5 × 0.5 = 0.125.
    while (quality < 5 && UnityEngine.Random.value < chance)
      quality++;

    if (quality == level)
      return;

    item.SetQuality(quality);

    // Saving to the fish's ZDO carries the new quality to the network object.
    ItemDrop.SaveToZDO(item.m_itemData, fish.m_nview.GetZDO());

    FishCallout.Broadcast(fishingFloat.transform.position + Vector3.up,
      quality - level > 1
        ? SagaText.Packet("gs_e4b861da66d95f2e")
        : SagaText.Packet("gs_908c0fdb35c10e08"));
  }
}

public static class LegendaryCatch
{
  public static void OnCatch(CatchInfo info)
  {
    if (!info.Legendary || !FishingBigFishSettings.AnnounceLegendary.Value)
      return;

    // One decimal in invariant culture, so 2.46 kg reads "2.5".
    var weight = info.Weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

    FishCallout.Announce(SagaText.Packet("gs_0551921e5ac18207",
      info.Player.GetPlayerName(),
      FishInfo.Item(info.Fish)?.m_itemData.m_shared.m_name ?? info.Name,
      weight));
  }
}
