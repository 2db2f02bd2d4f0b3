// Stand-in for the engine's physics types (Collider, Rigidbody, joints, Physics): every collider
// answers as a box in its transform's space; values are stored and read back, nothing moves.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        protected Vector3 boxCenter, boxSize = Vector3.one;

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world-space box that holds the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 e = boxSize * 0.5f, min = Vector3.one * float.MaxValue, max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    Vector3 w = transform.TransformPoint(boxCenter + corner);
                    min = new Vector3(Mathf.Min(min.x, w.x), Mathf.Min(min.y, w.y), Mathf.Min(min.z, w.z));
                    max = new Vector3(Mathf.Max(max.x, w.x), Mathf.Max(max.y, w.y), Mathf.Max(max.z, w.z));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The point of the box nearest p; p itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p) - boxCenter, e = boxSize * 0.5f;
            var c = new Vector3(Mathf.Clamp(l.x, -e.x, e.x), Mathf.Clamp(l.y, -e.y, e.y), Mathf.Clamp(l.z, -e.z, e.z));
            return transform.TransformPoint(c + boxCenter);
        }

        /// <summary>Where the ray enters the box from outside, within maxDistance.</summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 o = transform.InverseTransformPoint(ray.origin) - boxCenter;
            Vector3 d = transform.InverseTransformVector(ray.direction), e = boxSize * 0.5f;
            float enter = float.MinValue, exit = float.MaxValue;
            int axis = -1;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float ea = a == 0 ? e.x : a == 1 ? e.y : e.z;
                if (Mathf.Abs(da) < 1e-9f)
                {
                    if (oa < -ea || oa > ea) return false;
                    continue;
                }
                float t1 = (-ea - oa) / da, t2 = (ea - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = a; }
                exit = Mathf.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            float side = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0f ? -1f : 1f;
            Vector3 n = axis == 0 ? new Vector3(side, 0f, 0f) : axis == 1 ? new Vector3(0f, side, 0f) : new Vector3(0f, 0f, side);
            hit = new RaycastHit
            {
                point = ray.origin + ray.direction * enter,
                normal = transform.TransformDirection(n).normalized,
                distance = enter,
                collider = this,
            };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get => boxCenter; set => boxCenter = value; }
        public Vector3 size { get => boxSize; set => boxSize = value; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// Here velocity changes at once, and Force and Acceleration are scaled by Time.deltaTime.
        /// Unity instead applies the force at the next physics step, over the fixed time step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float dt = Time.deltaTime;
            velocity += mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force / mass,
                ForceMode.Acceleration => force * dt,
                _ => force * dt / mass,
            };
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public class ConfigurableJoint : Joint { }

    public class CharacterJoint : Joint
    {
        public bool enableProjection { get; set; }
    }

    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> _ignored = new();

        /// <summary>
        /// Only the ordered pair is kept, so ignoring (a, b) and then un-ignoring (b, a) leaves the
        /// pair ignored. Unity treats the two colliders as an unordered pair.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) _ignored.Add((a, b)); else _ignored.Remove((a, b));
        }

        /// <summary>Every enabled collider of the scene that the ray meets within maxDistance, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
    }
}
