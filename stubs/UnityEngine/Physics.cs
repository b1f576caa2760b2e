// Stand-in for Unity's physics (UnityEngine): sphere, capsule and box colliders on a flat world
// (boxes as world-aligned bounds), overlap and cast queries filtered by layer mask and trigger
// rule, OnTriggerEnter when a trigger starts to overlap, and Rigidbody motion by velocity and
// gravity. There is no collision response.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Simulate moves every live Rigidbody, then tests each trigger against every other collider;
    /// the overlapping pairs are kept in touching, so OnTriggerEnter fires only on a pair's first
    /// overlapping step. ignored holds the pairs set by IgnoreCollision, and ResetState clears both
    /// sets.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public abstract class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool isTrigger;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        internal float Scale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        /// <summary>The shape is a core (point, segment or box) grown by a radius.</summary>
        internal abstract float Radius { get; }
        internal abstract Vector3 CoreClosest(Vector3 p);
        internal abstract Vector3 Centre { get; }
        public abstract Bounds bounds { get; }

        internal float DistanceTo(Vector3 p) => Vector3.Distance(CoreClosest(p), p) - Radius;

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 core = CoreClosest(p);
            Vector3 d = p - core;
            float r = Radius;
            return d.magnitude <= r ? p : core + d.normalized * r;
        }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;

        internal override float Radius => radius * Scale;
        internal override Vector3 Centre => transform.TransformPoint(center);
        internal override Vector3 CoreClosest(Vector3 p) => Centre;
        public override Bounds bounds => new Bounds(Centre, Vector3.one * (2f * Radius));
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;
        public int direction = 1;

        internal override float Radius => radius * Scale;
        internal override Vector3 Centre => transform.TransformPoint(center);

        void Segment(out Vector3 a, out Vector3 b)
        {
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            // Unity scales a capsule's radius by the larger of the two scales across its axis, and
            // its height by the scale along that axis. In this stub both use the largest of all
            // three scales.
            float half = Mathf.Max(0f, height * Scale * 0.5f - Radius);
            Vector3 dir = transform.rotation * axis;
            a = Centre - dir * half;
            b = Centre + dir * half;
        }

        internal override Vector3 CoreClosest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b);
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-9f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b);
                Vector3 r = Vector3.one * Radius;
                Vector3 min = Vector3.Min(a, b) - r, max = Vector3.Max(a, b) + r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public Vector3 center;

        internal override float Radius => 0f;
        internal override Vector3 Centre => transform.TransformPoint(center);
        internal override Vector3 CoreClosest(Vector3 p) => bounds.ClosestPoint(p);

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return new Bounds(Centre, new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)));
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;

        internal void Step(float dt)
        {
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            transform.position += linearVelocity * dt;
            if (angularVelocity.sqrMagnitude > 1e-8f)
            {
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity) * transform.rotation;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// When the hit collider has a Rigidbody, Unity gives that Rigidbody's transform. This stub
        /// always gives the collider's own transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        internal static void ResetState()
        {
            ignored.Clear();
            touching.Clear();
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                ignored.Add((a, b));
                ignored.Add((b, a));
            }
            else
            {
                ignored.Remove((a, b));
                ignored.Remove((b, a));
            }
        }

        static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (((1 << c.gameObject.layer) & layerMask) == 0) return false;
            if (!c.isTrigger) return true;
            return q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            EngineHost.LiveColliders().Where(c => Accepts(c, layerMask, q));

        /// <summary>Signed gap between two colliders, found by alternating closest points on their cores.</summary>
        static float Gap(Collider a, Collider b, out Vector3 pa, out Vector3 pb)
        {
            pb = b.Centre;
            pa = a.CoreClosest(pb);
            for (int i = 0; i < 8; i++)
            {
                pb = b.CoreClosest(pa);
                pa = a.CoreClosest(pb);
            }
            return Vector3.Distance(pa, pb) - a.Radius - b.Radius;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.DistanceTo(position) <= radius).ToArray();

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        /// <summary>Sphere tracing along the ray against each collider; nearest hit first.</summary>
        static RaycastHit[] CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            // This stub cuts an infinite distance to 10000, so colliders farther along the ray are
            // never hit, unlike in Unity.
            if (float.IsInfinity(maxDistance)) maxDistance = 10000f;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                float t = 0f;
                while (t <= maxDistance)
                {
                    Vector3 p = origin + dir * t;
                    float d = c.DistanceTo(p) - radius;
                    // In this stub, a collider that the sphere already overlaps at the origin is
                    // hit at distance 0. Unity's sphere casts skip such colliders.
                    if (d <= 1e-3f)
                    {
                        Vector3 surface = c.ClosestPoint(p);
                        Vector3 normal = (p - c.CoreClosest(p)).normalized;
                        hits.Add(new RaycastHit
                        {
                            point = surface,
                            normal = normal.sqrMagnitude > 0f ? normal : -dir,
                            distance = t,
                            collider = c,
                        });
                        break;
                    }
                    t += Mathf.Max(d, 1e-3f);
                }
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // This stub ignores the positions and rotations passed in and measures the gap from
            // the colliders' current transforms. Unity uses the poses it is given.
            float gap = Gap(colliderA, colliderB, out Vector3 pa, out Vector3 pb);
            direction = Vector3.zero;
            distance = 0f;
            if (gap >= 0f) return false;
            Vector3 d = pa - pb;
            if (d.sqrMagnitude < 1e-10f) d = colliderA.Centre - colliderB.Centre;
            if (d.sqrMagnitude < 1e-10f) d = Vector3.up;
            direction = d.normalized;
            distance = -gap;
            return true;
        }

        /// <summary>One fixed step: rigidbodies move, then new trigger overlaps raise OnTriggerEnter.</summary>
        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in EngineHost.Live<Rigidbody>()) body.Step(dt);

            Collider[] all = EngineHost.LiveColliders().ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in all.Where(c => c.isTrigger))
            {
                foreach (Collider other in all)
                {
                    if (other == trigger || other.transform.root == trigger.transform.root) continue;
                    if (trigger.attachedRigidbody == null && other.attachedRigidbody == null) continue;
                    if (ignored.Contains((trigger, other))) continue;
                    if (Gap(trigger, other, out _, out _) > 0f) continue;
                    var pair = (trigger, other);
                    var reverse = (other, trigger);
                    if (now.Contains(reverse)) continue;
                    now.Add(pair);
                    if (touching.Contains(pair) || touching.Contains(reverse)) continue;
                    Notify(trigger, other);
                    Notify(other, trigger);
                }
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        static void Notify(Collider self, Collider other)
        {
            if (self == null || other == null || !self.enabled) return;
            foreach (Component c in self.gameObject.GetComponents<MonoBehaviour>())
            {
                // In this stub, disabled behaviours get no OnTriggerEnter. Unity also sends
                // trigger messages to disabled MonoBehaviours.
                if (((Behaviour)c).enabled && self != null) EngineHost.Message(c, "OnTriggerEnter", other);
            }
        }
    }
}
