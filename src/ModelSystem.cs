/*
 * Provides cosmetic movement and punch effects: config entries, lazily built shared particle
 * resources, and a per-body component that turns frame-to-frame motion into jump voices, dust and
 * footsteps. GetShader feeds GetMaterial, which feeds CreateSystem, and the two resulting
 * world-space systems receive single particles from Dust, DustRing and Streaks. SaitamaRunDust
 * samples its transform every frame and derives horizontal speed and vertical velocity. It uses
 * those to detect jumps, landings and take-offs and to call Footstep after enough distance. On a
 * client with authority, new jumps from the motor's counter are forwarded through
 * SaitamaNet.SendJump.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using System.IO;

namespace SaitamaMod
{
    /// <summary>
    /// Static holder of settings and process-wide effect resources. The tried flags are set before
    /// each lookup, so a failed shader, material or prefab lookup is not retried on later calls.
    /// </summary>
    public static class SaitamaParticles
    {
        public static ConfigEntry<bool> RunDustEnabled;        public static ConfigEntry<bool> SwingEnabled;        public static ConfigEntry<bool> TrailEnabled;
        /// <summary>
        /// Multiplies the size of every particle emitted by Dust and DustRing, which fall back to 1
        /// when Init has not run.
        /// </summary>
        public static ConfigEntry<float> DustSize;
        public static ConfigEntry<string> QueenEffectPath;
        public static ConfigEntry<float> QueenEffectScale;
        public static ConfigEntry<bool> FootstepSoundEnabled;
        public static ConfigEntry<float> FootstepDistance;        public static ConfigEntry<float> FootstepInterval;
        public static ConfigEntry<bool> FootstepsFromAnimation;
        public static ConfigEntry<int> FootstepCycleFrames;
        public static ConfigEntry<bool> AnimSpeedScale;
        public static ConfigEntry<float> RunReferenceSpeed;
        public static ConfigEntry<float> SprintReferenceSpeed;
        public static ConfigEntry<float> AnimSpeedMax;
        public static ConfigEntry<float> AnimSpeedExponent;
        public static ConfigEntry<string> FootstepFrames;
        public static ConfigEntry<string> FootstepSoundEvent;

        /// <summary>
        /// Binds every entry. The section and key pairs are what BepInEx stores in the config file,
        /// so renaming a key drops any value users already saved under it.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            RunDustEnabled = config.Bind("Effects", "RunDustEnabled", true, "Пыль из-под ног при беге, прыжке и приземлении");
            SwingEnabled = config.Bind("Effects", "SwingEffectEnabled", true, "Штрихи скорости при взмахе руки (обычный удар, шквал, Serious Punch)");
            TrailEnabled = config.Bind("Effects", "LeapTrail", true, "След за Сайтамой во время мощного прыжка (штрихи скорости и тёмная пыль у земли)");
            DustSize = config.Bind("Effects", "MoveDustSize", 0.6f, "Размер пыли при беге, прыжке и приземлении (1 = крупнее)");            QueenEffectPath = config.Bind("Effects", "SeriousGroundEffect", "RoR2/Base/BeetleQueen/BeetleQueenBurrow.prefab",
                "Эффект земли при Serious Punch (адрес Addressables). Пусто = свой маленький круг пыли");
            QueenEffectScale = config.Bind("Effects", "SeriousGroundEffectScale", 1.5f, "Размер эффекта земли при Serious Punch");
            FootstepSoundEnabled = config.Bind("Effects", "FootstepSound", true, "Звук шагов, как у обычных персонажей игры");
            FootstepDistance = config.Bind("Effects", "FootstepMeters", 1.0f, "Через сколько метров пути звучит шаг (меньше = чаще)");            FootstepsFromAnimation = config.Bind("Effects", "FootstepsFromAnimation", true, "Шаги звучат в такт анимации бега и спринта (ноги касаются земли в указанные кадры). Если выключить, шаги идут по пройденному пути");
            AnimSpeedScale = config.Bind("Model", "RunAnimationSpeedScale", true, "Анимации бега и спринта ускоряются вместе с реальной скоростью персонажа");
            RunReferenceSpeed = config.Bind("Model", "RunReferenceSpeed", 7f, "Скорость (м/с), при которой анимация бега идёт с обычной скоростью");
            SprintReferenceSpeed = config.Bind("Model", "SprintReferenceSpeed", 10f, "Скорость (м/с), при которой анимация спринта идёт с обычной скоростью");
            AnimSpeedMax = config.Bind("Model", "RunAnimationMaxScale", 2.0f, "Во сколько раз максимум можно ускорить анимацию бега (чтобы ноги не мелькали)");
            AnimSpeedExponent = config.Bind("Model", "RunAnimationExponent", 0.5f, "Насколько быстро растёт скорость анимации со скоростью движения: 1 = пропорционально, 0.5 = медленнее (корень), 0 = не растёт");
            FootstepCycleFrames = config.Bind("Effects", "FootstepCycleFrames", 25, "Сколько кадров в цикле анимации бега и спринта");
            FootstepFrames = config.Bind("Effects", "FootstepFrames", "0,13", "В каких кадрах цикла нога касается земли, через запятую (по умолчанию левая на 0, правая на 13)");
            FootstepInterval = config.Bind("Effects", "FootstepMinGap", 0.10f, "Минимум секунд между звуками шагов (защита от треска на очень быстрой анимации)");
            FootstepSoundEvent = config.Bind("Effects", "FootstepSoundEvent", "Play_player_footstep", "Событие Wwise для звука шага");
        }

        /// <summary>
        /// The cached material and its generated texture. They stay null for good if the first
        /// build fails, because triedMaterial is already set.
        /// </summary>
        private static Material material;
        private static Texture2D texture;
        private static bool triedMaterial;

        /// <summary>
        /// The two persistent particle systems. Callers test them with Unity's bool conversion, so
        /// a destroyed system is rebuilt on the next call.
        /// </summary>
        private static ParticleSystem dust;        private static ParticleSystem streaks;

        private static Shader sharedShader;
        private static bool triedShader;

        /// <summary>
        /// The cached ground prefab, plus an inactive parent used to instantiate prefabs without
        /// waking their components.
        /// </summary>
        private static GameObject queenEffect;
        private static bool queenTried;
        private static GameObject holder;
        /// <summary>
        /// Prefers the bundle shader named Hidden/SaitamaParticle, then the first built-in shader
        /// found in the fallback list. The result, even null, is cached after the first call.
        /// </summary>
        public static Shader GetShader()
        {
            if (triedShader) return sharedShader;
            triedShader = true;
            try
            {
                AssetBundle bundle = SaitamaModelSystem.Bundle;
                if (bundle)
                {
                    Shader[] all = bundle.LoadAllAssets<Shader>();
                    foreach (Shader s in all)
                    {
                        if (s && s.name == "Hidden/SaitamaParticle") { sharedShader = s; break; }
                    }
                }
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Шейдер частиц из бандла: " + e.Message); }
            // A missing bundle, a missing shader or an exception during the bundle search all fall
            // through to the built-in names.
            if (sharedShader) return sharedShader;
            string[] tries =
            {
                "Sprites/Default",
                "Legacy Shaders/Particles/Alpha Blended",
                "Particles/Standard Unlit",
                "UI/Default"
            };
            // The first name that Shader.Find resolves wins, so the list order sets priority. Find
            // returns null for shaders not included in the build.
            foreach (string name in tries)
            {
                try
                {
                    Shader sh = Shader.Find(name);
                    if (sh) { sharedShader = sh; return sh; }
                }
                catch (System.Exception) { }
            }
            LimiterSystem.Log.LogWarning("Эффекты: нет шейдера частиц. Добавь SaitamaParticle.shader в бандл saitamabundle и пересобери его");
            return null;
        }

        /// <summary>
        /// Builds a white 64x64 soft round dot and wraps it in a material using GetShader's shader.
        /// Returns null when there is no shader.
        /// </summary>
        private static Material GetMaterial()
        {
            if (triedMaterial) return material;
            triedMaterial = true;
            try
            {
                Shader shader = GetShader();
                if (!shader) return null;
                texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Maps pixel centres into -1..1. For example, x=0 gives 0.5/64*2-1 ≈
                        // -0.984 and x=63 gives ≈ 0.984, so the dot is centred.
                        float fx = (x + 0.5f) / 64f * 2f - 1f;
                        float fy = (y + 0.5f) / 64f * 2f - 1f;
                        float r = Mathf.Sqrt(fx * fx + fy * fy);
                        // Alpha is 1 at the centre and 0 at radius 1 and beyond, so corners stay
                        // clear. Smoothstep 3a²-2a³ then softens the falloff; for example, r=0.5
                        // gives a=0.5, which maps to 0.5.
                        float a = Mathf.Clamp01(1f - r);
                        a = a * a * (3f - 2f * a);
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
                // Uploads the SetPixel changes; without Apply the material would sample an
                // unfilled texture.
                texture.Apply();
                Material m = new Material(shader);
                m.mainTexture = texture;
                // Keeps the material out of the hierarchy and stops scene unloads from destroying
                // it.
                m.hideFlags = HideFlags.HideAndDontSave;
                material = m;
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Эффекты движения: не удалось создать материал: " + e.Message);
            }
            return material;
        }

        /// <summary>
        /// Creates a persistent, manually driven particle system. Stretched systems become speed
        /// streaks; the rest become dust puffs. Returns null when no material could be made.
        /// </summary>
        private static ParticleSystem CreateSystem(string name, bool stretch)
        {
            Material m = GetMaterial();
            if (!m) return null;
            GameObject go = new GameObject(name);
            Object.DontDestroyOnLoad(go);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Clears anything the freshly added component may have started before it is
            // configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            // World space keeps each particle where it was emitted, independent of the holder
            // object.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            main.gravityModifier = 0f;
            ParticleSystem.EmissionModule em = ps.emission;
            // With emission and shape off, particles come only from Emit, which supplies each
            // particle's position and velocity.
            em.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Colour stays white so each particle's startColor sets the tint. Alpha drops to 0.7
            // at 35% of the lifetime, then to zero.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.35f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = new ParticleSystem.MinMaxGradient(grad);
            // Dust only: puffs grow from half to 1.5 times their start size, and speeds above 0.5
            // are damped so the cloud slows and hangs.
            if (!stretch)
            {
                ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.5f)));
                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.limit = 0.5f;
                limit.dampen = 0.08f;
            }
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = m;
            if (stretch)
            {
                // Streaks are stretched along their velocity, so faster particles draw longer
                // lines.
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.lengthScale = 5f;
                r.velocityScale = 0.05f;
            }
            else
            {
                r.renderMode = ParticleSystemRenderMode.Billboard;
            }
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Emits exactly one particle with these overrides; all other properties come from the
        /// system's modules.
        /// </summary>
        private static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color color)
        {
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
            p.position = pos; p.velocity = vel;
            p.startSize = size; p.startLifetime = life;
            p.startColor = color;
            ps.Emit(p, 1);
        }

        /// <summary>
        /// Emits count puffs around position, each moving with push plus a random drift biased
        /// upward.
        /// </summary>
        public static void Dust(Vector3 position, Vector3 push, int count, float size, Color color)
        {
            try
            {
                if (!dust) dust = CreateSystem("SaitamaDust", false);
                if (!dust) return;
                float scale = DustSize != null ? DustSize.Value : 1f;
                for (int i = 0; i < count; i++)
                {
                    Vector3 jitter = Random.insideUnitSphere * 0.6f;
                    // The vertical jitter lands in 0.2..0.68 because |y| ≤ 0.6 and
                    // 0.6*0.8+0.2=0.68. After the 1.5 factor, every puff rises at 0.3 to 1.02 m/s.
                    jitter.y = Mathf.Abs(jitter.y) * 0.8f + 0.2f;
                    // Start offset reaches up to 0.25*size, size varies by 0.7 to 1.3, and
                    // lifetime runs 0.45 to 0.9 s.
                    Emit(dust,
                        position + Random.insideUnitSphere * 0.25f * size,
                        push + jitter * 1.5f,
                        size * scale * Random.Range(0.7f, 1.3f),
                        Random.Range(0.45f, 0.9f),
                        color);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Emits count puffs spaced around a horizontal circle, all moving outward.
        /// </summary>
        public static void DustRing(Vector3 position, int count, float speed, float size, Color color)
        {
            try
            {
                if (!dust) dust = CreateSystem("SaitamaDust", false);
                if (!dust) return;
                float scale = DustSize != null ? DustSize.Value : 1f;
                for (int i = 0; i < count; i++)
                {
                    // Spacing is even, with ±0.1 rad of jitter; count=12 gives 30° steps. When
                    // count is 0 the loop never runs, so nothing is divided by zero.
                    float a = i / (float)count * Mathf.PI * 2f + Random.Range(-0.1f, 0.1f);
                    Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Each puff starts 0.4 m out and 0.15 m up, moving outward at 0.6 to 1.1 times
                    // speed and upward at 0.3 to 1.2 m/s.
                    Emit(dust,
                        position + dir * 0.4f + Vector3.up * 0.15f,
                        dir * speed * Random.Range(0.6f, 1.1f) + Vector3.up * Random.Range(0.3f, 1.2f),
                        size * scale * Random.Range(0.8f, 1.3f),
                        Random.Range(0.6f, 1.1f),
                        color);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Emits count thin streaks in a cone around direction. The SwingEnabled check here also
        /// gates the streaks that Trail requests.
        /// </summary>
        public static void Streaks(Vector3 origin, Vector3 direction, int count, float length, float spread, float speed)
        {
            if (SwingEnabled == null || !SwingEnabled.Value) return;
            try
            {
                if (!streaks) streaks = CreateSystem("SaitamaStreaks", true);
                if (!streaks) return;
                // rot turns local +Z onto direction, so the offsets below are built with forward
                // meaning the swing direction.
                Quaternion rot = Quaternion.LookRotation(direction);
                for (int i = 0; i < count; i++)
                {
                    // c is a random point in a disc of radius spread. Adding it to forward and
                    // normalizing tilts the velocity, so spread 0.3 allows up to about 17°.
                    Vector2 c = Random.insideUnitCircle * spread;
                    Vector3 local = (Vector3.forward + new Vector3(c.x, c.y, 0f)).normalized;
                    Vector3 vel = rot * local;
                    // The start point shifts sideways by c*length/2 and forward by 0 to length/2,
                    // so a wider spread also widens the start area.
                    Vector3 pos = origin + rot * new Vector3(c.x * length * 0.5f, c.y * length * 0.5f, Random.Range(0f, length * 0.5f));
                    // Streaks are narrow (0.05 to 0.12), short-lived (0.12 to 0.25 s) and nearly
                    // opaque, with speed jittered by 0.7 to 1.2.
                    Emit(streaks, pos, vel * speed * Random.Range(0.7f, 1.2f), Random.Range(0.05f, 0.12f), Random.Range(0.12f, 0.25f), new Color(1f, 1f, 1f, 0.95f));
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Resolves the configured address once through FxSystem.GetPrefab. An empty setting yields
        /// null, and GroundEffect then falls back to the dust ring. Later config changes are not
        /// seen after the first call.
        /// </summary>
        public static GameObject GetQueenGroundEffect()
        {
            if (queenTried) return queenEffect;
            queenTried = true;
            try
            {
                if (QueenEffectPath == null || string.IsNullOrEmpty(QueenEffectPath.Value)) return null;
                queenEffect = FxSystem.GetPrefab(QueenEffectPath.Value);
                return queenEffect;
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Эффект земли: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Serious Punch ground effect: the configured prefab's particles, or the small dust ring
        /// when the setting is empty or the prefab is missing.
        /// </summary>
        public static void GroundEffect(Vector3 position)
        {
            GameObject prefab = GetQueenGroundEffect();
            if (prefab) SpawnParticlesOnly(prefab, position, QueenEffectScale.Value);
            else DustRing(position + Vector3.up * 0.1f, 12, 6f, 1.6f, DustColor(0.8f));
        }

        /// <summary>
        /// Clones the prefab under the inactive holder so none of its components wake, then strips
        /// everything except the particle systems. The detached copy is activated at position with
        /// a uniform scale.
        /// </summary>
        private static void SpawnParticlesOnly(GameObject prefab, Vector3 position, float scale)
        {
            try
            {
                if (!holder)
                {
                    holder = new GameObject("SaitamaFxHolder");
                    // The holder stays inactive so instantiated children cannot run enable logic
                    // until they are reparented below.
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                GameObject source = Object.Instantiate(prefab, holder.transform);
                if (!dumped)
                {
                    dumped = true;
                    ParticleSystem[] all = source.GetComponentsInChildren<ParticleSystem>(true);
                    foreach (ParticleSystem s in all)
                    {
                        ParticleSystemRenderer r = s.GetComponent<ParticleSystemRenderer>();
                    }
                }
                // Removes mesh and other non-particle renderers, lights, EffectComponent and
                // projectors, leaving only the particles visible.
                foreach (Renderer r in source.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    // DestroyImmediate matters: a deferred Destroy would leave the components
                    // alive when SetActive(true) wakes the object a few lines later.
                    SafeDestroy(r);
                }
                foreach (Light l in source.GetComponentsInChildren<Light>(true)) SafeDestroy(l);
                foreach (EffectComponent c in source.GetComponentsInChildren<EffectComponent>(true)) SafeDestroy(c);
                foreach (UnityEngine.Projector p in source.GetComponentsInChildren<UnityEngine.Projector>(true)) SafeDestroy(p);
                // Detaches without keeping world values; position, rotation and scale are then set
                // explicitly.
                source.transform.SetParent(null, false);
                source.transform.position = position;
                source.transform.rotation = Quaternion.identity;
                source.transform.localScale = Vector3.one * scale;
                source.SetActive(true);
                // With EffectComponent stripped, this timed Destroy removes the copy 8 s after
                // spawning.
                Object.Destroy(source, 8f);
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Частицы выкапывания: " + e.Message); }
        }

        /// <summary>
        /// Ignores any exception, so one component that cannot be removed does not stop the rest of
        /// the stripping.
        /// </summary>
        private static void SafeDestroy(UnityEngine.Object o)
        {
            try { Object.DestroyImmediate(o); }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Finds the spawn state type by reflection, takes the first non-null static GameObject
        /// field whose name contains "effect", and stores it in queenEffect.
        /// </summary>
        private static GameObject GetQueenGroundEffectAuto()
        {
            try
            {
                System.Reflection.Assembly game = typeof(EntityStates.EntityState).Assembly;
                System.Type t = game.GetType("EntityStates.BeetleQueenMonster.SpawnState");
                if (t == null)
                {
                    LimiterSystem.Log.LogWarning("Эффект земли: не найден тип EntityStates.BeetleQueenMonster.SpawnState");
                    foreach (System.Type x in game.GetTypes())
                    {
                    }
                    return null;
                }
                GameObject found = null;
                // Walks from the most derived type toward object. DeclaredOnly checks each type's
                // own fields once, and found==null keeps the first match in that order.
                for (System.Type c = t; c != null && c != typeof(object); c = c.BaseType)
                {
                    foreach (System.Reflection.FieldInfo f in c.GetFields(
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (f.FieldType != typeof(GameObject)) continue;
                        GameObject go = f.GetValue(null) as GameObject;
                        if (go && found == null && f.Name.ToLowerInvariant().Contains("effect"))
                        {
                            found = go;
                        }
                    }
                }
                queenEffect = found;
                if (!queenEffect)
                {
                    LimiterSystem.Log.LogWarning("Эффект земли королевы не найден в статических полях, используется своя пыль. Ниже список подходящих префабов игры:");
                    DumpAddressKeys();
                }
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Эффект земли королевы: " + e.Message); }
            return queenEffect;
        }

        /// <summary>
        /// Scans every Addressables key for prefab paths whose lowercase form contains one of the
        /// listed words. Duplicates are skipped, and the scan stops after 150 distinct matches.
        /// </summary>
        private static void DumpAddressKeys()
        {
            try
            {
                int found = 0;
                System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
                foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator loc in Addressables.ResourceLocators)
                {
                    foreach (object key in loc.Keys)
                    {
                        string s = key as string;
                        // Keys that are not strings are skipped by the as-cast.
                        if (s == null || !s.EndsWith(".prefab", System.StringComparison.OrdinalIgnoreCase)) continue;
                        string l = s.ToLowerInvariant();
                        if (!l.Contains("queen") && !l.Contains("burrow") && !l.Contains("emerge") && !l.Contains("dig") && !l.Contains("spawnvfx") && !l.Contains("dust")) continue;
                        if (!seen.Add(s)) continue;
                        found++;
                        if (found >= 150) return;
                    }
                }
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Список адресов не получен: " + e.Message); }
        }
        /// <summary>
        /// -1 marks the state as not yet known: files not counted, or no step played yet.
        /// </summary>
        private static int stepFiles = -1;
        private static int lastStep = -1;
        private static bool dumped;
        private static bool stepLogged;
        /// <summary>
        /// Counts step1.wav, step2.wav and so on in the sounds folder, up to 8, stopping at the
        /// first gap; step1, step2 and step4 give 2. The count is cached, even when it is zero.
        /// </summary>
        private static int CountStepFiles()
        {
            if (stepFiles >= 0) return stepFiles;
            stepFiles = 0;
            try
            {
                string dir = Path.Combine(SaitamaModelSystem.PluginDir, "sounds");
                while (stepFiles < 8 && File.Exists(Path.Combine(dir, "step" + (stepFiles + 1) + ".wav"))) stepFiles++;
            }
            catch (System.Exception) { }
            return stepFiles;
        }

        public static void Footstep(GameObject owner, Vector3 feet, float speed)
        {
            try
            {
                if (FootstepSoundEnabled.Value)
                {
                    // звук шагов из своих wav, каждый раз случайный файл
                    int files = CountStepFiles();
                    if (files > 0)
                    {
                        // Random.Range with ints excludes the maximum, so picks run 1..files. With
                        // more than one file it rerolls until the pick differs from the last; with
                        // files=3 and last=2, the result is 1 or 3.
                        int pick;
                        do
                        {
                            pick = Random.Range(1, files + 1);
                        }
                        while (pick == lastStep && files > 1);
                        lastStep = pick;
                        // Whether this body is locally controlled is passed on to
                        // FxSystem.PlaySoundAt.
                        bool own = owner.GetComponent<CharacterBody>() && owner.GetComponent<CharacterBody>().hasEffectiveAuthority;
                        FxSystem.PlaySoundAt("step" + pick, feet, 30f, own, 1f);
                    }
                    else if (!string.IsNullOrEmpty(FootstepSoundEvent.Value))
                    {
                        // запасной вариант: событие Wwise из бандла игры
                        Util.PlaySound(FootstepSoundEvent.Value, owner);
                        if (!stepLogged)
                        {
                            stepLogged = true;
                        }
                    }
                }
            }
            catch (System.Exception e) { if (!stepLogged) { stepLogged = true; LimiterSystem.Log.LogWarning("Шаги: " + e.Message); } }
            // Sits outside the try, so dust still appears when sound playback throws.
            if (RunDustEnabled != null && RunDustEnabled.Value)
            {
                // Dust size grows with speed: speed 10 gives 0.9, speed 5 is clamped to 0.8, and
                // it reaches the 1.6 cap at 45.
                float size = Mathf.Clamp(0.7f + speed * 0.02f, 0.8f, 1.6f);
                Dust(feet + Vector3.up * 0.1f, Vector3.zero, 3, size, DustColor(0.75f));
            }
        }

        /// <summary>
        /// Dark, slightly green-grey dirt with a random brightness of 0.85 to 1.2.
        /// </summary>
        public static Color DirtColor()
        {
            float shade = Random.Range(0.85f, 1.2f);
            return new Color(0.17f * shade, 0.18f * shade, 0.15f * shade, 1f);
        }

        /// <summary>
        /// Skips directions shorter than 0.1, since sqrMagnitude &lt; 0.01. Otherwise it sends
        /// streaks backward from half a metre behind and puts dark dust on the ground within 5 m
        /// below.
        /// </summary>
        public static void Trail(Vector3 center, Vector3 direction, float speed)
        {
            if (TrailEnabled == null || !TrailEnabled.Value || direction.sqrMagnitude < 0.01f) return;
            Vector3 dir = direction.normalized;
            if (SwingEnabled != null && SwingEnabled.Value)
            {
                // Streak speed is 0.35 times the movement speed, capped at 40: speed 60 gives 21,
                // and speed 200 gives 40.
                Streaks(center - dir * 0.5f, -dir, 4, 2.5f, 0.35f, Mathf.Min(speed * 0.35f, 40f));
            }
            Vector3 ground;
            if (FindGround(center, 5f, out ground))
            {
                Dust(ground + Vector3.up * 0.1f, -dir * 2f, 2, 1.6f, DirtColor());
            }
        }

        public static Color DustColor(float alpha)
        {
            return new Color(0.78f, 0.72f, 0.62f, Mathf.Clamp01(alpha));
        }

        /// <summary>
        /// Casts straight down against the world layer, ignoring triggers. On a miss or an
        /// exception it returns false and leaves point equal to from.
        /// </summary>
        public static bool FindGround(Vector3 from, float maxDistance, out Vector3 point)
        {
            point = from;
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(from, Vector3.down, out hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    point = hit.point;
                    return true;
                }
            }
            catch (System.Exception) { }
            return false;
        }

        public static void Swing(FxKind kind, Ray aim)
        {
            if (SwingEnabled == null || !SwingEnabled.Value) return;
            // Streaks start 1.3 m along the aim ray. Counts, length, spread and speed grow from
            // barrage hits (2 streaks) to Serious (50). Any other kind emits nothing.
            Vector3 origin = aim.origin + aim.direction * 1.3f;
            switch (kind)
            {
                case FxKind.Punch:
                    Streaks(origin, aim.direction, 6, 1.4f, 0.3f, 45f);
                    break;
                case FxKind.BarrageHit:
                    Streaks(origin, aim.direction, 2, 1.2f, 0.4f, 40f);
                    break;
                case FxKind.BarrageFinal:
                    Streaks(origin, aim.direction, 16, 2.2f, 0.5f, 60f);
                    break;
                case FxKind.Serious:
                    Streaks(origin, aim.direction, 50, 3.5f, 0.8f, 90f);
                    break;
            }
        }
    }

    /// <summary>
    /// Per-body observer. It measures motion from transform deltas, so it also serves copies of the
    /// body this client does not control.
    /// </summary>
    public class SaitamaRunDust : MonoBehaviour
    {
        private CharacterBody body;
        private Vector3 lastPos;
        private float lastVertical;
        private bool hasLast;
        private bool wasGrounded = true;
        private float stepDistance;
        /// <summary>
        /// Animation-timed steps apply only when the option is on and the animation driver has
        /// registered this body. Otherwise Update plays steps by distance.
        /// </summary>
        private bool FootstepsFromAnimationActive()
        {
            return SaitamaParticles.FootstepsFromAnimation != null && SaitamaParticles.FootstepsFromAnimation.Value
                && SaitamaAnimDriver.StepBodies.Contains(body);
        }
        private float smoothSpeed;
        private const float stride0 = 0.0f;
        private float lastStepTime;
        private float lastGroundedTime;
        private bool loggedRun;

        private int lastJumpCount;
        private float lastJumpVoice;

        /// <summary>
        /// True while the "Body" state machine runs SaitamaLeapState. It keeps a leap from being
        /// taken as a jump on remote copies.
        /// </summary>
        private bool IsLeaping()
        {
            EntityStateMachine sm = EntityStateMachine.FindByCustomName(gameObject, "Body");
            return sm && sm.state is SaitamaLeapState;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Update()
        {
            if (!body) return;
            // Run dust switches off the dust alone; jump voice, sync and steps go on.
            bool dust = SaitamaParticles.RunDustEnabled != null && SaitamaParticles.RunDustEnabled.Value;
            float dt = Time.deltaTime;
            // A zero delta, for example while paused, would divide by zero in the speed maths
            // below.
            if (dt <= 0f) return;
            Vector3 pos = transform.position;
            // The first frame only records a position, so no speed comes from an undefined
            // previous one.
            if (!hasLast)
            {
                lastPos = pos;
                hasLast = true;
                return;
            }
            Vector3 delta = pos - lastPos;
            lastPos = pos;
            // Vertical velocity comes from Δy, and horizontal speed from the flattened delta; 0.1
            // m in 1/60 s is 6 m/s.
            float vertical = delta.y / dt;
            delta.y = 0f;
            float distance = delta.magnitude;
            float instant = distance / dt;
            // Exponential smoothing at a rate of 10/s, independent of frame rate. The blend per
            // frame is ≈0.154 at 60 fps and ≈0.283 at 30 fps.
            smoothSpeed = Mathf.Lerp(smoothSpeed, instant, 1f - Mathf.Exp(-10f * dt));
            // Speeds over 400 m/s count as a teleport. The frame skips jump, landing and step
            // logic and keeps wasGrounded unchanged.
            if (instant > 400f)
            {
                lastVertical = vertical;
                return;
            }
            // A body without a motor counts as grounded.
            bool grounded = body.characterMotor ? body.characterMotor.isGrounded : true;
            // Jump detection pauses for 0.15 s after a jump voice; meanwhile the else branch still
            // sends and records the counter so those jumps are not detected again later.
            if (body.characterMotor && Time.time - lastJumpVoice > 0.15f)
            {
                bool jumped;
                if (body.hasEffectiveAuthority)
                {
                    // прыжки и двойные прыжки считаю по счётчику двигателя, его синхронизирует сама игра и он не зависит от кадра
                    int jc = body.characterMotor.jumpCount;
                    // Only a rise in the motor's counter counts as a jump. A drop just moves
                    // lastJumpCount down to match.
                    jumped = jc > lastJumpCount;
                    // Only a client forwards how many new jumps occurred; on the host
                    // NetworkServer.active is true, so no message is sent.
                    if (jumped && !NetworkServer.active) SaitamaNet.SendJump(body, jc - lastJumpCount);
                    lastJumpCount = jc;
                }
                else
                {
                    // у чужого Сайтамы прыжок узнаю по отрыву от земли с заметной скоростью вверх
                    jumped = wasGrounded && !grounded && vertical > 3f && !IsLeaping();
                }
                if (jumped)
                {
                    lastJumpVoice = Time.time;
                    FxSystem.PlaySoundAt("jumpva", body.corePosition, 40f, body.hasEffectiveAuthority, 1f);
                }
            }
            else if (body.characterMotor && body.hasEffectiveAuthority)
            {
                int jc = body.characterMotor.jumpCount;
                if (jc > lastJumpCount && !NetworkServer.active) SaitamaNet.SendJump(body, jc - lastJumpCount);
                lastJumpCount = jc;
            }
            Vector3 feet = body.footPosition;
            if (grounded && !wasGrounded)
            {
                // Fall speed comes from the previous frame, because the landing frame's vertical
                // speed is already stopped. For example, fall 30 gives 15 puffs, speed 9 and size
                // 2.4; falls of 14 or less make no ring.
                float fall = -lastVertical;
                if (fall > 14f && dust)
                {
                    int count = Mathf.Clamp(Mathf.RoundToInt(fall * 0.5f), 6, 24);
                    SaitamaParticles.DustRing(feet, count, Mathf.Clamp(fall * 0.3f, 3f, 14f), Mathf.Clamp(fall * 0.08f, 0.9f, 2.5f), SaitamaParticles.DustColor(0.65f));
                }
            }
            else if (!grounded && wasGrounded && vertical > 3f && dust)
            {
                SaitamaParticles.Dust(feet, Vector3.zero, 2, 0.6f, SaitamaParticles.DustColor(0.4f));
            }
            if (grounded) lastGroundedTime = Time.time;
            // A 0.15 s grace after leaving the ground keeps steps going over small bumps.
            bool treadGround = grounded || Time.time - lastGroundedTime < 0.15f;
            // шаг по пройденному пути, только когда нужно и шаги не идут по кадрам  анимации
            bool animSteps = FootstepsFromAnimationActive();
            if (!animSteps && treadGround && smoothSpeed > 2f)
            {
                // Distance is capped at twice the step length, so a step delayed by FootstepMinGap
                // is owed at most once. At 1 m and 7 m/s (≈0.117 m per frame at 60 fps), steps
                // land about every 9 frames.
                stepDistance += distance;
                float step = SaitamaParticles.FootstepDistance.Value;
                stepDistance = Mathf.Min(stepDistance, step * 2f);
                if (stepDistance >= step && Time.time - lastStepTime >= SaitamaParticles.FootstepInterval.Value)
                {
                    stepDistance = 0f;
                    lastStepTime = Time.time;
                    SaitamaParticles.Footstep(gameObject, feet, smoothSpeed);
                    if (!loggedRun)
                    {
                        loggedRun = true;
                    }
                }
            }
            else
            {
                // Resets on stopping, in the air or when animation steps take over, so the next
                // distance-based step starts fresh.
                stepDistance = 0f;
            }
            // Kept for the next frame's landing and take-off checks.
            wasGrounded = grounded;
            lastVertical = vertical;
        }
    }
}
