/*
 * Runs a timed charge and strike. During the windup, a telegraph previews the cone that will be
 * hit, sized each tick from the current limiter buff stack count. Once fixedAge reaches the
 * windup, the strike fires exactly once, with damage, force, range and angle taken from the same
 * count. Throughout, the body is held in place on the ground and its fall is slowed in the air.
 * The authority returns to the main state after the end lag, and the telegraph is released on
 * firing or in OnExit, whichever comes first.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>Serious Punch: windup → forward cone. The bigger the limiter, the stronger / wider / farther.</summary>
    public class SeriousPunchState : BaseState
    {
        private const float EndLag = 0.4f;
        private float windUp;
        private float duration;
        private bool fired;
        private SaitamaTelegraph telegraph;

        public override void OnEnter()
        {
            base.OnEnter();
            // The 0.1 s floor keeps the telegraph's fixedAge / windUp progress finite.
            windUp = Mathf.Max(0.1f, SaitamaSkillSystem.SeriousWindUp.Value);
            duration = windUp + EndLag;
            StartAimMode(duration);
            // Falls back to a plain animator trigger when the named clip can't play.
            if (!SaitamaAnim.PlayClip(characterBody, "SeriousCharge", windUp, true))
                SaitamaAnim.Trigger(characterBody, "Punch1");
            FxSystem.PlaySoundAt("serious_charge", characterBody.corePosition, 80f, isAuthority, 1f);
            FxSystem.PlaySoundAt("seriouspunchva", characterBody.corePosition, 80f, isAuthority, 1f);
            FxSystem.Shake(characterBody.corePosition, 0.25f, windUp);
            telegraph = SaitamaTelegraph.Create(characterBody);
        }

        public override void OnExit()
        {
            // Covers an interrupt before firing, which would otherwise leave the telegraph
            // running.
            if (telegraph) { telegraph.Stop(); telegraph = null; }
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Refreshing aim mode each tick keeps the body facing the aim until shortly after the
            // state ends.
            StartAimMode(0.5f);

            if (!fired && telegraph)
            {
                // Stacks are re-read every tick, so the preview grows if the limiter rises during
                // the windup.
                int stacks = characterBody ? characterBody.GetBuffCount(LimiterSystem.LimiterBuff) : 0;
                Ray aim = GetAimRay();
                // Drawn as the cone that hits: from its apex behind the aim origin, range + ApexBack long.
                telegraph.UpdateShape(
                    aim.origin - aim.direction * PunchUtil.ApexBack,
                    aim.direction,
                    SaitamaSkillSystem.SeriousConeAngle(stacks),
                    Mathf.Min(SaitamaSkillSystem.SeriousRangeAt(stacks) + PunchUtil.ApexBack, SaitamaTelegraph.MaxDrawRange.Value),
                    Mathf.Clamp01(fixedAge / windUp));
            }

            // The fired flag makes this run once, even though FixedUpdate continues through the
            // end lag.
            if (!fired && fixedAge >= windUp)
            {
                fired = true;
                if (telegraph) { telegraph.Stop(); telegraph = null; }
                if (!SaitamaAnim.PlayClip(characterBody, "SeriousHit", EndLag, true))
                    SaitamaAnim.Trigger(characterBody, "Punch2");
                int stacks = characterBody ? characterBody.GetBuffCount(LimiterSystem.LimiterBuff) : 0;
                float range = SaitamaSkillSystem.SeriousRangeAt(stacks);
                // Example: base 10, per-stack 2 and 3 stacks give 16 × damageStat; force grows the
                // same way but is capped at SeriousForceMax.
                float mult = SaitamaSkillSystem.SeriousBase.Value + stacks * SaitamaSkillSystem.SeriousPerStack.Value;
                float force = Mathf.Min(SaitamaSkillSystem.SeriousForceMax.Value,
                    SaitamaSkillSystem.SeriousForceBase.Value + stacks * SaitamaSkillSystem.SeriousForcePerStack.Value);
                float angle = SaitamaSkillSystem.SeriousConeAngle(stacks);
                Ray aim = GetAimRay();
                // The cone query gets half of the full angle, while the effect and the physics
                // push below receive the full angle.
                PunchUtil.Cone(characterBody, aim, damageStat * mult, RollCrit(), angle * 0.5f, range,
                    force, 1f, SaitamaSkillSystem.SeriousStun.Value);
                // Effect length is capped at 400 even when the hit range is larger.
                FxSystem.Play(FxKind.Serious, aim, 0f, isAuthority, Mathf.Min(range, 400f), angle, characterBody);
                ImpactFrameOverlay.Play(characterBody.corePosition, isAuthority);
                SaitamaPhysicsPush.Cone(aim.origin, aim.direction, range, angle);
                // Limiter is granted only on the server, and only when the gain setting is
                // positive.
                if (NetworkServer.active && SaitamaSkillSystem.SeriousLimiterGain.Value > 0)
                {
                    var ctrl = characterBody.GetComponent<SaitamaLimiterController>();
                    if (ctrl) ctrl.AddLimiter(SaitamaSkillSystem.SeriousLimiterGain.Value);
                }
            }

            if (characterMotor)
            {   // anchored — keep gravity while airborne so it doesn't turn into a hover.
                characterMotor.moveDirection = Vector3.zero;
                // On the ground only downward velocity survives, so the body can't slide or hop;
                // in the air, velocity is left to gravity and SlowFall.
                if (isAuthority && characterMotor.isGrounded)
                    characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, characterMotor.velocity.y), 0f);
            }
            SlowFall();
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>Serious Punch in the air caps the descent speed and slowly damps
        /// the lateral drift it already has.</summary>
        private void SlowFall()
        {
            // Example with cap 10, a fall of -30 and 0.02 s ticks: -30 + 1.8 = -28.2, still past
            // the cap, so the fall eases toward -10 over several ticks instead of snapping.
            // Lateral speed keeps 97% per tick.
            float cap = SaitamaSkillSystem.SeriousAirFall.Value;
            if (!isAuthority || !characterMotor || characterMotor.isGrounded || cap <= 0f) return;
            var stateMachine = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Body");
            // Skipped while the Body state machine is in SaitamaLeapState, so the leap's motion is
            // left alone.
            if (stateMachine && stateMachine.state is SaitamaLeapState) return;

            Vector3 vel = characterMotor.velocity;
            if (vel.y < -cap) vel.y = Mathf.Min(-cap, vel.y + 90f * Time.fixedDeltaTime);
            vel.x *= 0.97f;
            vel.z *= 0.97f;
            characterMotor.velocity = vel;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of PrioritySkill or higher can cut the punch short.
            return InterruptPriority.PrioritySkill;
        }
    }
}
