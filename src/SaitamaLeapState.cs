/*
 * Runs a player leap as an entity state in three phases. Crouch holds the body still while reading
 * the aim, Dash drives velocity along the aim for dashSeconds with a slowing tail, and Fall bleeds
 * off speed by friction until landing or a timeout. During Dash and Fall the body rams enemies
 * through LeapSystem.Strike, a utility-key press can rebound off the nearest surface into a new
 * Dash, and the other skills can still be fired. Input, movement and rebounds run on the
 * authority, while damage and jogging points run on the server. OnExit removes the rebound skill
 * override that Launch may set and drains the utility's stock.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    // Прыжок: короткая стойка, затем рывок по взгляду и падение; в воздухе — отскоки от поверхностей.
    public class SaitamaLeapState : BaseState
    {
        /// <summary>
        /// Phases run Crouch, then Dash, then Fall, except that a rebound sends Fall back to Dash.
        /// </summary>
        private enum Phase { Crouch, Dash, Fall }

        private Phase phase;
        private int stacks;
        private float phaseTime;
        private float airTime;
        private float speed;
        private float dashSpeed;
        private float dashSeconds;
        private Vector3 direction;
        private Vector3 lastPos;
        private Vector3 startPos;
        private bool crit;
        private string endReason = "";
        /// <summary>
        /// Starts true, so a key already held when the state begins does not count as a press.
        /// </summary>
        private bool lastPressed = true;
        private int kicksLeft;
        /// <summary>
        /// Starts large, so the first rebound is never blocked by the cooldown.
        /// </summary>
        private float sinceKick = 999f;
        /// <summary>
        /// The same set is passed to every Strike call for the whole leap, rebounds included.
        /// </summary>
        private readonly HashSet<HealthComponent> ramHit = new HashSet<HealthComponent>();
        private Vector3 trailLast;
        private float trailTimer;
        private bool trailInit;
        private bool overrideSet;
        private bool lastM2;
        private bool lastR;

        public override void OnEnter()
        {
            base.OnEnter();
            stacks = characterBody.GetBuffCount(LimiterSystem.LimiterBuff);
            crit = base.RollCrit();
            float need = LeapSystem.DistanceAt(stacks);
            float divisor = 1f + stacks * Mathf.Max(0f, LeapSystem.DashSpeedPerStack.Value);
            float maxSpeed = Mathf.Max(10f, LeapSystem.DashMaxSpeed.Value);
            // Не короче задуманного и не быстрее, чем позволяет лимит скорости.
            dashSeconds = Mathf.Max(0.1f, LeapSystem.DashSeconds.Value / divisor,
                need / (0.8f * maxSpeed));
            // The 0.8 roughly matches the average of the Dash speed shape (1 for the first half,
            // about 0.65 on average for the second), so the distance travelled is close to need.
            // For example, need 40, DashSeconds 0.5 and a limit of 100 give dashSeconds 0.5 and a
            // speed of 100. dashSpeed keeps this value for rebounds.
            speed = dashSpeed = need / dashSeconds / 0.8f;
            phase = Phase.Crouch;
            kicksLeft = Mathf.Max(0, LeapSystem.WallKicks.Value);
            direction = base.GetAimRay().direction;
            StartAimMode(0.5f, false);
            SaitamaAnim.PlayClip(characterBody, "LeapCrouch", LeapSystem.Crouch.Value, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            phaseTime += Time.fixedDeltaTime;
            sinceKick += Time.fixedDeltaTime;
            if (phase != Phase.Crouch) TrailUpdate();

            if (isAuthority && inputBank)
            {
                bool down = inputBank.skill3.down;
                // Catches only the frame the key goes down.
                bool pressed = down && !lastPressed;
                lastPressed = down;
                // A successful rebound uses one utility charge if there is one.
                if (pressed && phase != Phase.Crouch && RequestKick())
                {
                    SkillLocator sl = characterBody.skillLocator;
                    if (sl && sl.utility && sl.utility.stock > 0) sl.utility.DeductStock(1);
                }
            }

            if (isAuthority && inputBank && characterBody.skillLocator) UseAbilities();

            switch (phase)
            {
                case Phase.Crouch:
                    direction = inputBank ? inputBank.aimDirection : direction;
                    if (isAuthority && characterMotor)
                    {
                        Vector3 v = characterMotor.velocity;
                        // Removes horizontal motion and any upward motion, while still letting the
                        // body fall.
                        characterMotor.velocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f);
                    }
                    if (phaseTime >= LeapSystem.Crouch.Value) Launch();
                    break;

                case Phase.Dash:
                    airTime += Time.fixedDeltaTime;
                    if (isAuthority && characterMotor)
                    {
                        // Первая половина рывка на полной скорости, затем плавное замедление.
                        float t = Mathf.Clamp01(phaseTime / dashSeconds);
                        // For example, t = 0.75 gives a smoothstep of 0.5, so the speed is 0.65 of
                        // full.
                        float shape = t < 0.5f
                            ? 1f
                            : Mathf.Lerp(1f, 0.3f, Mathf.SmoothStep(0f, 1f, (t - 0.5f) * 2f));
                        characterMotor.velocity = direction * speed * shape;
                        if (phaseTime >= dashSeconds)
                        {
                            phase = Phase.Fall; phaseTime = 0f;
                        }
                        else if (airTime > 0.1f && characterMotor.isGrounded && direction.y < -0.25f)
                            Finish();
                        else if (phaseTime > 0.15f
                                 && (transform.position - lastPos).magnitude
                                 < speed * shape * Time.fixedDeltaTime * 0.3f)
                        {
                            phase = Phase.Fall; phaseTime = 0f;
                            endReason = "рывок оборвался (препятствие)";
                            characterMotor.velocity = Vector3.zero;
                        }
                        lastPos = transform.position;
                    }
                    Ram();
                    break;

                case Phase.Fall:
                    airTime += Time.fixedDeltaTime;
                    if (isAuthority && characterMotor)
                    {
                        // Горизонталь и подъём гасятся трением, управление не перехватывается.
                        Vector3 v = characterMotor.velocity;
                        // At a 0.02 s tick k is 0.95, which leaves about 8% of horizontal speed
                        // after one second. The Max keeps a long tick from flipping the sign.
                        float k = Mathf.Max(0f, 1f - 2.5f * Time.fixedDeltaTime);
                        v.x *= k; v.z *= k;
                        // Only rising speed is damped, so gravity acts on a fall unchanged.
                        if (v.y > 0f) v.y *= k;
                        characterMotor.velocity = v;
                        // airTime includes the dash, so the state also ends 12 s after a full dash
                        // even without landing.
                        if (characterMotor.isGrounded || airTime > dashSeconds + 12f)
                            Finish();
                    }
                    Ram();
                    break;
            }
        }

        private void TrailUpdate()
        {
            Vector3 pos = transform.position;
            // The first call only records the position.
            if (!trailInit)
            {
                trailInit = true;
                trailLast = pos;
                return;
            }
            trailTimer += Time.fixedDeltaTime;
            if (trailTimer < 0.04f) return; // не чаще 25 раз в секунду
            Vector3 moved = pos - trailLast;
            // Average speed since the last sample. Below 15 m/s no trail is drawn.
            float sp = moved.magnitude / trailTimer;
            trailLast = pos;
            trailTimer = 0f;
            if (sp < 15f) return;
            SaitamaParticles.Trail(characterBody.corePosition, moved, sp);
        }

        private void UseAbilities()
        {
            SkillLocator sl = characterBody.skillLocator;
            bool m2 = inputBank.skill2.down;
            bool r = inputBank.skill4.down;
            try
            {
                // ЛКМ — удержанием, ПКМ и R — по нажатию.
                if (inputBank.skill1.down && sl.primary) sl.primary.ExecuteIfReady();
                if (m2 && !lastM2 && sl.secondary) sl.secondary.ExecuteIfReady();
                if (r && !lastR && sl.special) sl.special.ExecuteIfReady();
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("Leap: способности: " + e.Message);
            }
            // The previous key states update even after an exception, so a held key does not fire
            // again.
            lastM2 = m2;
            lastR = r;
        }

        private bool FindSurface(out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            float reach = Mathf.Max(0.5f, LeapSystem.WallKickReach.Value);
            Vector3 from = characterBody.corePosition;
            float best = float.MaxValue;
            bool any = false;
            // Tests 26 directions, the cube grid around the body minus its centre: faces, edges
            // and corners. It keeps the closest world hit within reach, which is never below 0.5
            // m.
            for (int i = 0; i < 27; i++)
            {
                int x = i % 3 - 1, y = (i / 3) % 3 - 1, z = i / 9 - 1;
                if (x == 0 && y == 0 && z == 0) continue;
                Vector3 d = new Vector3(x, y, z).normalized;
                if (Physics.SphereCast(from, 0.4f, d, out RaycastHit hit, reach,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && hit.distance < best)
                {
                    best = hit.distance;
                    point = hit.point;
                    normal = hit.normal;
                    any = true;
                }
            }
            // When false, point is zero and normal is up.
            return any;
        }

        // Отскок от ближайшей поверхности по взгляду. Нет поверхности — ничего не расходуется.
        public bool RequestKick()
        {
            // Rebounds need a phase past Crouch, a charge left, the cooldown elapsed and at least
            // 0.1 s in the air.
            if (phase == Phase.Crouch || kicksLeft <= 0 || sinceKick < LeapSystem.WallKickCooldown.Value
                || airTime < 0.1f)
                return false;
            return TryWallKick();
        }

        private bool TryWallKick()
        {
            Vector3 point, normal;
            if (!FindSurface(out point, out normal)) return false;
            Vector3 aim = inputBank.aimDirection;
            // Взгляд в стену доворачивается: не меньше ~11° от поверхности.
            float into = Vector3.Dot(aim, normal);
            // Pushes the aim along the normal until its dot with the normal is about 0.2. For
            // example, aiming straight into the wall (dot -1) gives 0.2 times the normal, which
            // normalises to straight away from the wall.
            if (into < 0.2f) aim = (aim + normal * (0.2f - into)).normalized;
            direction = aim;
            kicksLeft--;
            sinceKick = 0f;
            GiveJogging(LeapSystem.JoggingPerRebound.Value);
            phase = Phase.Dash;
            // Resetting phaseTime replays the full dash profile. airTime is not reset, so the Fall
            // timeout still counts from the first launch.
            phaseTime = 0f;
            // Every rebound flies at the first dash's speed times WallKickSpeed. The 0.1 floor
            // stops it from collapsing to zero.
            speed = dashSpeed * Mathf.Max(0.1f, LeapSystem.WallKickSpeed.Value);
            lastPos = transform.position;
            endReason = "";
            if (characterMotor)
            {
                // Stops the motor treating the body as grounded for 0.1 s, so the new velocity
                // carries it off the surface.
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = direction * speed;
            }
            SaitamaAnim.PlayClip(characterBody, "LeapDash", 10f, true);
            FxSystem.PlaySoundAt("leap", point, 60f, isAuthority, 1f);
            FxSystem.Shake(point, 0.3f, 0.2f);
            SaitamaParticles.DustRing(point + normal * 0.2f, 10, 4f, 0.9f,
                SaitamaParticles.DustColor(0.6f));
            return true;
        }

        private void Launch()
        {
            phase = Phase.Dash;
            phaseTime = 0f;
            // A near-level aim is raised to a y of 0.12, about 7° up, so the dash leaves the
            // ground. A steeper downward aim is kept, which allows the landing rule in Dash to end
            // the leap.
            if (direction.y > -0.25f && direction.y < 0.12f)
            {
                direction = new Vector3(direction.x, 0.12f, direction.z).normalized;
            }
            lastPos = transform.position;
            startPos = transform.position;
            GiveJogging(LeapSystem.JoggingPerLeap.Value);
            // The rebound skill is swapped in only when rebounds are allowed and its skill def
            // exists. overrideSet tells OnExit to undo it.
            if (kicksLeft > 0 && characterBody.skillLocator && characterBody.skillLocator.utility
                && LeapSystem.ReboundSkill)
            {
                characterBody.skillLocator.utility.SetSkillOverride(
                    this, LeapSystem.ReboundSkill, GenericSkill.SkillOverridePriority.Contextual);
                overrideSet = true;
            }
            SaitamaAnim.PlayClip(characterBody, "LeapDash", 10f, true);
            FxSystem.PlaySoundAt("leap", characterBody.corePosition, 60f, isAuthority, 1f);
            FxSystem.Shake(characterBody.corePosition, 0.4f, 0.25f);
            if (isAuthority && characterMotor)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity = direction * speed;
            }
        }

        // endReason остаётся диагностическим: почему рывок оборвался.
        private void Finish()
        {
            // Leaving the state runs OnExit, which clears the override and drains the charges.
            outer.SetNextStateToMain();
        }

        // Начисляет очки бега контроллеру лимитера (только на сервере).
        private void GiveJogging(int points)
        {
            // Zero or negative points are ignored.
            if (!NetworkServer.active || points <= 0 || !characterBody) return;
            SaitamaLimiterController ctrl = characterBody.GetComponent<SaitamaLimiterController>();
            if (ctrl) ctrl.AddJoggingPoints(points);
        }

        // Таран: урон вокруг тела по ходу рывка.
        private void Ram()
        {
            if (!NetworkServer.active) return;
            // Falls back to world forward when direction is near zero.
            Vector3 dir = direction.sqrMagnitude > 0.01f ? direction.normalized : Vector3.forward;
            // Damage is the body's damage stat times the ram multiplier for the current stack
            // count.
            float dmg = damageStat * LeapSystem.RamAt(stacks);
            LeapSystem.Strike(characterBody, characterBody.corePosition, LeapSystem.RamRadius.Value,
                dmg, crit, dir, LeapSystem.RamForce.Value, ramHit);
        }

        public override void OnExit()
        {
            if (overrideSet && characterBody.skillLocator && characterBody.skillLocator.utility)
            {
                GenericSkill u = characterBody.skillLocator.utility;
                u.UnsetSkillOverride(this, LeapSystem.ReboundSkill,
                    GenericSkill.SkillOverridePriority.Contextual);
                // Снять заряды и сбросить отсчёт, чтобы после прыжка был полный откат.
                if (isAuthority)
                    try
                    {
                        // Limits the drain to five charges.
                        int guard = 5;
                        while (u.stock > 0 && guard-- > 0) u.DeductStock(1);
                        // Restarts the recharge timer from zero.
                        u.rechargeStopwatch = 0f;
                    }
                    catch (Exception e)
                    {
                        LimiterSystem.Log.LogWarning("Leap: не удалось запустить перезарядку: " + e.Message);
                    }
            }
            SaitamaAnim.StopClip(characterBody);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Frozen is a high priority, so only states allowed to interrupt at that level can
            // replace the leap.
            return InterruptPriority.Frozen;
        }
    }
}
