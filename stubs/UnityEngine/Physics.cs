// Stand-in for Unity's physics (Physics, Collider, Rigidbody, LayerMask), written for Saga; not the
// real library. Nothing simulates: queries look at the colliders on active objects in this process.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        int mask;

        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force) => velocity += force / mass * Time.fixedDeltaTime;
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// Fills <paramref name="results"/> with the enabled colliders on active objects in the layers of
        /// <paramref name="layerMask"/> whose position lies within <paramref name="radius"/>; returns how many.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            int count = 0;
            foreach (GameObject go in GameObject.all)
            {
                if (count >= results.Length) break;
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components)
                {
                    if (!(c is Collider collider) || !collider.enabled || collider.isTrigger && !triggers) continue;
                    if ((go.transform.position - position).sqrMagnitude > radius * radius) continue;
                    results[count++] = collider;
                    if (count >= results.Length) break;
                }
            }
            return count;
        }
    }
}
