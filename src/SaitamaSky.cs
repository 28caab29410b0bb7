/*
 * Darkens the scene lighting during a run while any living body carries at least five stacks of
 * SaitamaThreat.LevelBuff, and brings it back afterwards. Update moves a factor toward 1 or 0 at a
 * rate set by FadeSeconds. The first time the factor leaves zero, it captures the ambient
 * settings, fog, skybox exposure and directional lights. Apply blends these toward night tints,
 * and Restore writes the captured values back. A change of the active scene handle drops the
 * captured state, so each scene's own values are captured.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SaitamaMod
{
    /// <summary>
    /// Пока жив мини-босс уровня Бог (5 стаков), небо постепенно темнеет;
    /// после убийства или конца стаков возвращается. Работают только настройки рендера, соответствующие
    /// текущей сцене – старая сцена при загрузке новой не трогается.
    /// </summary>
    public class SaitamaSky : MonoBehaviour
    {
        /// <summary>
        /// While Enabled is null or false, Update restores any darkening once and does nothing
        /// else.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Darkness;
        public static ConfigEntry<float> FadeSeconds;

        /// <summary>Текущий уровень затемнения 0 = день, 1 = полная ночь</summary>
        private float factor;
        /// <summary>
        /// True between Capture and Restore. The orig* fields and light lists are valid only then.
        /// </summary>
        private bool captured;
        private float origAmbient;
        private Color origAmbientColor, origAmbientSky, origAmbientEquator, origAmbientGround, origFog;
        private float origExposure;
        private Material skyMat;
        /// <summary>
        /// The three lists run in parallel: index i in each describes the same light.
        /// </summary>
        private readonly System.Collections.Generic.List<Light> lights = new System.Collections.Generic.List<Light>();
        private readonly System.Collections.Generic.List<float> lightIntensity = new System.Collections.Generic.List<float>();
        private readonly System.Collections.Generic.List<Color> lightColor = new System.Collections.Generic.List<Color>();
        /// <summary>
        /// -1 matches no real handle, so the first Update runs the scene-reset branch.
        /// </summary>
        private int lastScene = -1;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Sky", "DarkSkyOnGod", true, "Небо темнеет, пока жив мини-босс уровня Бог");
            Darkness = config.Bind("Sky", "Darkness", 0.75f, "Насколько темнеет (0 = без изменений, 1 = почти чёрное)");
            FadeSeconds = config.Bind("Sky", "FadeSeconds", 4f, "За сколько секунд небо темнеет и светлеет обратно");
        }

        private static bool GodAlive()
        {
            if (SaitamaThreat.LevelBuff == null) return false;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Bodies with fewer than five stacks are skipped, and the body must also be alive.
                if (!body || body.GetBuffCount(SaitamaThreat.LevelBuff) < 5) continue;
                if (body.healthComponent && body.healthComponent.alive) return true;
            }
            return false;
        }

        private void Update()
        {
            if (Enabled == null || !Enabled.Value)
            {
                if (factor > 0f) { factor = 0f; Restore(); }
                return;
            }

            // При смене сцены сохранённые значения относятся к старой сцене: состояние сбрасывается,
            // чтобы день захватывался уже у новой сцены, а не применялся к старой.
            // The handle is compared, not buildIndex, which scenes loaded from bundles share; so the
            // reset runs once on each scene load.
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != lastScene)
            {
                lastScene = scene;
                // The skybox material is an asset that the next scene may use too: its exposure is
                // put back, the rest went with the old scene.
                if (captured && skyMat && skyMat.HasProperty("_Exposure")) skyMat.SetFloat("_Exposure", origExposure);
                factor = 0f;
                captured = false;
                lights.Clear();
                lightIntensity.Clear();
                lightColor.Clear();
                skyMat = null;
            }

            // Небо темнеет, пока идёт забег и жив мини-босс уровня Бог.
            float target = Run.instance && GodAlive() ? 1f : 0f;
            // Example with FadeSeconds at 4: the full transition takes 4 unscaled seconds, and at
            // 60 fps each step is about 0.0042.
            float step = Time.unscaledDeltaTime / Mathf.Max(0.1f, FadeSeconds.Value);
            float newFactor = Mathf.MoveTowards(factor, target, step);
            // While the factor stays at zero, nothing is captured or written.
            if (newFactor <= 0f && factor <= 0f) return;
            factor = newFactor;
            try
            {
                // Capture runs before the first darkening, so the stored values are the scene's
                // unchanged ones.
                if (!captured) Capture();
                // Once faded fully back, Restore also clears captured, so the next darkening
                // captures again.
                if (factor <= 0f) { Restore(); return; }
                // Example: factor 0.5 and Darkness 0.75 give d = 0.375.
                Apply(factor * Mathf.Clamp01(Darkness.Value));
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Тёмное небо: " + e.Message); Enabled.Value = false; }
        }

        private void Capture()
        {
            captured = true;
            origAmbient = RenderSettings.ambientIntensity;
            origAmbientColor = RenderSettings.ambientLight;
            origAmbientSky = RenderSettings.ambientSkyColor;
            origAmbientEquator = RenderSettings.ambientEquatorColor;
            origAmbientGround = RenderSettings.ambientGroundColor;
            origFog = RenderSettings.fogColor;
            skyMat = RenderSettings.skybox;
            origExposure = skyMat && skyMat.HasProperty("_Exposure") ? skyMat.GetFloat("_Exposure") : 1f;

            lights.Clear(); lightIntensity.Clear(); lightColor.Clear();
            foreach (Light l in Object.FindObjectsOfType<Light>())
                if (l && l.type == LightType.Directional)
                {
                    lights.Add(l); lightIntensity.Add(l.intensity); lightColor.Add(l.color);
                }
        }

        private void Apply(float d)
        {
            // At d = 1: ambient intensity ×0.2, ambient colours 60% toward night, fog fully dark,
            // exposure ×0.1, and lights ×0.15, tinted 70% toward red. At d = 0.375, ambient
            // intensity is ×0.7.
            Color night = new Color(0.25f, 0.08f, 0.12f);
            RenderSettings.ambientIntensity = origAmbient * (1f - 0.8f * d);
            RenderSettings.ambientLight = Color.Lerp(origAmbientColor, night, d * 0.6f);
            RenderSettings.ambientSkyColor = Color.Lerp(origAmbientSky, night, d * 0.6f);
            RenderSettings.ambientEquatorColor = Color.Lerp(origAmbientEquator, night, d * 0.6f);
            RenderSettings.ambientGroundColor = Color.Lerp(origAmbientGround, night, d * 0.6f);
            RenderSettings.fogColor = Color.Lerp(origFog, new Color(0.04f, 0.01f, 0.02f), d);
            if (skyMat && skyMat.HasProperty("_Exposure"))
                skyMat.SetFloat("_Exposure", origExposure * (1f - 0.9f * d));
            for (int i = 0; i < lights.Count; i++)
            {
                // Lights destroyed since capture are skipped.
                if (!lights[i]) continue;
                lights[i].intensity = lightIntensity[i] * (1f - 0.85f * d);
                lights[i].color = Color.Lerp(lightColor[i], new Color(0.7f, 0.25f, 0.3f), d * 0.7f);
            }
        }

        private void Restore()
        {
            // Returns at once when nothing was captured, so calling it repeatedly is harmless.
            if (!captured) return;
            RenderSettings.ambientIntensity = origAmbient;
            RenderSettings.ambientLight = origAmbientColor;
            RenderSettings.ambientSkyColor = origAmbientSky;
            RenderSettings.ambientEquatorColor = origAmbientEquator;
            RenderSettings.ambientGroundColor = origAmbientGround;
            RenderSettings.fogColor = origFog;
            if (skyMat && skyMat.HasProperty("_Exposure")) skyMat.SetFloat("_Exposure", origExposure);
            for (int i = 0; i < lights.Count; i++)
            {
                if (!lights[i]) continue;
                lights[i].intensity = lightIntensity[i];
                lights[i].color = lightColor[i];
            }
            captured = false;
        }

        private void OnDestroy()
        {
            // Если компонент уничтожают - не оставляем RenderSettings изменёнными.
            try { Restore(); } catch (System.Exception) { }
        }
    }
}
