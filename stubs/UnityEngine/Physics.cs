// Stand-in for Unity's physics: axis-aligned BoxColliders queried by Raycast and OverlapSphere, and a
// Rigidbody that keeps its settings and moves its transform. Nothing is simulated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }

                return null;
            }
        }
    }

    /// <summary>An axis-aligned box around transform.position + center; rotation is ignored.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 Min => transform.position + center - size / 2f;
        internal Vector3 Max => transform.position + center + size / 2f;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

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
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        /// <summary>The nearest box hit along the ray within maxDistance; a box holding the origin is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask is ignored in this stub, so every box that passes the trigger filter can
            // be hit. Unity skips colliders whose layer is not in the mask.
            hitInfo = default(RaycastHit);
            Vector3 dir = direction.normalized;
            bool found = false;

            foreach (BoxCollider box in Boxes(queryTriggerInteraction))
            {
                Vector3 min = box.Min;
                Vector3 max = box.Max;
                float near = 0f;
                float far = float.MaxValue;
                bool inside = true;
                bool miss = false;

                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    inside &= origin[axis] > min[axis] && origin[axis] < max[axis];
                    if (System.Math.Abs(dir[axis]) < 1e-8f)
                    {
                        miss = origin[axis] < min[axis] || origin[axis] > max[axis];
                        continue;
                    }

                    float t1 = (min[axis] - origin[axis]) / dir[axis];
                    float t2 = (max[axis] - origin[axis]) / dir[axis];
                    near = Mathf.Max(near, Mathf.Min(t1, t2));
                    far = Mathf.Min(far, Mathf.Max(t1, t2));
                    miss = near > far;
                }

                if (miss || inside || near > maxDistance || (found && near >= hitInfo.distance)) continue;
                hitInfo = new RaycastHit { point = origin + dir * near, distance = near, collider = box };
                found = true;
            }

            return found;
        }

        /// <summary>The boxes that a sphere touches.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // As in Raycast, layerMask is not applied here, unlike Unity, which returns only
            // colliders on layers in the mask.
            return Boxes(queryTriggerInteraction).Where(box =>
            {
                Vector3 min = box.Min;
                Vector3 max = box.Max;
                Vector3 closest = new Vector3(
                    Mathf.Max(min.x, Mathf.Min(position.x, max.x)),
                    Mathf.Max(min.y, Mathf.Min(position.y, max.y)),
                    Mathf.Max(min.z, Mathf.Min(position.z, max.z)));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray<Collider>();
        }

        public static void SyncTransforms()
        {
        }

        private static IEnumerable<BoxCollider> Boxes(QueryTriggerInteraction query)
        {
            return Object.FindObjectsOfType<BoxCollider>().Where(box => !box.isTrigger || query != QueryTriggerInteraction.Ignore);
        }
    }
}
