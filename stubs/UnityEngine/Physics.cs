// Stand-in for Unity's Rigidbody, written for Saga; not the real library. Nothing simulates: the
// body keeps its velocity, and its rotation is its object's.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }
}
