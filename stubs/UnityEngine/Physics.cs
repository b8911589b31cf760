// Stand-in for the Unity engine's physics (a plain stand-in, not the engine): rays are tested
// against the world boxes of the colliders; bodies keep what is set on them and nothing simulates
// them.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>The world box around the collider's eight corners.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 Corner(int i) => transform.TransformPoint(center + Vector3.Scale(size,
                    new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)));
                var b = new Bounds(Corner(0), Vector3.zero);
                for (int i = 1; i < 8; i++) b.Encapsulate(Corner(i));
                return b;
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public bool isKinematic { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class Joint : Component
    {
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Rigidbody connectedBody { get; set; }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // As in the engine, a ray doesn't hit a collider it starts inside.
                Bounds b = c.bounds;
                if (!c.enabled || b.Contains(ray.origin)) continue;
                if (b.IntersectRay(ray, out float d) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = ray.GetPoint(d), distance = d, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }
}
