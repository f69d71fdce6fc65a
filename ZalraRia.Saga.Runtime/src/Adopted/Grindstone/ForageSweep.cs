namespace ZalraRia.Saga.Runtime.Adopted.Grindstone {
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Forage mastery perk: one interaction also takes the gatherable nodes within
    /// the sweep radius — each picks through its own Pickable.Interact.</summary>
    public static class ForageSweep {
        /// <summary>
        /// Shared buffer. Overlaps beyond 256 colliders are ignored by the non-allocating query.
        /// </summary>
        private static readonly Collider[] hits = new Collider[256];

        /// <summary>The guard against our own child picks re-entering the sweep.</summary>
        public static bool Running { get; private set; }

        /// <summary>For the local player, takes every ready neighbour of the same prefab
        /// within the skill-based radius.</summary>
        public static void Around(Pickable origin, Player player) {
            // Running stops the nested Interact calls below from starting sweeps of their own.
            if (Running || origin == null || player == null || player != Player.m_localPlayer) {
                return;
            }

            float radius = Radius(ForagingSkill.Level(player));
            if (radius <= 0f) {
                return;
            }

            // The nodes are copied out of the shared buffer before any pick runs.
            List<Pickable> nodes = Neighbours(origin, radius, player.m_interactMask);
            // The finally resets the flag even if an Interact throws. Otherwise every later sweep
            // would return at once.
            Running = true;
            try {
                foreach (Pickable node in nodes) {
                    node.Interact(player, false, false);
                }
            }
            finally {
                Running = false;
            }
        }

        /// <summary>The sweep radius at a level — 0 below SweepLevel, then a linear ramp to
        /// SweepRadiusAt100 meters.</summary>
        public static float Radius(float level) {
            if (level < ForagePerkSettings.SweepLevel.Value) {
                return 0f;
            }
            // A negative setting gives 0. At or above SweepLevel, level 50 with 10 m at 100 gives
            // 5 m.
            return Mathf.Max(0f, ForagePerkSettings.SweepRadiusAt100.Value) * Mathf.Clamp01(level / 100f);
        }

        /// <summary>The other pickable nodes of the same prefab whose colliders overlap the
        /// radius on the given layer mask.</summary>
        private static List<Pickable> Neighbours(Pickable origin, float radius, int mask) {
            string prefab = Utils.GetPrefabName(origin.gameObject);
            // Trigger colliders are included in the overlap.
            int count = Physics.OverlapSphereNonAlloc(origin.transform.position, radius, hits, mask, QueryTriggerInteraction.Collide);
            // Seeded with the origin so it is not picked twice. The set also skips a node reached
            // through several colliders.
            HashSet<Pickable> seen = new HashSet<Pickable>{origin};
            List<Pickable> nodes = new List<Pickable>();
            for (int index = 0; index < count; index++) {
                // The collider may sit on a child of the Pickable.
                Pickable node = hits[index] != null ? hits[index].GetComponentInParent<Pickable>() : null;
                if (node != null && seen.Add(node) && Utils.GetPrefabName(node.gameObject) == prefab && Forage.CanPick(node) && node.CanBePicked()) {
                    nodes.Add(node);
                }
            }
            return nodes;
        }
    }
}
