/*
 * Draws an IMGUI panel on the left of the screen for the body the local player controls. The panel
 * holds an exponential-looking curve whose length and height grow with the logarithm of the
 * Limiter stack count, the face texture at the curve's tip, and text lines for stacks, damage
 * multiplier, and either the broken-Limiter interval or jogging progress. Update flips visibility
 * with the toggle key, and OnGUI eases a displayed stack count toward the real buff count each
 * repaint. The drawing path is Box, Frame and Line over a white texture, and each helper restores
 * the global GUI colour and matrix it changes.
 */
using System.Globalization;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>
    /// График роста урона от стаков Limiter слева на экране, с иконкой на конце кривой.
    /// </summary>
    public class SaitamaGrowthHud : MonoBehaviour
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<float> Scale;
        // положение по высоте экрана (0 = верх, 1 = низ)
        public static ConfigEntry<float> TopFraction;

        CharacterBody body;
        /// <summary>
        /// Starts from the config value and is afterwards toggled per component, without writing
        /// back to config.
        /// </summary>
        bool visible;
        GUIStyle small;
        GUIStyle big;
        /// <summary>
        /// The eased stack count that drives the curve and the labels; it lags the real buff count.
        /// </summary>
        float smoothStacks;
        Texture face;
        /// <summary>
        /// Stays false until the plugin folder is known, so the face load is retried on later
        /// repaints until then.
        /// </summary>
        bool faceTried;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Hud", "GrowthGraphEnabled", true,
                "Показывать слева график роста урона от стаков Limiter");
            ToggleKey = config.Bind("Hud", "GrowthGraphToggleKey", KeyCode.F8,
                "Клавиша, которая включает и выключает график во время игры");
            Scale = config.Bind("Hud", "GrowthGraphScale", 1.0f,
                "Размер графика (1 = обычный)");
            TopFraction = config.Bind("Hud", "GrowthGraphTop", 0.18f,
                "Положение графика по высоте экрана (0 = верх, 1 = низ)");
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            // по умолчанию график виден, клавишей его можно убрать
            visible = Enabled == null || Enabled.Value;
        }

        void Update()
        {
            if (!body || !body.hasEffectiveAuthority || ToggleKey == null) return;
            if (UnityEngine.Input.GetKeyDown(ToggleKey.Value)) visible = !visible;
        }

        static string Big(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return SaitamaLoc.T("много", "lots");
            // Below 1000 the value gets one decimal (2.218 → "2.2"), below ten million it gets
            // thousands separators, and above that it uses scientific notation ("1.23e+8").
            if (v < 1000) return v.ToString("0.#", CultureInfo.InvariantCulture);
            if (v < 10000000) return v.ToString("N0", CultureInfo.InvariantCulture);
            return v.ToString("0.00e+0", CultureInfo.InvariantCulture);
        }

        // линия: повёрнутый прямоугольник из белой текстуры
        static void Line(Vector2 a, Vector2 b, float width, Color color)
        {
            Vector2 d = b - a;
            float length = d.magnitude;
            // Near-zero segments are skipped, because their angle would be meaningless.
            if (length < 0.01f) return;

            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Matrix4x4 previous = GUI.matrix;
            // GUI.matrix is global, so it is saved and restored after the rotated draw, or every
            // later element would also be rotated.
            GUIUtility.RotateAroundPivot(angle, a);
            GUI.color = color;
            // The rectangle is centred on the line and runs half a pixel past the end point.
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, length + 0.5f, width),
                            Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.matrix = previous;
        }

        static void Box(Rect rect, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        static void Frame(Rect rect, float thickness, Color color)
        {
            // The four strips lie inside the rectangle, so the frame does not enlarge the panel.
            Box(new Rect(rect.x, rect.y, rect.width, thickness), color);
            Box(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), color);
            Box(new Rect(rect.x, rect.y, thickness, rect.height), color);
            Box(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), color);
        }

        void TryLoadFace()
        {
            if (faceTried) return;
            if (string.IsNullOrEmpty(SaitamaModelSystem.PluginDir)) return; // папка ещё не готова, спросим позже
            faceTried = true;

            string png = System.IO.Path.Combine(SaitamaModelSystem.PluginDir, "icons", "growth_face.png");
            Sprite sprite = LimiterSystem.LoadIcon(SaitamaModelSystem.PluginDir,
                                                   System.IO.File.Exists(png) ? "growth_face.png" : "portrait.png");
            if (sprite) face = sprite.texture;
        }

        static float Curve(float t, float steepness)
        {
            // Normalised so that t=0 gives 0 and t=1 gives 1. For example, at steepness 1.2, t=0.5
            // gives (e^0.6−1)/(e^1.2−1) ≈ 0.35. Steepness must be nonzero, and callers pass 1.2 to
            // 5.5.
            return (Mathf.Exp(steepness * t) - 1f) / (Mathf.Exp(steepness) - 1f);
        }

        void OnGUI()
        {
            if (!visible || !body || !body.hasEffectiveAuthority) return;
            // Layout and input events also call OnGUI; drawing only on Repaint avoids doing the
            // work twice per frame.
            if (Event.current.type != EventType.Repaint) return; // рисуем только на Repaint
            if (body.healthComponent && !body.healthComponent.alive) return;
            if (LimiterSystem.LimiterBuff == null) return;

            TryLoadFace();
            int current = body.GetBuffCount(LimiterSystem.LimiterBuff);
            // стаки приходят пачками, график дотягивается до нового значения плавно
            smoothStacks = Mathf.Lerp(smoothStacks, current,
                                      1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            // The snap ends the otherwise endless approach, so labels and the curve settle exactly
            // on the real count.
            if (Mathf.Abs(smoothStacks - current) < 0.05f) smoothStacks = current;

            // Scale is 1 at 1080p and 2 at 2160p. It never goes below 0.5 before the config
            // multiplier.
            float scale = Mathf.Max(0.5f, Screen.height / 1080f)
                          * (Scale != null ? Scale.Value : 1f);
            float width = 150f * scale;
            float height = 360f * scale;
            // слева, вертикаль от доли высоты экрана
            Rect panel = new Rect(10f * scale,
                                  Screen.height * (TopFraction != null ? TopFraction.Value : 0.18f),
                                  width, height);
            bool broken = body.GetBuffCount(LimiterSystem.BrokenBuff) > 0;

            Box(panel, new Color(0f, 0f, 0f, 0.82f));
            Frame(panel, Mathf.Max(1f, 1.5f * scale), new Color(1f, 1f, 1f, 0.9f));

            Rect graph = new Rect(panel.x + 6f * scale, panel.y + 6f * scale,
                                  panel.width - 12f * scale, 262f * scale);
            Color grid = new Color(1f, 1f, 1f, 0.16f);
            // At least a pixel, so a GrowthGraphScale of 0 cannot stall the grid loops.
            float step = Mathf.Max(1f, 16f * scale);
            for (float x = graph.x; x <= graph.xMax; x += step)
                Box(new Rect(x, graph.y, Mathf.Max(1f, 0.8f * scale), graph.height), grid);
            for (float y = graph.yMax; y >= graph.y; y -= step)
                Box(new Rect(graph.x, y, graph.width, Mathf.Max(1f, 0.8f * scale)), grid);
            Box(new Rect(graph.x, graph.yMax - 6f * scale, graph.width, Mathf.Max(1.5f, 1.6f * scale)),
                new Color(1f, 1f, 1f, 0.95f));

            float faceSize = 44f * scale;
            // The curve's extent approaches 1 but never reaches it: 0 stacks give 0, 99 stacks
            // give 1 − e^−0.8 ≈ 0.55, and 9999 stacks give about 0.80.
            float yNorm = 1f - Mathf.Exp(-Mathf.Log10(1f + smoothStacks) / 2.5f);
            // The bend sharpens with magnitude: 99 stacks give a steepness of 3.35, and 10000 or
            // more stacks reach the top value of 5.5.
            float steepness = Mathf.Lerp(1.2f, 5.5f, Mathf.Clamp01(Mathf.Log10(1f + smoothStacks) / 4f));
            float baseY = graph.yMax - 6f * scale;
            Vector2 origin = new Vector2(graph.x + 4f * scale, baseY - 2f * scale);
            float rangeX = graph.width - faceSize * 0.5f - 12f * scale;
            float rangeY = baseY - graph.y - faceSize - 10f * scale;
            Color curveColor = broken ? new Color(1f, 0.35f, 0.3f, 1f) : Color.white;

            Vector2 last = origin;
            Vector2 tip = origin;
            // Sixty segments, each scaled by yNorm on both axes. The last point, at t=1, becomes
            // the tip where the face is placed.
            for (int i = 1; i <= 60; i++)
            {
                float t = i / 60f;
                Vector2 point = new Vector2(origin.x + rangeX * yNorm * t,
                                            origin.y - rangeY * yNorm * Curve(t, steepness));
                Line(last, point, Mathf.Max(1.5f, 2.4f * scale), curveColor);
                last = point;
                tip = point;
            }

            // несколько точек-маркеров на кривой
            for (int i = 1; i <= 6; i++)
            {
                // Markers sit at sevenths of the curve, so neither end gets one. Each is drawn as
                // a black square one scale unit larger, with the coloured square over it.
                float t = i / 7f;
                Vector2 point = new Vector2(origin.x + rangeX * yNorm * t,
                                            origin.y - rangeY * yNorm * Curve(t, steepness));
                float arm = 3f * scale;
                Box(new Rect(point.x - arm - scale, point.y - arm - scale,
                             (arm + scale) * 2f, (arm + scale) * 2f), Color.black);
                Box(new Rect(point.x - arm, point.y - arm, arm * 2f, arm * 2f), curveColor);
            }

            // Horizontal clamping keeps the face inside the graph; vertically it sits just above
            // the tip.
            float faceX = Mathf.Clamp(tip.x - faceSize * 0.5f, graph.x, graph.xMax - faceSize);
            Rect faceRect = new Rect(faceX, tip.y - faceSize - 2f * scale, faceSize, faceSize);
            if (face)
            {
                GUI.color = broken ? new Color(1f, 0.2f, 0.15f, 1f) : Color.white;
                GUI.DrawTexture(faceRect, face, ScaleMode.ScaleToFit, true);
                GUI.color = Color.white;
            }
            else
            {
                Box(faceRect, new Color(1f, 0.85f, 0.2f, 1f));
            }

            // The styles are created lazily here, because GUI.skin can only be read inside OnGUI.
            if (small == null)
            {
                small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = false };
                big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, wordWrap = false,
                                                     fontStyle = FontStyle.Bold };
            }
            small.fontSize = Mathf.RoundToInt(12f * scale);
            big.fontSize = Mathf.RoundToInt(14f * scale);
            // The small text colour is reset every repaint because the broken branch below
            // overwrites it.
            small.normal.textColor = new Color(1f, 1f, 1f, 0.9f);
            big.normal.textColor = broken ? new Color(1f, 0.4f, 0.35f, 1f) : new Color(1f, 0.85f, 0.2f, 1f);

            float lineY = graph.yMax + 4f * scale;
            GUI.Label(new Rect(panel.x + 8f * scale, lineY, panel.width, 20f * scale),
                      "LIMITER " + Mathf.RoundToInt(smoothStacks), big);
            // The rounded eased count is used, so the multiplier text animates together with the
            // curve.
            double multiplier = LimiterSystem.DamageMultiplierAt(Mathf.RoundToInt(smoothStacks));
            GUI.Label(new Rect(panel.x + 8f * scale, lineY + 20f * scale, panel.width, 18f * scale),
                      SaitamaLoc.T("Урон x", "Damage x") + Big(multiplier), small);

            if (broken)
            {
                // сломанный — текст мигает
                float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
                small.normal.textColor = new Color(1f, 0.35f, 0.3f, pulse);
                GUI.Label(new Rect(panel.x + 8f * scale, lineY + 38f * scale, panel.width, 18f * scale),
                          SaitamaLoc.T("СЛОМАН: +1 / ", "BROKEN: +1 / ")
                          + Big(LimiterSystem.BrokenIntervalAt(current)) + SaitamaLoc.T(" с", " s"), small);
            }
            else
            {
                GUI.Label(new Rect(panel.x + 8f * scale, lineY + 38f * scale, panel.width, 18f * scale),
                          SaitamaLoc.T("Бег: ", "Jogging: ")
                          + body.GetBuffCount(LimiterSystem.JoggingBuff)
                          + "/" + LimiterSystem.PointsPerLimiter.Value, small);
            }
        }
    }
}
