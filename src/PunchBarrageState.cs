using EntityStates;
using RoR2;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>
    /// Consecutive Punches: a hard burst of N hits in one key press. While the cast
    /// already stops you on the ground, this one is also allowed in the air; close to
    /// an enemy the body just hovers (low gravity) until the burst is over.
    /// </summary>
    public class PunchBarrageState : BaseState
    {
        private const float EndLag = 0.3f;
        private float interval;
        private int total;
        private int hits;
        private bool barrageClip;
        /// <summary>Whether an enemy came close to the aim lane (an actual connection
        /// attempt) — only then does the body hover in the air.</summary>
        private bool contact;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the spacing; it is floored at 0.1 so a near-zero stat cannot
            // blow the interval up or divide by zero.
            interval = SaitamaSkillSystem.BarrageInterval.Value / Mathf.Max(0.1f, attackSpeedStat);
            // At least one hit, so the final-hit branch always runs once.
            total = Mathf.Max(1, SaitamaSkillSystem.BarrageHits.Value);
            // the skin's whole barrage is one continuous animation, stretched over
            // the whole burst plus the end lag
            barrageClip = SaitamaAnim.PlayClip(characterBody, "Barrage", total * interval + EndLag, true);
            FxSystem.PlaySoundAt("barrage", characterBody.corePosition, 50f, isAuthority, 1f);
            FxSystem.PlaySoundAt("conspunches", characterBody.corePosition, 50f, isAuthority, 1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            StartAimMode(EndLag);

            // strikes are keyed to their position in the burst, so a dropped frame
            // never loses a hit — every one whose moment has passed fires now
            while (hits < total && fixedAge >= (hits + 1) * interval)
            {
                hits++;
                bool final = hits == total;
                // Without the single stretched clip, each hit triggers the next punch animation
                // instead.
                if (!barrageClip) SaitamaAnim.NextPunch(characterBody);
                float dmg = final ? SaitamaSkillSystem.BarrageFinalDamage.Value : SaitamaSkillSystem.BarrageHitDamage.Value;
                // Only the final hit uses the configured force; the others use a fixed 800.
                float force = final ? SaitamaSkillSystem.BarrageFinalForce.Value : 800f;
                PunchUtil.Hit(characterBody, GetAimRay(), damageStat * dmg, RollCrit(),
                    SaitamaSkillSystem.PunchRadius.Value, SaitamaSkillSystem.PunchReach.Value,
                    force, 1f);
                FxSystem.Play(final ? FxKind.BarrageFinal : FxKind.BarrageHit,
                    GetAimRay(), SaitamaSkillSystem.PunchReach.Value, isAuthority, 0f, 0f, characterBody);
                // Contact is latched on the first hit that finds an enemy near the lane and never
                // cleared, so hovering lasts for the rest of the state.
                if (isAuthority && !contact && EnemyInReach(GetAimRay())) contact = true;
            }

            if (contact) HoverInAir();

            // Both conditions must hold: every hit fired and the end lag elapsed after the last
            // one's scheduled time.
            if (isAuthority && hits >= total && fixedAge >= total * interval + EndLag)
                outer.SetNextStateToMain();
        }

        /// <summary>Is any living enemy close to the lane the barrage travels along?</summary>
        private bool EnemyInReach(Ray aim)
        {
            if (!characterBody || !characterBody.teamComponent) return false;
            TeamMask enemies = TeamMask.GetEnemyTeams(characterBody.teamComponent.teamIndex);
            float reach = SaitamaSkillSystem.PunchReach.Value;
            float radius = SaitamaSkillSystem.PunchRadius.Value;
            Vector3 dir = aim.direction;
            // Only team indices 0 to 5 are scanned; the enemy mask picks which of those count.
            for (int t = 0; t < 6; t++)
            {
                TeamIndex team = (TeamIndex)t;
                if (!enemies.HasTeam(team)) continue;
                foreach (TeamComponent mate in TeamComponent.GetTeamMembers(team))
                {
                    if (!mate || !mate.body) continue;
                    HealthComponent hc = mate.body.healthComponent;
                    if (!hc || !hc.alive) continue;
                    Vector3 rel = mate.body.corePosition - aim.origin;
                    // Projection along the aim is clamped to 0..reach, so the test is distance to
                    // a capsule segment, not an infinite ray; targets behind the origin are
                    // measured to the origin.
                    float along = Mathf.Clamp(Vector3.Dot(rel, dir), 0f, reach);
                    // The target's own body radius widens the test, so large enemies register from
                    // farther off.
                    if ((rel - dir * along).magnitude <= radius + mate.body.radius) return true;
                }
            }
            return false;
        }

        /// <summary>Mid-air uplift while the user is tagged with close-range target(s):
        /// gravity is reduced enough to hover, with a slow descent while striking.</summary>
        private void HoverInAir()
        {
            float cap = SaitamaSkillSystem.BarrageAirFall.Value;
            // Same guards as the serious punch fall: a cap of 0 or less disables hovering, and the
            // leap state keeps its own motion.
            if (!isAuthority || !characterMotor || characterMotor.isGrounded || cap <= 0f) return;
            var stateMachine = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (stateMachine && stateMachine.state is SaitamaLeapState) return;

            Vector3 vel = characterMotor.velocity;
            // Eases the fall toward the cap at 120 m/s², stronger than the serious punch, with 5%
            // lateral damping per tick.
            if (vel.y < -cap) vel.y = Mathf.Min(-cap, vel.y + 120f * Time.fixedDeltaTime);
            vel.x *= 0.95f;
            vel.z *= 0.95f;
            characterMotor.velocity = vel;
        }

        public override void OnExit()
        {
            if (barrageClip) SaitamaAnim.StopClip(characterBody);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Death priority means only death interrupts the burst once started.
            return InterruptPriority.Death;
        }
    }
}
