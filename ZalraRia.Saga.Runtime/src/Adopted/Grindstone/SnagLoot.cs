namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using UnityEngine;

    /// <summary>Pays out snag finds — the loot of a rolled find.</summary>
    public static class SnagLoot {
        /// <summary>Gives every loot entry of the find to the angler — stacked into the
        /// inventory (dropped at their feet when it is full) — and returns the loot pieces
        /// handed out.</summary>
        public static int Give(Player angler, FindEntry find) {
            int pieces = 0;
            foreach (FindItem loot in find.Items) {
                ItemDrop item = FindPrefabs.Item(loot.Prefab);
                if (item == null) {
                    continue;
                }

                // The integer Random.Range excludes its upper bound, so the +1 makes Max
                // inclusive: Min 2 and Max 4 yield 2, 3 or 4.
                int amount = Random.Range(loot.Min, loot.Max + 1);
                pieces += GiveItem(angler, item, amount);
            }
            return pieces;
        }

        /// <summary>Adds amount units of the prefab to the inventory in per-stack pieces,
        /// dropping whatever does not fit at the angler's feet.</summary>
        private static int GiveItem(Player angler, ItemDrop prefab, int amount) {
            // Clamped to 1 so a zero or negative stack size cannot leave the loop taking stacks of
            // 0.
            int maxStack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
            int given = 0;
            // At most 50 stacks are handed out. With a stack size of 1 and an amount of 60, only
            // 50 are given and counted.
            for (int guard = 0; amount > 0 && guard < 50; guard++) {
                int stack = Mathf.Min(amount, maxStack);
                if (angler.GetInventory().CanAddItem(prefab.gameObject, stack)) {
                    angler.GetInventory().AddItem(prefab.gameObject, stack);
                }
                else {
                    DropAtFeet(angler, prefab, stack);
                }
                // Counted whether the stack went to the inventory or the ground.
                given += stack;
                amount -= stack;
            }
            return given;
        }

        /// <summary>Spawns an overflow loot pile at the angler's feet and tells them the
        /// inventory is full.</summary>
        private static void DropAtFeet(Player angler, ItemDrop prefab, int stack) {
            Vector3 spot = angler.transform.position + Vector3.up;
            ItemDrop drop = UnityEngine.Object.Instantiate(prefab.gameObject, spot, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<ItemDrop>();
            ItemDrop.OnCreateNew(drop, false);
            drop.SetStack(stack);
            // Repeated for every overflow stack.
            angler.Message(MessageHud.MessageType.TopLeft, FishInfo.Localize("$inventory_full"));
        }
    }
}
