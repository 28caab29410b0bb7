// Stand-in for Unity's physics: colliders (sphere, box, capsule) as distance fields, Raycast,
// SphereCast and OverlapSphere against the scene's colliders by layer mask, and rigid bodies that
// move under velocity and gravity each fixed step. Not Unity's or PhysX's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Scene queries here test every enabled collider on an active object whose layer is in the
    /// mask, each shape being a signed distance field: Raycast is a SphereCast of radius zero,
    /// SphereCast marches along the ray by each collider's distance, and OverlapSphere keeps
    /// colliders whose surface lies within the radius. Rigid bodies only take gravity, drag and
    /// velocity when Physics.Step runs.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Signed distance from a world point to the surface (negative inside).</summary>
        internal abstract float Distance(Vector3 worldPoint);
        internal abstract Bounds LocalBounds();

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }

        /// <summary>The point on or in the collider closest to a world point.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            float d = Distance(position);
            if (d <= 0f) return position;
            return position - Normal(position) * d;
        }

        internal Vector3 Normal(Vector3 p)
        {
            const float h = 1e-3f;
            var n = new Vector3(
                Distance(p + new Vector3(h, 0, 0)) - Distance(p - new Vector3(h, 0, 0)),
                Distance(p + new Vector3(0, h, 0)) - Distance(p - new Vector3(0, h, 0)),
                Distance(p + new Vector3(0, 0, h)) - Distance(p - new Vector3(0, 0, h)));
            return n.normalized;
        }

        /// <summary>World point to the collider's rotated frame, with the scale applied to lengths by the shapes.</summary>
        protected Vector3 ToLocal(Vector3 worldPoint) => Quaternion.Inverse(transform.rotation) * (worldPoint - transform.position);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float Scale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        internal override float Distance(Vector3 p) => (ToLocal(p) - Vector3.Scale(center, transform.lossyScale)).magnitude - radius * Scale;
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * radius * 2f);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override float Distance(Vector3 p)
        {
            Vector3 s = transform.lossyScale;
            Vector3 q = ToLocal(p) - Vector3.Scale(center, s);
            Vector3 half = Vector3.Scale(size, s) * 0.5f;
            var d = new Vector3(Mathf.Abs(q.x) - Mathf.Abs(half.x), Mathf.Abs(q.y) - Mathf.Abs(half.y), Mathf.Abs(q.z) - Mathf.Abs(half.z));
            Vector3 outside = Vector3.Max(d, Vector3.zero);
            return outside.magnitude + Mathf.Min(Mathf.Max(d.x, Mathf.Max(d.y, d.z)), 0f);
        }
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;
        internal override float Distance(Vector3 p)
        {
            Vector3 s = transform.lossyScale;
            Vector3 q = ToLocal(p) - Vector3.Scale(center, s);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Mathf.Abs(s[direction]);
            float radialScale = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            float r = radius * radialScale;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            float along = Mathf.Clamp(Vector3.Dot(q, axis), -half, half);
            return (q - axis * along).magnitude - r;
        }
        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public partial class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 centerOfMass { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public void MovePosition(Vector3 p) => transform.position = p;
        /// <summary>
        /// Unity's AddForce by default adds force times the fixed time step over mass; this stub
        /// adds force over mass straight to velocity, with no time step, so every call acts as an
        /// impulse.
        /// </summary>
        public void AddForce(Vector3 force) => velocity += force / Mathf.Max(1e-4f, mass);

        /// <summary>One fixed step of a free body: gravity, drag, then the move.</summary>
        internal void Simulate(float dt)
        {
            // Bodies here never collide with colliders or each other, unlike Unity, and
            // angularVelocity only decays: it never turns the transform.
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (useGravity) velocity += Physics.gravity * dt;
            velocity *= Mathf.Clamp01(1f - drag * dt);
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            transform.position += velocity * dt;
        }
    }

    public static partial class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>Moves every free rigid body; HostLoop calls it after each fixed step.</summary>
        internal static void Step()
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) rb.Simulate(Time.fixedDeltaTime);
        }

        internal static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
            => GameObject.SceneObjects().Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, 0f, ray.direction, out hitInfo, maxDistance, layerMask, q);

        /// <summary>Sweeps a sphere along a ray by sphere tracing each collider's distance field.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (direction == Vector3.zero) return false;
            float limit = float.IsInfinity(maxDistance) ? 100000f : maxDistance;
            bool found = false;
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (c.Distance(origin) - radius <= 0f) continue; // starting inside is no hit, as in Unity
                float t = 0f;
                // The march gives up after 256 steps, so a ray grazing a surface can be reported
                // as a miss, which Unity's raycasts do not do.
                for (int i = 0; i < 256 && t <= limit; i++)
                {
                    Vector3 p = origin + direction * t;
                    float d = c.Distance(p) - radius;
                    if (d < 1e-3f)
                    {
                        if (!found || t < hitInfo.distance)
                        {
                            Vector3 n = c.Normal(p);
                            hitInfo = new RaycastHit { point = p - n * radius, normal = n, distance = t, collider = c };
                            found = true;
                        }
                        break;
                    }
                    t += d;
                }
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (Collider c in OverlapSphere(position, radius, layerMask, q))
            {
                if (n >= results.Length) break;
                results[n++] = c;
            }
            return n;
        }
    }

    public static partial class Debug
    {
        /// <summary>
        /// These write to standard output with a prefix, unlike Unity, which sends them to its
        /// console and log file.
        /// </summary>
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.WriteLine("[Unity exception] " + e);
    }
}
