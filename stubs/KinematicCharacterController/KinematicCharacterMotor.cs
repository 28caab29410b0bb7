// Stand-in for the kinematic character controller library (KinematicCharacterController
// .KinematicCharacterMotor, BaseCharacterController): moves the body's capsule by its controller's
// velocity, sliding along colliders of the world layer (through the core's Physics), and keeps
// whether the capsule stands on stable ground. Not the library's code.
using RoR2;
using UnityEngine;

namespace KinematicCharacterController
{
    /// <summary>A controller that the motor moves: it owns the velocity.</summary>
    [RequireComponent(typeof(KinematicCharacterMotor))]
    public abstract partial class BaseCharacterController : MonoBehaviour
    {
        private KinematicCharacterMotor motor;
        public KinematicCharacterMotor Motor => motor ? motor : motor = GetComponent<KinematicCharacterMotor>();
    }

    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>The gap kept between the capsule and what it touches.</summary>
        private const float Skin = 0.02f;
        /// <summary>Ground steeper than about 45 degrees is not stood on.</summary>
        private const float MinGroundNormalY = 0.7f;
        /// <summary>How far a grounded capsule follows the ground down (steps, slopes).</summary>
        private const float SnapDistance = 0.5f;

        private float ungroundTimer;
        internal bool isStableOnGround;

        /// <summary>Leaves the ground and does not look for it for this long (jumps, launches).</summary>
        public void ForceUnground(float time = 0.1f)
        {
            ungroundTimer = time;
            isStableOnGround = false;
        }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
        }

        /// <summary>
        /// One step: pushes out of the world, moves by velocity * dt sliding along what it hits (the
        /// velocity loses the part going into the surface), then looks for ground under it. Returns
        /// true on landing, with the velocity the capsule had before the step.
        /// </summary>
        internal bool Move(ref Vector3 velocity, float dt, out Vector3 impactVelocity)
        {
            impactVelocity = velocity;
            bool wasGrounded = isStableOnGround;
            if (ungroundTimer > 0f)
            {
                ungroundTimer -= dt;
                isStableOnGround = false;
            }
            int mask = LayerIndex.world.mask;
            Vector3 pos = Depenetrate(transform.position, mask);

            Vector3 remaining = velocity * dt;
            for (int i = 0; i < 4 && remaining.sqrMagnitude > 1e-10f; i++)
            {
                float dist = remaining.magnitude;
                Vector3 dir = remaining / dist;
                if (!Sweep(pos, dir, dist + Skin, mask, out RaycastHit hit) || hit.distance - Skin >= dist)
                {
                    pos += remaining;
                    break;
                }
                float travel = Mathf.Max(0f, hit.distance - Skin);
                pos += dir * travel;
                remaining = Vector3.ProjectOnPlane(dir * (dist - travel), hit.normal);
                float into = Vector3.Dot(velocity, hit.normal);
                if (into < 0f) velocity -= hit.normal * into;
            }

            isStableOnGround = false;
            if (ungroundTimer <= 0f && (wasGrounded || velocity.y <= 0.01f))
            {
                Shape(pos, out Vector3 bottom, out _, out float radius);
                float reach = Skin + (wasGrounded ? SnapDistance : Skin);
                if (Physics.SphereCast(bottom, radius - Skin, Vector3.down, out RaycastHit ground, reach, mask, QueryTriggerInteraction.Ignore)
                    && ground.normal.y >= MinGroundNormalY)
                {
                    pos.y -= ground.distance - Skin;
                    isStableOnGround = true;
                    if (velocity.y < 0f) velocity.y = 0f;
                }
            }
            transform.position = pos;
            return isStableOnGround && !wasGrounded;
        }

        /// <summary>The capsule's lower and upper sphere centres at a body position, and its radius.</summary>
        private void Shape(Vector3 pos, out Vector3 bottom, out Vector3 top, out float radius)
        {
            CapsuleCollider capsule = GetComponent<CapsuleCollider>();
            Vector3 s = transform.lossyScale;
            radius = Mathf.Max(2f * Skin + 0.05f, capsule ? capsule.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) : 0.5f);
            float height = capsule ? capsule.height * Mathf.Abs(s.y) : 2f;
            Vector3 center = pos + (capsule ? transform.rotation * Vector3.Scale(capsule.center, s) : Vector3.zero);
            float half = Mathf.Max(0f, height * 0.5f - radius);
            bottom = center - Vector3.up * half;
            top = center + Vector3.up * half;
        }

        private bool Sweep(Vector3 pos, Vector3 dir, float distance, int mask, out RaycastHit hit)
        {
            Shape(pos, out Vector3 bottom, out Vector3 top, out float radius);
            bool found = Physics.SphereCast(bottom, radius - Skin, dir, out hit, distance, mask, QueryTriggerInteraction.Ignore);
            if (top != bottom
                && Physics.SphereCast(top, radius - Skin, dir, out RaycastHit upper, distance, mask, QueryTriggerInteraction.Ignore)
                && (!found || upper.distance < hit.distance))
            {
                hit = upper;
                found = true;
            }
            return found;
        }

        /// <summary>Pushes the capsule out of world colliders it sinks into (a spawn in the ground, a teleport).</summary>
        private Vector3 Depenetrate(Vector3 pos, int mask)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                for (int end = 0; end < 2; end++)
                {
                    Shape(pos, out Vector3 bottom, out Vector3 top, out float radius);
                    foreach (Collider c in Physics.OverlapSphere(end == 0 ? bottom : top, radius, mask, QueryTriggerInteraction.Ignore))
                    {
                        if (c.GetComponentInParent<KinematicCharacterMotor>() == this) continue;
                        Shape(pos, out bottom, out top, out radius);
                        Vector3 center = end == 0 ? bottom : top;
                        float d = c.Distance(center);
                        if (d < radius - Skin) pos += c.Normal(center) * (radius - d);
                    }
                }
            }
            return pos;
        }
    }
}
