/*
 * Draws two growing lines of dust puffs and tumbling dirt chunks along the left and right edges of
 * a flat cone laid on the ground. Spawn checks the config toggle, flattens the direction onto the
 * horizontal plane, and builds a world-space particle system with manual emission. It then
 * attaches a DustLines component whose Update pushes a front forward at Speed metres per second
 * and emits puffs every PuffSpacing metres on both edges, snapped to the terrain by GroundPoint.
 * The puff and chunk materials are built once and shared through static fields. When GetMaterial
 * finds no shader, SpawnFallback spawns a game hit effect along the edges instead, and only where
 * a server is active.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    // Линии пыли по краям конуса удара, растущие от игрока вперёд.
    public class DustLines : MonoBehaviour
    {
        private static readonly string[] ShaderNames =
        {
            "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Standard Unlit", "UI/Default",
        };
        /// <summary>
        /// Shared puff material, built on the first successful GetMaterial call and reused by every
        /// dust object after that.
        /// </summary>
        private static Material material;
        private static string materialShader;
        /// <summary>
        /// Set on the first GetMaterial call, so a failed shader lookup is not retried and null
        /// keeps being returned.
        /// </summary>
        private static bool materialTried;
        /// <summary>
        /// Static, so the exception warning in Spawn is logged at most once per session.
        /// </summary>
        private static bool warned;
        private static bool logged;
        /// <summary>
        /// Distance in metres between puff steps along each edge. At 60 frames per second the front
        /// grows by about 1.67 m per frame, so Update makes one or two steps per frame.
        /// </summary>
        private const float PuffSpacing = 0.9f;
        // Скорость роста линий, м/с.
        private const float Speed = 100f;

        private ParticleSystem system;
        /// <summary>
        /// Child chunk system made by CreateDebris. It can be null, and EmitDebris checks for that.
        /// </summary>
        private ParticleSystem debris;   private static Material debrisMaterial;       // один материал на все обломки
        /// <summary>
        /// Ground point under the origin, measured by GroundPoint. Both edges are measured from
        /// here.
        /// </summary>
        private Vector3 start;
        private Vector3 heading;
        private Vector3 right;
        /// <summary>
        /// Tangent of the half-angle. It sets how far each edge lies sideways per metre of forward
        /// distance.
        /// </summary>
        private float tan;
        private float range;
        private float startTime;
        /// <summary>
        /// Distance along heading already covered by puffs. Spawn sets it to 1, so the first step
        /// lands 1.9 m out.
        /// </summary>
        private float emitted;
        private float scale;
        private float seconds;

        /// <summary>
        /// fullAngle is in degrees. It is halved and clamped to 1..85 before the tangent is taken;
        /// for example, 60 becomes 30, and tan gives about 0.577.
        /// </summary>
        public static void Spawn(Vector3 origin, Vector3 direction, float range, float fullAngle)
        {
            if (FxSystem.ConeIndicatorEnabled == null || !FxSystem.ConeIndicatorEnabled.Value) return;
            try
            {
                Vector3 heading = Vector3.ProjectOnPlane(direction, Vector3.up);
                // A direction that is nearly vertical has almost no horizontal part (squared
                // length under 0.01), so world forward is used instead.
                if (heading.sqrMagnitude < 0.01f) heading = Vector3.forward;
                heading.Normalize();
                // Up crossed with heading gives the horizontal unit vector to the right of heading
                // in Unity's left-handed axes. Side -1 is the left edge and +1 the right edge.
                Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
                float tan = Mathf.Tan(Mathf.Clamp(fullAngle * 0.5f, 1f, 85f) * Mathf.Deg2Rad);
                // DustScale falls back to 1.5 when its config entry is missing, while
                // ConeIndicatorSeconds is read directly and floored at 0.3 s.
                float scale = FxSystem.DustScale != null ? FxSystem.DustScale.Value : 1.5f;
                float seconds = Mathf.Max(0.3f, FxSystem.ConeIndicatorSeconds.Value);
                Material dust = GetMaterial();
                // No material: the game effect is used instead and no DustLines component is
                // created.
                if (dust == null) { SpawnFallback(origin, heading, right, tan, range); return; }

                GameObject go = new GameObject("SaitamaDust");
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // playOnAwake is also turned off, so the system starts only at the Play call
                // below, after every module is set.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.loop = false;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 5000;
                // Only a default, since Update gives each puff its own lifetime of 0.7 to 1 times
                // seconds.
                main.startLifetime = seconds;
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;     // частицы посылаем вручную, точно по линиям
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = false;

                // Alpha fades in over the first 6% of life, holds until 65%, and fades out by the
                // end. The colour keys stay white, so each puff's tint comes from DirtColor.
                Gradient grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(1f, 0.06f),
                        new GradientAlphaKey(1f, 0.65f),
                        new GradientAlphaKey(0f, 1f),
                    });
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(grad);
                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                // Puffs swell from 0.6 to 1.4 times their start size over their life.
                sol.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));

                ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = dust;
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                ps.Play();

                DustLines lines = go.AddComponent<DustLines>();
                lines.system = ps;
                lines.debris = CreateDebris(go);
                lines.start = GroundPoint(origin);
                lines.heading = heading;
                lines.right = right;
                lines.tan = tan;
                lines.range = range;
                lines.scale = scale;
                lines.seconds = seconds;
                lines.startTime = Time.time;
                // Starting at 1 instead of 0 keeps the first puffs off the player's feet.
                lines.emitted = 1f;
                if (!logged)
                {
                    logged = true;
                }
                // Lifetime covers the growth time plus one puff lifetime plus 1 s. For example,
                // range 30 and seconds 2 give 0.3 + 2 + 1 = 3.3 s. The child chunk system goes
                // with it.
                UnityEngine.Object.Destroy(go, range / Speed + seconds + 1f);
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    LimiterSystem.Log.LogWarning("Линии пыли не показаны: " + e.Message);
                }
            }
        }

        // Материал создаётся один раз; без шейдера возвращается null и включается запасной эффект.
        private static Material GetMaterial()
        {
            // Returns the cached result, including a cached null.
            if (materialTried) return material;
            materialTried = true;
            Shader shader = SaitamaParticles.GetShader();
            if (shader)
            {
                material = new Material(shader);
                material.mainTexture = MakePuffTexture();
                materialShader = shader.name;
                return material;
            }
            LimiterSystem.Log.LogWarning("Пыль: не найден подходящий шейдер, используется запасной эффект игры");
            return null;
        }

        // Облачко с неровным краем.
        private static Texture2D MakePuffTexture()
        {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Maps the pixel to -1..1 around the texture centre.
                    float dx = (x - 64f) / 64f, dy = (y - 64f) / 64f;
                    float angle = Mathf.Atan2(dy, dx);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Three sine waves of 3, 5 and 8 lobes move the edge radius between about 0.50
                    // and 0.94, which makes an uneven outline.
                    float edge = 0.72f
                        + 0.10f * Mathf.Sin(angle * 3f + 0.7f)
                        + 0.07f * Mathf.Sin(angle * 5f + 2.1f)
                        + 0.05f * Mathf.Sin(angle * 8f + 4.3f);
                    // The factor 25 gives a soft band about 0.04 wide. For example, dist 0.70
                    // against edge 0.72 gives alpha 0.5.
                    float alpha = Mathf.Clamp01((edge - dist) * 25f);   // неровный край
                    // RGB is white, so the particle start colour alone decides the hue.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private static Color DirtColor()
        {
            // One random factor scales all three channels, so the dark earth tone keeps its ratios
            // and only its brightness changes (red up to about 0.20).
            float bright = UnityEngine.Random.Range(0.85f, 1.2f);   // разброс яркости, тон общий
            return new Color(0.17f * bright, 0.18f * bright, 0.15f * bright, 1f);
        }

        /// <summary>
        /// Builds the chunk system as a child of the dust object, so it is destroyed with it. Any
        /// exception returns null, and the dust lines go on without chunks.
        /// </summary>
        private static ParticleSystem CreateDebris(GameObject parent)
        {
            try
            {
                if (!debrisMaterial)
                {
                    Shader shader = SaitamaParticles.GetShader();
                    if (!shader) return null;
                    debrisMaterial = new Material(shader)
                    {
                        mainTexture = MakeChunkTexture()
                    };
                    // Keeps the shared material hidden and out of saved scenes, so it survives
                    // across dust objects.
                    debrisMaterial.hideFlags = HideFlags.HideAndDontSave;
                }
                GameObject go = new GameObject("SaitamaDebris");
                go.transform.SetParent(parent.transform, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.loop = false;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 4000;
                // Strong gravity makes the chunks arc up and drop back quickly.
                main.gravityModifier = 2.2f;
                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = false;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = false;
                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);   // обломки кувыркаются
                ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
                rend.sharedMaterial = debrisMaterial;
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                ps.Play();
                return ps;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Throws three chunks from 0.5 m above p, with upward speed of 5 to 13 m/s. Size scales
        /// with scale, but never below a factor of 0.6; for example, scale 0.3 still gives 0.108 to
        /// 0.3.
        /// </summary>
        private void EmitDebris(Vector3 p)
        {
            if (!debris) return;
            for (int i = 0; i < 3; i++)
            {
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
                {
                    position = p + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0.5f,
                        UnityEngine.Random.Range(-0.8f, 0.8f)),
                    velocity = new Vector3(UnityEngine.Random.Range(-4f, 4f),
                        UnityEngine.Random.Range(5f, 13f),
                        UnityEngine.Random.Range(-4f, 4f)),
                    startSize = UnityEngine.Random.Range(0.18f, 0.5f) * Mathf.Max(0.6f, scale),
                    startLifetime = UnityEngine.Random.Range(0.8f, 1.5f),
                    startColor = DirtColor(),
                    rotation = UnityEngine.Random.Range(0f, 360f)
                };
                debris.Emit(ep, 1);
            }
        }

        // Неровный комок для обломков.
        private static Texture2D MakeChunkTexture()
        {
            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            // Radii of five lobes placed evenly around the circle.
            float[] bite = { 0.95f, 0.6f, 0.85f, 0.5f, 0.9f };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - 16f) / 16f, dy = (y - 16f) / 16f;
                    // Shifts the angle to 0..2π, so pos runs from 0 to 5 and the modulo wraps 5
                    // back to lobe 0.
                    float angle = Mathf.Atan2(dy, dx) + Mathf.PI;
                    float pos = angle / (2f * Mathf.PI) * bite.Length;
                    int i = Mathf.FloorToInt(pos) % bite.Length;
                    int j = (i + 1) % bite.Length;
                    // Interpolates between neighbouring lobes. For example, angle π gives pos 2.5,
                    // halfway between 0.85 and 0.5, so the radius is 0.675.
                    float r = Mathf.Lerp(bite[i], bite[j], pos - Mathf.Floor(pos));
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01((r - dist) * 12f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private static Vector3 GroundPoint(Vector3 position)
        {
            // The ray starts 2 m up, so a point slightly below the surface still finds it. Only
            // the world layer is hit.
            if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 20f,
                    LayerIndex.world.mask))
                return hit.point;
            // With no ground within 18 m below (the ray starts 2 m up and runs 20 m), the point
            // is placed 1.2 m under the given position.
            return position + Vector3.down * 1.2f;
        }

        /// <summary>
        /// side is -1 for the left edge and +1 for the right edge. forward is the distance along
        /// heading from start.
        /// </summary>
        private Vector3 EdgePoint(float forward, float side)
        {
            // The ApexBack offset makes the lines start apart at the origin, ApexBack·tan to each
            // side, and widen with distance like the hit cone.
            float t = (forward + PunchUtil.ApexBack) * tan * side;
            Vector3 p = start + heading * forward + right * t;
            // The extra 3 m means the ray runs from 5 m above the point down to 15 m below it, so
            // slopes in both directions are found.
            return GroundPoint(p + Vector3.up * 3f);   // по рельефу: подъём холмом не искажает линию
        }

        private void Update()
        {
            // Stops once the particle system is gone.
            if (!system) return;
            // Growth is capped at range. After a long frame the while loop catches up; for
            // example, a 0.05 s frame adds 5 m, which is about five or six steps.
            float grown = Mathf.Min(range, (Time.time - startTime) * Speed);
            while (emitted < grown)
            {
                // Adds before emitting, so the last step can land up to 0.9 m beyond grown.
                emitted += PuffSpacing;
                for (int side = -1; side <= 1; side += 2)
                {
                Vector3 p = EdgePoint(emitted, side);
                // Two layers of puffs, 0.6 m and 1.1 m above the ground point, give each step some
                // height.
                for (int layer = 0; layer < 2; layer++)
                {
                    ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams
                    {
                        position = p + new Vector3(
                            UnityEngine.Random.Range(-0.6f, 0.6f), 0.6f + layer * 0.5f,
                            UnityEngine.Random.Range(-0.6f, 0.6f)),
                        velocity = new Vector3(
                            UnityEngine.Random.Range(-0.5f, 0.5f),
                            UnityEngine.Random.Range(0.4f, 1.2f),
                            UnityEngine.Random.Range(-0.5f, 0.5f)),
                        startSize = UnityEngine.Random.Range(3.5f, 6f) * scale
                            * (1f + emitted / Mathf.Max(1f, range) * 0.4f),
                        startLifetime = UnityEngine.Random.Range(0.7f, 1f) * seconds,
                        startColor = DirtColor(),
                        rotation = UnityEngine.Random.Range(0f, 360f)
                    };
                    system.Emit(ep, 1);
                }
                // Three chunks per edge point, on top of the two puffs.
                EmitDebris(p);
            }
            }
        }

        // Запасной путь без шейдера: эффект попадания вдоль краёв конуса.
        private static void SpawnFallback(Vector3 origin, Vector3 heading, Vector3 right, float tan, float range)
        {
            // Runs only where NetworkServer is active, and spawns its effects through
            // EffectManager.
            if (!NetworkServer.active) return;
            GameObject prefab = FxSystem.GetPrefab(FxSystem.HitEffectPath.Value);
            if (!prefab) return;
            Vector3 start = GroundPoint(origin);
            // One effect every 3 m from 2 m out, on both edges. For example, range 20 gives seven
            // steps (2 to 20) and 14 effects.
            for (float along = 2f; along <= range; along += 3f)
                for (int side = -1; side <= 1; side += 2)
                {
                    float t = (along + PunchUtil.ApexBack) * tan * side;
                    Vector3 p = GroundPoint(start + heading * along + right * t + Vector3.up * 3f);
                    EffectManager.SpawnEffect(prefab, new EffectData
                    {
                        origin = p,
                        scale = 1.5f
                    }, true);
                }
        }
    }
}
