namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using UnityEngine;

    /// <summary>Returns the spent bait to the rods of sufficiently skilled anglers.</summary>
    public static class BaitSaver {
        /// <summary>A chance — rising with the Fishing skill — that the catch spends no bait:
        /// a fresh one is returned to the angler's inventory, or dropped at their feet when it
        /// is full.</summary>
        public static void OnCatch(CatchInfo info) {
            FishingFloat lure = info.Float;
            // Returns without saving when the float has no fight or the roll fails. Random.value
            // lies in [0, 1), so a share of 0 never saves and a share of 1 or more always does.
            if (FloatFight.Of(lure) == null || Random.value >= FishSkill.Share(FishingCatchSettings.BaitSaverAt100.Value, FishSkill.Of(info.Player))) {
                return;
            }

            // The message shows only when the bait prefab resolved to an item and was handed out.
            if (Give(info.Player, lure.GetBait())) {
                info.Player.Message(MessageHud.MessageType.TopLeft, SagaText.Text("gs_89a05c25bcd6b374"));
            }
        }

        /// <summary>Adds one unit of bait's ItemDrop to the player's inventory, dropping
        /// it at their feet when it is full.</summary>
        private static bool Give(Player player, string bait) {
            GameObject item = string.IsNullOrEmpty(bait) || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(bait);
            if (player == null || item == null || item.GetComponent<ItemDrop>() == null) {
                return false;
            }
            if (player.GetInventory().CanAddItem(item, 1)) {
                player.GetInventory().AddItem(item, 1);
                return true;
            }

            // One unit above the player's position.
            Vector3 feet = player.transform.position + Vector3.up;
            ItemDrop drop = UnityEngine.Object.Instantiate(item, feet, Quaternion.identity).GetComponent<ItemDrop>();
            ItemDrop.OnCreateNew(drop, false);
            return true;
        }
    }
}
