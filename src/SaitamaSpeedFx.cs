/*
 * Tracks how fast the locally controlled, living body moves and turns that into a smoothed 0..1
 * amount in Update. LateUpdate uses that amount to widen the field of view of the camera rig
 * targeting this object, and OnGUI uses it to draw radial streaks around the screen centre. The
 * amount is the only state the callbacks share, and it eases back to zero when the effect is off
 * or the body isn't the local live player.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.ObjectModel;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>Speed effect for the local player: the FOV widens and speed lines
    /// are drawn at the screen edges while moving fast.</summary>
    [DefaultExecutionOrder(32000)]
    public class SaitamaSpeedFx : MonoBehaviour
    {
        /// <summary>
        /// Static, so one Bind call configures every instance; Enabled stays null until Bind runs,
        /// and each callback treats null as off.
        /// </summary>
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> FovBonus;
        private static ConfigEntry<float> StartSpeed;
        private static ConfigEntry<float> FullSpeed;
        private static ConfigEntry<bool> LinesEnabled;
        private static ConfigEntry<float> LineAlpha;
        private static ConfigEntry<float> Smoothing;

        private CharacterBody body;
        /// <summary>
        /// Smoothed effect strength in 0..1, written only by Update.
        /// </summary>
        private float amount;
        private float lastBase;
        /// <summary>
        /// Starts at -1 so the first comparison in LateUpdate never matches and the base FOV is
        /// read from the camera.
        /// </summary>
        private float lastApplied = -1f;
        private Texture2D white;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("SpeedFx", "Enabled", true, "Эффект скорости: расширение FOV и линии по краям экрана при быстром движении");
            FovBonus = config.Bind("SpeedFx", "FovBonusDegrees", 18f, "На сколько градусов расширяется FOV на полной скорости");
            StartSpeed = config.Bind("SpeedFx", "StartSpeed", 20f, "С какой скорости (м/с) начинается эффект");
            FullSpeed = config.Bind("SpeedFx", "FullSpeed", 70f, "На какой скорости (м/с) эффект достигает максимума");
            LinesEnabled = config.Bind("SpeedFx", "Lines", true, "Рисовать линии скорости по краям экрана");
            LineAlpha = config.Bind("SpeedFx", "LineAlpha", 0.5f, "Максимальная яркость линий (0..1)");
            Smoothing = config.Bind("SpeedFx", "Smoothing", 6f, "Плавность нарастания и спада эффекта (больше = быстрее реагирует)");
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private bool IsLocalPlayer()
        {
            // Authority plus a live health component decides who sees the effect; a dead or remote
            // body makes it fade out.
            return body && body.hasEffectiveAuthority && body.healthComponent && body.healthComponent.alive;
        }

        private float CurrentSpeed()
        {
            CharacterMotor motor = body.characterMotor;
            return motor ? motor.velocity.magnitude : 0f;
        }

        private void Update()
        {
            if (Enabled == null || !Enabled.Value || !IsLocalPlayer())
            {
                // Fades at 4 units per second, so full strength clears in 0.25 s; unscaled time
                // keeps the fade going when game time is slowed or paused.
                amount = Mathf.MoveTowards(amount, 0f, Time.unscaledDeltaTime * 4f);
                return;
            }

            // The span is at least 1, so equal or inverted speed settings can't divide by zero.
            float span = Mathf.Max(1f, FullSpeed.Value - StartSpeed.Value);
            float target = Mathf.Clamp01((CurrentSpeed() - StartSpeed.Value) / span);
            // Smoothstep easing: with the defaults 20 and 70 m/s, 57.5 m/s gives a linear 0.75 and
            // an eased 0.5625 × 1.5 = 0.84375.
            target = target * target * (3f - 2f * target);
            // Frame-rate independent exponential approach: with Smoothing 6 at 60 fps, each frame
            // closes about 9.5% of the remaining gap.
            amount = Mathf.Lerp(amount, target, 1f - Mathf.Exp(-Smoothing.Value * Time.unscaledDeltaTime));
        }

        /// <summary>
        /// The high execution order makes this LateUpdate run after default-order scripts, so the
        /// camera's FOV for the frame is already set when the bonus is added on top.
        /// </summary>
        private void LateUpdate()
        {
            if (Enabled == null || !Enabled.Value) return;
            try
            {
                ReadOnlyCollection<CameraRigController> rigs = CameraRigController.readOnlyInstancesList;
                for (int i = 0; i < rigs.Count; i++)
                {
                    CameraRigController rig = rigs[i];
                    // Only the rig whose target is this object is changed, and the loop returns
                    // after the first match.
                    if (!rig || rig.target != gameObject || !rig.sceneCam) continue;

                    Camera cam = rig.sceneCam;
                    // if the camera still holds our own value, the game hasn't reset it — reuse the stored base
                    float baseFov = Mathf.Abs(cam.fieldOfView - lastApplied) < 0.001f ? lastBase : cam.fieldOfView;
                    lastBase = baseFov;
                    float fov = baseFov + FovBonus.Value * amount;
                    // With the default 18° bonus at amount 0.84375, a 60° base becomes about
                    // 75.2°; the result is capped at 120°.
                    cam.fieldOfView = Mathf.Min(fov, 120f);
                    lastApplied = cam.fieldOfView;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnGUI()
        {
            // OnGUI also runs for layout and input events, so drawing is limited to the Repaint
            // pass.
            if (Event.current.type != EventType.Repaint) return;
            if (Enabled == null || !Enabled.Value || LinesEnabled == null || !LinesEnabled.Value) return;
            if (amount < 0.02f || !IsLocalPlayer()) return;

            if (!white)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }

            float width = Screen.width;
            float height = Screen.height;
            Vector2 center = new Vector2(width * 0.5f, height * 0.5f);
            float halfDiagonal = Mathf.Sqrt(width * width + height * height) * 0.5f;
            // The counter changes 24 times a second and reseeds every hash, so the streak pattern
            // reshuffles at that rate rather than on every render.
            int frame = (int)(Time.unscaledTime * 24f);
            // Ranges from 10 streaks near zero to 36 at full strength; amount 0.5 gives 23.
            int lineCount = Mathf.RoundToInt(10f + 26f * amount);
            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;

            for (int i = 0; i < lineCount; i++)
            {
                float angle = Hash(i * 3 + frame * 17) * 360f;
                float offset = halfDiagonal * Mathf.Lerp(0.55f, 0.9f, Hash(i * 5 + frame * 31));
                float length = halfDiagonal * Mathf.Lerp(0.08f, 0.3f, Hash(i * 7 + frame * 13)) * (0.6f + amount);
                // Thickness scales with screen height relative to 1080 pixels.
                float thickness = Mathf.Lerp(1.5f, 4f, Hash(i * 11 + frame * 19)) * (height / 1080f);
                float alpha = LineAlpha.Value * amount * Mathf.Lerp(0.4f, 1f, Hash(i * 13 + frame * 23));

                // The matrix is reset before each rotation so rotations don't stack. Each rect
                // starts to the right of the centre, so after rotating it lies along a ray at the
                // hashed angle, 55–90% of the half diagonal out.
                GUI.matrix = oldMatrix;
                GUIUtility.RotateAroundPivot(angle, center);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(new Rect(center.x + offset, center.y - thickness * 0.5f, length, thickness), white);
            }

            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        /// <summary>Cheap integer hash mapped to [0, 1).</summary>
        private static float Hash(int n)
        {
            uint state = unchecked((uint)n * 747796405u + 2891336453u);
            uint word = ((state >> (int)((state >> 28) + 4u)) ^ state) * 277803737u;
            word = (word >> 22) ^ word;
            // Keeps the low 24 bits and divides by 2^24, so results lie in [0, 1); the same input
            // always gives the same value.
            return (word & 0xFFFFFFu) / 16777216f;
        }
    }
}
