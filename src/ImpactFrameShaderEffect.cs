/*
 * Renders a short impact-frame animation by routing the main scene camera's image through a shader
 * material loaded from the asset bundle. TryPlay is the entry point: it checks the config switch
 * and the material, then puts this component on the first camera rig's scene camera (adding it if
 * absent), stamps the start time and a random seed, and enables it. OnRenderImage then picks one
 * of three phases from the elapsed unscaled time, and the component disables itself once the
 * animation ends. The material is static, so every camera shares one instance.
 */
using RoR2;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>
    /// Импакт-кадр через шейдер из бандла: на время эффекта картинка главной камеры
    /// проходит через материал в OnRenderImage.
    /// </summary>
    public class ImpactFrameShaderEffect : MonoBehaviour
    {
        const float FrameA = 0.07f;
        static float FrameB { get { return FxSystem.ImpactFrameB; } }

        static Material material;
        static bool triedLoad;
        float startTime;
        float seed;

        static float Total
        {
            get { return FxSystem.ImpactTotal; }
        }

        static Material GetMaterial()
        {
            // The flag is set before the attempt, so a missing, unsupported or failed shader is
            // not searched for again; later calls return the cached null.
            if (triedLoad) return material;
            triedLoad = true;
            try
            {
                Shader shader = null;
                AssetBundle bundle = SaitamaModelSystem.Bundle;
                if (bundle)
                {
                    foreach (Shader candidate in bundle.LoadAllAssets<Shader>())
                    {
                        if (candidate && candidate.name == "Hidden/SaitamaImpactFrame")
                        {
                            shader = candidate;
                            break;
                        }
                    }
                }
                if (!shader)
                {
                    return null;
                }
                if (!shader.isSupported)
                {
                    LimiterSystem.Log.LogWarning("Impact frame: шейдер не поддерживается на этой видеокарте, используется обычная вспышка");
                    return null;
                }
                Material m = new Material(shader);
                // HideAndDontSave keeps the material out of the scene, so it outlives scene loads
                // and is not saved.
                m.hideFlags = HideFlags.HideAndDontSave;
                material = m;
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Impact frame: не удалось загрузить шейдер: " + e.Message);
            }
            return material;
        }

        /// <summary>
        /// Запускает анимацию на главной камере сцены. Возвращает false, если шейдер
        /// недоступен: вызывающий код тогда рисует обычную вспышку.
        /// </summary>
        public static bool TryPlay()
        {
            try
            {
                // Each early false tells the caller to draw the plain flash instead.
                if (FxSystem.ImpactFrameShader == null || !FxSystem.ImpactFrameShader.Value) return false;
                if (GetMaterial() == null) return false;
                var rigs = CameraRigController.readOnlyInstancesList;
                if (rigs == null || rigs.Count == 0) return false;
                CameraRigController rig = rigs[0];
                if (!rig || !rig.sceneCam) return false;

                ImpactFrameShaderEffect effect = rig.sceneCam.GetComponent<ImpactFrameShaderEffect>();
                if (!effect) effect = rig.sceneCam.gameObject.AddComponent<ImpactFrameShaderEffect>();
                // Resetting the start time on an already present component restarts the animation
                // from phase 0.
                effect.startTime = Time.unscaledTime; // идёт и при замедлении игры
                effect.seed = Random.value;
                effect.enabled = true;
                return true;
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Impact frame (шейдер) не запустился: " + e.Message);
                return false;
            }
        }

        void Awake()
        {
            // AddComponent runs Awake at once, so TryPlay's enabled = true still comes after this
            // line.
            enabled = false; // включается только на время анимации
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            float elapsed = Time.unscaledTime - startTime;
            Material m = material;
            // Outside the window the image passes through unchanged. Turning the component off
            // ends the per-frame blit until TryPlay enables it again.
            if (!m || elapsed < 0f || elapsed >= Total)
            {
                Graphics.Blit(source, destination);
                enabled = false;
                return;
            }

            m.SetFloat("_Seed", seed);
            m.SetVector("_Center", new Vector4(0.5f, 0.5f, 0f, 0f));
            m.SetFloat("_Lines", 220f);
            m.SetFloat("_EdgeGain", 9f);
            // Phase 0 lasts the first 0.07 s, phase 1 lasts FrameB more, and phase 2 runs to
            // Total.
            if (elapsed < FrameA)
            {
                m.SetFloat("_Phase", 0);
            }
            else if (elapsed < FrameA + FrameB)
            {
                m.SetFloat("_Phase", 1);
            }
            else
            {
                m.SetFloat("_Phase", 2);
                // Fade phase: from the end of the black frame to Total.
                m.SetFloat("_Fade", 1f - (elapsed - FrameA - FrameB) / (Total - FrameA - FrameB));
            }
            Graphics.Blit(source, destination, m);
        }
    }
}
