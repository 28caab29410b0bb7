/*
 * Drives a character model's Animator each frame from the CharacterBody above it. Update picks one
 * base-layer state from, in order of priority, a timed clip, falling, sprinting, running and idle,
 * and cross-fades to it only when the choice changes. It also scales playback speed with
 * horizontal velocity and fires footstep effects when the Run or Sprint cycle passes configured
 * phases. PlayClip and StopClip let other code override the state through the shared clipName and
 * clipUntil fields. LateUpdate reads the same fields to tilt the model along its velocity while a
 * LeapDash clip runs.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>
    /// The high execution order makes Update and LateUpdate run after those of scripts with a lower
    /// order.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class SaitamaAnimDriver : MonoBehaviour
    {
        private Animator animator;
        private CharacterBody body;
        /// <summary>
        /// Set once, on the first Update that has a controller, when the controller declares a
        /// parameter of that name; SetBool is only called for parameters that exist.
        /// </summary>
        private bool hasMoving;
        private bool hasSprinting;
        /// <summary>
        /// One-shot guard so LinkHurtBoxGroup runs on the first Update that has both an animator
        /// controller and a body.
        /// </summary>
        private bool linked;
        private bool warnedNoController;
        private bool initialized;

        /// <summary>
        /// Name of the state last cross-faded to; clearing it makes the next Update cross-fade
        /// again even if the target name is unchanged.
        /// </summary>
        private string currentState = "";
        private string clipName = "";
        /// <summary>
        /// Time.time until which clipName overrides the chosen state; a clip counts as active only
        /// while Time.time is below it, so 0 ends any clip.
        /// </summary>
        private float clipUntil;
        private bool clipRestart;
        /// <summary>
        /// Seconds since the body was last grounded; it resets to 0 on any grounded frame.
        /// </summary>
        private float airTime;
        /// <summary>
        /// State names already reported as absent, so each missing name is logged once.
        /// </summary>
        private readonly HashSet<string> missing = new HashSet<string>();
        /// <summary>
        /// shortNameHash of the Run or Sprint state whose phase is being tracked; 0 means tracking
        /// restarts on the next walking frame.
        /// </summary>
        private int stepStateHash;
        private float lastStepPhase;
        /// <summary>
        /// Config string last parsed; stepPhases is rebuilt only when the string changes.
        /// </summary>
        private string stepFramesCache;
        private float[] stepPhases = new float[0];
        /// <summary>
        /// Time.time of the last footstep effect, used to enforce FootstepInterval.
        /// </summary>
        private float lastAnimStep;
        private Cloth[] cloths;
        /// <summary>
        /// The two fields below detect the frame a clip ends and remember which clip it was.
        /// </summary>
        private bool lastClipActive;
        private string lastClipName = "";



        /// <summary>
        /// Starts true, so a body that spawns in the air does not count as taking off on its first
        /// frame.
        /// </summary>
        private bool wasGrounded = true;

        // надёжное обнаружение состояний по ХЭШУ ИМЕНИ --

        private static readonly int RunHash = Animator.StringToHash("Armature|Run");
        /// <summary>
        /// The controller's state names carry the "Armature|" prefix, so these hashes are compared
        /// with shortNameHash.
        /// </summary>
        private static readonly int SprintHash = Animator.StringToHash("Armature|Sprint");
        /// <summary>
        /// Static and shared by every driver: a body is added while animation footsteps are enabled
        /// and removed when they are disabled or its driver is destroyed.
        /// </summary>
        public static readonly HashSet<CharacterBody> StepBodies = new HashSet<CharacterBody>();

        private void OnDestroy()
        {
            if (body) StepBodies.Remove(body);
        }

        // скорость анимации по реальной скорости — на высокой скорости бег крутится быстрее
        private void UpdateAnimSpeed(bool clipActive)
        {
            // Stays 1 when scaling is off, a clip is playing or the state is not Run or Sprint, so
            // the speed eases back to normal.
            float target = 1f;
            if (SaitamaParticles.AnimSpeedScale != null && SaitamaParticles.AnimSpeedScale.Value
                && !clipActive && (currentState == "Run" || currentState == "Sprint") && body.characterMotor)
            {
                Vector3 v = body.characterMotor.velocity;
                v.y = 0;
                // Example: a reference of 7 at a planar speed of 14 gives ratio 2, and with
                // exponent 0.5 a target of about 1.41 before clamping. The floors keep the
                // division and Pow finite at zero speed.
                float reference = Mathf.Max(1f,
                    currentState == "Sprint" ? SaitamaParticles.SprintReferenceSpeed.Value : SaitamaParticles.RunReferenceSpeed.Value);
                float ratio = Mathf.Max(0.01f, v.magnitude / reference);
                target = Mathf.Clamp(Mathf.Pow(ratio, SaitamaParticles.AnimSpeedExponent.Value),
                    0.8f, Mathf.Max(1f, SaitamaParticles.AnimSpeedMax.Value));
            }
            // Frame-rate independent smoothing: at 60 fps each frame closes about 18% of the gap
            // to the target. A clip starts at 1 at once, so its first frames are not sped up.
            animator.speed = clipActive ? 1f : Mathf.Lerp(animator.speed, target, 1f - Mathf.Exp(-12f * Time.deltaTime));
        }

        /// <summary>
        /// Converts configured frame numbers into cycle phases and emits a footstep each time the
        /// grounded Run or Sprint cycle passes one of them.
        /// </summary>
        private void UpdateFootsteps(bool grounded, bool clipActive)
        {
            if (SaitamaParticles.FootstepsFromAnimation == null || !SaitamaParticles.FootstepsFromAnimation.Value)
            {
                StepBodies.Remove(body);
                return;
            }
            StepBodies.Add(body);

            // A null setting becomes empty; its single empty part fails TryParse, so no phases are
            // produced.
            string frames = SaitamaParticles.FootstepFrames.Value ?? "";
            if (frames != stepFramesCache)
            {
                stepFramesCache = frames;
                List<float> phases = new List<float>();
                // Example: a cycle of 24 frames with "6,18" gives phases 0.25 and 0.75, and frame
                // 30 wraps to 0.25. The total is floored at 1.
                float total = Mathf.Max(1, SaitamaParticles.FootstepCycleFrames.Value);
                foreach (string part in frames.Split(','))
                {
                    if (float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float frame))
                        phases.Add(Mathf.Repeat(frame / total, 1f));
                }
                stepPhases = phases.ToArray();
            }

            // During a transition the destination state is read, so steps follow the state being
            // blended into.
            AnimatorStateInfo state = animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            bool walking = !clipActive && grounded && (state.shortNameHash == RunHash || state.shortNameHash == SprintHash);
            if (!walking)
            {
                stepStateHash = 0;
                return;
            }
            // normalizedTime counts completed loops in its integer part; Repeat keeps only the
            // fraction.
            float phase = Mathf.Repeat(state.normalizedTime, 1f);
            if (stepStateHash != state.shortNameHash)
            {
                // пошёл заново — стартовую позу не считаем шагом
                stepStateHash = state.shortNameHash;
                lastStepPhase = phase;
                return;
            }
            // Example of the wrap case: the last phase was 0.9 and this phase is 0.1, so a step
            // phase of 0.05 or 0.95 counts as crossed.
            foreach (float p in stepPhases)
            {
                // фаза шага попала в отрезок между прошлым и этим кадром
                bool crossed = phase >= lastStepPhase
                    ? (lastStepPhase < p && p <= phase)
                    : (p > lastStepPhase || p <= phase); // цикл перевалил через 1.0
                if (!crossed) continue;
                // Fallback speed passed to the effect when the body has no motor.
                float speed = 6f;
                if (body.characterMotor) { Vector3 v = body.characterMotor.velocity; v.y = 0; speed = v.magnitude; }
                // A crossing inside the interval is consumed without an effect.
                if (Time.time - lastAnimStep >= SaitamaParticles.FootstepInterval.Value)
                {
                    lastAnimStep = Time.time;
                    SaitamaParticles.Footstep(body.gameObject, body.footPosition, speed);
                }
                // At most one footstep per frame, even when a long frame crosses several phases.
                break;
            }
            lastStepPhase = phase;
        }

        // поставить короткий клип поверх (вобрал, толкнулся) — бег возобновляется сам
        public bool PlayClip(string name, float seconds, bool restart)
        {
            // Returns false and leaves the current clip untouched when there is no animator or the
            // state cannot be resolved.
            if (!animator || !Resolve(name, out _)) return false;
            clipName = name;
            // The clip overrides movement states until this time; Death passes 100 seconds to hold
            // it.
            clipUntil = Time.time + seconds;
            clipRestart = restart;
            currentState = ""; // заставить перезаписать состояние
            return true;
        }

        // перезапуск ткани после окончания клипа
        private void ResetCloth()
        {
            // Collected once, inactive children included; Cloth added to the model later is not
            // picked up.
            if (cloths == null) cloths = GetComponentsInChildren<Cloth>(true);
            foreach (Cloth cloth in cloths)
            {
                if (!cloth) continue;
                // Toggling the component and clearing transform motion restarts the simulation, so
                // the cloth does not react to how the clip moved the model.
                cloth.enabled = false;
                cloth.enabled = true;
                cloth.ClearTransformMotion();
            }
        }

        /// <summary>
        /// Only the deadline is cleared; the next Update picks a movement state and cross-fades to
        /// it because it differs from the clip name.
        /// </summary>
        public void StopClip() { clipUntil = 0; }

        /// <summary>
        /// Tries the prefixed name first, then the bare name; when both are absent the name is
        /// logged once and hash holds the bare-name hash.
        /// </summary>
        private bool Resolve(string name, out int hash)
        {
            hash = Animator.StringToHash("Armature|" + name);
            if (animator.HasState(0, hash)) return true;
            hash = Animator.StringToHash(name);
            if (animator.HasState(0, hash)) return true;
            if (missing.Add(name)) LimiterSystem.Log.LogWarning("Анимация: в контроллере нет состояния " + name);
            return false;
        }

        // плавный переход между состояниями главного слоя
        private void CrossTo(string name, float fade)
        {
            // A restart clip that is still active replays from frame 0 even if it is already
            // playing; any other change blends over the given fade time.
            if (!Resolve(name, out int hash)) return;
            if (clipRestart && name == clipName && Time.time < clipUntil)
                animator.Play(hash, 0, 0f); // на ударе — с первого кадра, не накладывается
            else
                animator.CrossFadeInFixedTime(hash, fade, 0);
        }

        /// <summary>
        /// The animator is taken from this object and the body from its parents; Update and
        /// LateUpdate do nothing if either is missing.
        /// </summary>
        private void Awake()
        {
            animator = GetComponent<Animator>();
            body = GetComponentInParent<CharacterBody>();
        }



        // наклон модели по направлению полёта во время рывка
        private float pitch;
        /// <summary>
        /// Marks that the Death clip has been started for the current death, so it is not restarted
        /// each frame.
        /// </summary>
        private bool deadPlayed;

        private void LateUpdate()
        {
            if (!body) return;
            // The tilt applies only while a LeapDash clip is active.
            bool leaping = clipName == "LeapDash" && Time.time < clipUntil;
            float desired = 0f;
            if (leaping && body.characterMotor)
            {
                Vector3 v = body.characterMotor.velocity;
                // Below 2 units per second the previous pitch is held. Otherwise pitch is minus
                // the climb angle: straight up gives -90, level flight 0, and a 30-degree dive
                // gives +30.
                if (v.magnitude > 2f)
                    desired = -Mathf.Asin(Mathf.Clamp(v.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                else
                    desired = pitch;
            }

            // Once the clip ends, desired is 0 and the tilt eases back out.
            pitch = Mathf.Lerp(pitch, desired, 1f - Mathf.Exp(-14f * Time.deltaTime));
            // Near-zero pitch leaves the transform untouched.
            if (Mathf.Abs(pitch) < 0.3f) return;

            Quaternion rot = transform.rotation;
            Vector3 root = transform.position;
            // Pivot at half the model height above the root, so the model turns about its middle
            // rather than its feet.
            Vector3 animPivot = root + Vector3.up * (ModelHeightForPivot * 0.5f);
            Quaternion pitched = Quaternion.AngleAxis(pitch, rot * Vector3.right) * rot;
            transform.rotation = pitched;
            // Pitched times the inverse of rot is just the pitch rotation, so the root offset is
            // swung around the pivot by that angle.
            transform.position = animPivot + pitched * (Quaternion.Inverse(rot) * (root - animPivot));
        }

        /// <summary>
        /// Falls back to 1.8 when the setting is absent or not positive.
        /// </summary>
        private float ModelHeightForPivot =>
            SaitamaModelSystem.ModelHeight != null && SaitamaModelSystem.ModelHeight.Value > 0f
                ? SaitamaModelSystem.ModelHeight.Value
                : 1.8f;

        // связать группу хитбоксов с телом: без этого левел/дамаг в игре не видят модель
        private void LinkHurtBoxGroup()
        {
            // Needs a HurtBoxGroup on this same object and a body; otherwise nothing is linked.
            HurtBoxGroup group = GetComponent<HurtBoxGroup>();
            if (!group || !body) return;

            // записываем напрямую — без этого поля тела остаются пустыми
            // и левелинг/урон в игре не видят модель
            try
            {
                System.Type t = typeof(CharacterBody);
                System.Reflection.BindingFlags all =
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic;

                // Each of the three writes runs only when the member exists and is still null, so
                // an existing assignment is kept. A failure is logged and Update continues.
                System.Reflection.FieldInfo field = t.GetField("hurtBoxGroup", all);
                if (field != null && field.GetValue(body) == null)
                    field.SetValue(body, group);

                System.Reflection.PropertyInfo prop = t.GetProperty("hurtBoxGroup", all);
                if (prop != null && prop.CanWrite && prop.GetValue(body) == null)
                    prop.SetValue(body, group);

                // авто-свойство мог сгенерировать компилятор под своим именем
                System.Reflection.FieldInfo backing = t.GetField("<hurtBoxGroup>k__BackingField", all);
                if (backing != null && backing.GetValue(body) == null)
                    backing.SetValue(body, group);
            }
            catch (System.Exception ex)
            {
                LimiterSystem.Log.LogWarning("Хитбоксы: не удалось связать тело с группой: " + ex.Message);
            }

            int boxes = group.hurtBoxes != null ? group.hurtBoxes.Length : 0;
            HurtBox main = group.mainHurtBox;
        }

        private bool loggedUpdate;

        /// <summary>
        /// Checks the animator, its controller and the body, does one-time setup, derives moving,
        /// sprinting, death and airborne flags, picks the state, then updates speed and footsteps.
        /// </summary>
        private void Update()
        {
            if (!loggedUpdate)
            {
                loggedUpdate = true;
            }
            if (!animator) return;
            if (!animator.runtimeAnimatorController)
            {
                if (!warnedNoController)
                {
                    warnedNoController = true;
                    LimiterSystem.Log.LogWarning("Аним: у Animator нет контроллера (в бандле он потерялся)");
                }

                return;
            }

            if (!body) return;

            if (!initialized)
            {
                initialized = true;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (AnimatorControllerParameter nextPar in animator.parameters)
                {
                    sb.Append(nextPar.name).Append(' ');
                    if (nextPar.name == "moving") hasMoving = true;
                    if (nextPar.name == "sprinting") hasSprinting = true;
                }

                System.Text.StringBuilder st = new System.Text.StringBuilder();
                // Resolving every expected state name here logs one warning for each one the
                // controller lacks.
                foreach (string nm in new[]
                         {
                             "Idle", "Run", "Sprint", "Punch1", "Punch2", "Lobby", "Fall", "Barrage", "SeriousCharge",
                             "SeriousHit", "LeapCrouch", "LeapDash", "Pushups", "Squats", "Situps", "Death", "Jump"
                         })
                    st.Append(nm).Append('=').Append(Resolve(nm, out _)).Append(' ');
            }

            if (!linked)
            {
                linked = true;
                LinkHurtBoxGroup();
            }

            // Moving counts either steering input or more than 1 unit per second of planar
            // velocity.
            bool moving = false;
            if (body.inputBank && body.inputBank.moveVector.sqrMagnitude > 0.01f) moving = true;
            if (body.characterMotor)
            {
                Vector3 planar = body.characterMotor.velocity;
                planar.y = 0f;
                if (planar.sqrMagnitude > 1f) moving = true;
            }

            bool sprinting = moving && body.isSprinting;
            if (hasMoving) animator.SetBool("moving", moving);
            if (hasSprinting) animator.SetBool("sprinting", sprinting);

            // Death plays once per death; when the body is alive again the clip is stopped so
            // movement states resume.
            bool dead = body.healthComponent && !body.healthComponent.alive;
            if (dead && !deadPlayed)
            {
                deadPlayed = true;
                PlayClip("Death", 100f, true);
            }
            else if (!dead && deadPlayed)
            {
                deadPlayed = false;
                StopClip();
            }

            bool onGround = !body.characterMotor || body.characterMotor.isGrounded;
            // Jump plays only on the frame of takeoff with upward speed above 3, when no clip is
            // active and the body is alive.
            if (wasGrounded && !onGround && body.characterMotor && body.characterMotor.velocity.y > 3f
                && Time.time >= clipUntil && !dead)
                PlayClip("Jump", 0.3f, true);
            wasGrounded = onGround;
            bool grounded = !body.characterMotor || body.characterMotor.isGrounded;
            airTime = grounded ? 0f : airTime + Time.deltaTime;
            // Falling starts only after a quarter second in the air and only if the controller has
            // a Fall state; the set check skips Resolve once Fall is known to be missing.
            bool airborne = airTime > 0.25f && !missing.Contains("Fall") && Resolve("Fall", out _);

            bool clipActive = Time.time < clipUntil;
            // Cloth is reset when a clip ends, except after Punch clips.
            if (lastClipActive && !clipActive && !lastClipName.StartsWith("Punch")) ResetCloth();
            lastClipActive = clipActive;
            if (clipActive) lastClipName = clipName;
            string target = clipActive ? clipName :
                airborne ? "Fall" :
                sprinting ? "Sprint" :
                moving ? "Run" : "Idle";
            if (target != currentState)
            {
                currentState = target;
                // Restart clips fade in 0.03 seconds, everything else in 0.1.
                CrossTo(target, clipActive && clipRestart ? 0.03f : 0.1f);
            }

            UpdateAnimSpeed(clipActive);
            UpdateFootsteps(grounded, clipActive);
        }
    }
}
