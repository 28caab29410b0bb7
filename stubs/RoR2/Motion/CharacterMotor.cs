// Stand-in for the game's RoR2.CharacterMotor: on the body's owner it walks (and sprints, through the
// body's move speed) toward moveDirection, falls under gravity, counts jumps until it lands, and
// hurts the body on a hard landing unless the body ignores fall damage; the kinematic motor moves
// and grounds it. Not the game's code.
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>Runs after the state machines, so it moves by what this step's states asked for.</summary>
    [DefaultExecutionOrder(100)]
    public partial class CharacterMotor : BaseCharacterController
    {
        private const float Acceleration = 80f;
        private const float AirControl = 0.25f;
        /// <summary>Landing faster than jump power plus this hurts.</summary>
        private const float SafeFallMargin = 20f;
        /// <summary>Each m/s beyond the safe speed costs this share of full health.</summary>
        private const float FallDamagePerSpeed = 1f / 60f;

        public Vector3 velocity;
        public Vector3 moveDirection;
        public int jumpCount;
        private CharacterBody body;

        public bool isGrounded => Motor.isStableOnGround;

        private void Awake() => body = GetComponent<CharacterBody>();

        private void FixedUpdate()
        {
            if (body && !body.hasEffectiveAuthority) return;
            float dt = Time.fixedDeltaTime;
            Vector3 wanted = Vector3.ClampMagnitude(new Vector3(moveDirection.x, 0f, moveDirection.z), 1f) * (body ? body.moveSpeed : 0f);
            float acceleration = Acceleration * (isGrounded ? 1f : AirControl);
            Vector3 planar = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), wanted, acceleration * dt);
            velocity = new Vector3(planar.x, velocity.y, planar.z);
            if (!isGrounded) velocity.y += Physics.gravity.y * dt;
            if (Motor.Move(ref velocity, dt, out Vector3 impact)) OnLanded(impact);
        }

        private void OnLanded(Vector3 impactVelocity)
        {
            jumpCount = 0;
            if (!NetworkServer.active || !body || (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            HealthComponent health = body.healthComponent;
            float over = -impactVelocity.y - (body.jumpPower + SafeFallMargin);
            if (!health || !health.alive || over <= 0f) return;
            // A fall never kills: it leaves at least 1 health.
            float damage = Mathf.Min(health.fullHealth * over * FallDamagePerSpeed, health.health - 1f);
            if (damage <= 0f) return;
            health.TakeDamage(new DamageInfo
            {
                damage = damage,
                position = body.footPosition,
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Default
            });
        }
    }
}
