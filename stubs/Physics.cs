// Stand-in for the host engine's physics: axis-aligned box colliders that the example places,
// ray casts and capsule casts (a swept sphere from the capsule's middle), gravity, bodies.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component { }

    /// <summary>A box around the object's position: center is an offset, size the full extent.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center, size;
    }

    public class CapsuleCollider : Collider
    {
        public float height = 2f;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed and read-only in this stub, whereas Unity's Physics.gravity can be assigned.
        /// </summary>
        public static Vector3 gravity => new Vector3(0, -30f, 0);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(ray.origin, ray.direction, 0f, out hitInfo, maxDistance, layerMask);

        /// <summary>
        /// Sweeps one sphere from the midpoint of point1 and point2 instead of the whole capsule,
        /// and ignores queryTriggerInteraction, which Unity honours.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast((point1 + point2) * 0.5f, direction.normalized, radius, out hitInfo, maxDistance, layerMask);

        /// <summary>Nearest entry of a ray (or sphere of the given radius) into a box; boxes it starts inside are skipped.</summary>
        private static bool Cast(Vector3 o, Vector3 d, float r, out RaycastHit best, float maxDistance, int layerMask)
        {
            best = default;
            best.distance = float.MaxValue;
            foreach (BoxCollider box in GameObject.live.Where(g => g.activeSelf && (layerMask & (1 << g.layer)) != 0).Select(g => g.GetComponent<BoxCollider>()).Where(b => b))
            {
                // Boxes are axis-aligned and ignore the transform's rotation and scale, unlike
                // Unity's BoxCollider, and only BoxColliders are ever hit.
                Vector3 c = box.transform.position + box.center;
                float[] min = { c.x - box.size.x / 2 - r, c.y - box.size.y / 2 - r, c.z - box.size.z / 2 - r };
                float[] max = { c.x + box.size.x / 2 + r, c.y + box.size.y / 2 + r, c.z + box.size.z / 2 + r };
                float[] po = { o.x, o.y, o.z }, pd = { d.x, d.y, d.z };
                float tIn = float.MinValue, tOut = float.MaxValue;
                int axis = -1;
                bool miss = false;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(pd[i]) < 1e-7f) { if (po[i] < min[i] || po[i] > max[i]) { miss = true; } continue; }
                    float t1 = (min[i] - po[i]) / pd[i], t2 = (max[i] - po[i]) / pd[i];
                    if (t1 > t2) { (t1, t2) = (t2, t1); }
                    if (t1 > tIn) { tIn = t1; axis = i; }
                    tOut = Math.Min(tOut, t2);
                }
                if (miss || axis < 0 || tIn > tOut || tIn < 0 || tIn > maxDistance || tIn >= best.distance) { continue; }
                Vector3 normal = new Vector3(axis == 0 ? -Math.Sign(d.x) : 0, axis == 1 ? -Math.Sign(d.y) : 0, axis == 2 ? -Math.Sign(d.z) : 0);
                best = new RaycastHit { distance = tIn, normal = normal, point = o + d * tIn - normal * r, collider = box };
            }
            return best.collider != null;
        }
    }
}
