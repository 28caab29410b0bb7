/*
 * Adds cosmetic effects for Saitama. OnKill plays the "Ok" line through SaitamaEh.PlayOk when a
 * boss or champion dies in what counts as one hit. OnStrike reacts only to Serious punches: it
 * spawns a HeadFlash star on the striker's head, throttled per body, and a GroundScar strip along
 * the aim ray. Bind fills the ConfigEntry fields the handlers read. HeadFlash and GroundScar each
 * build one procedural texture and a shared material through MakeMaterial on first use, then spawn
 * objects that fade their vertex alpha over time and destroy themselves.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace SaitamaMod
{
    /// <summary>
    /// «Аура Сайтамы» - косметические эффекты без новых спецспособностей:
    /// <para>• «Ok» (ok.wav), когда Сайтама убивает босса с одного удара;</para>
    /// <para>• блик на лысине в момент Serious Punch;</para>
    /// <para>• тёмная полоса на земле после Serious Punch, расширяющаяся с расстоянием.</para>
    /// </summary>
    public static class SaitamaFlair
    {
        public const int OkSignal = 100;

        /// <summary>
        /// These fields stay null until Bind runs, so the handlers test the enable flags for null
        /// before reading them.
        /// </summary>
        public static ConfigEntry<bool> OkEnabled;
        public static ConfigEntry<bool> HeadFlashEnabled;
        public static ConfigEntry<float> HeadFlashSize;
        /// <summary>
        /// OnStrike compares this against unscaled time, separately for each body.
        /// </summary>
        public static ConfigEntry<float> HeadFlashMinGap;
        // === Тёмная полоса на земле ===
        public static ConfigEntry<bool> ScarEnabled;
        /// <summary>
        /// GroundScar.Spawn raises this to at least one second.
        /// </summary>
        public static ConfigEntry<float> ScarSeconds;
        /// <summary>
        /// GroundScar.Spawn raises this to at least 0.1 m.
        /// </summary>
        public static ConfigEntry<float> ScarStartWidth;
        /// <summary>
        /// If this is below the start width, the start width is used, so the strip never narrows
        /// with distance.
        /// </summary>
        public static ConfigEntry<float> ScarEndWidth;
        // === Громкость «Ok» относительно остальных звуков мода ===
        public static ConfigEntry<float> OkBoost;
        // === Максимальная длина полосы на земле ===
        public static ConfigEntry<float> ScarMaxLength;

        /// <summary>
        /// Every entry lives in the "Flair" section. This must run before the effect handlers need
        /// real settings.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            OkEnabled = config.Bind("Flair", "OkOnBossOneShot", true, "Сайтама говорит «Ok» (ok.wav), когда убивает босса с одного удара");
            HeadFlashEnabled = config.Bind("Flair", "HeadFlash", true, "Блик на лысине во время Serious Punch");
            HeadFlashSize = config.Bind("Flair", "HeadFlashSize", 0.8f, "Размер блика, метров");
            HeadFlashMinGap = config.Bind("Flair", "HeadFlashMinGap", 0.12f, "Минимум секунд между бликами (чтобы не мигало на шквале ударов)");
            ScarEnabled = config.Bind("Flair", "GroundScar", true, "Тёмная полоса на земле после Serious Punch, расширяется с расстоянием (видна всем)");
            ScarSeconds = config.Bind("Flair", "GroundScarSeconds", 10f, "Сколько секунд держится полоса на земле");
            ScarStartWidth = config.Bind("Flair", "GroundScarStartWidth", 0.8f, "Ширина полосы на земле у Сайтамы, метров");
            ScarEndWidth = config.Bind("Flair", "GroundScarEndWidth", 16f, "Ширина полосы на дальнем конце, метров (полоса растёт с расстоянием)");
            OkBoost = config.Bind("Flair", "OkVolumeBoost", 3f, "Во сколько раз «Ok» громче обычных звуков мода (итоговая громкость не выше максимальной у игры)");
            ScarMaxLength = config.Bind("Flair", "GroundScarMaxLength", 80f, "Максимальная длина полосы на земле, метров");
        }

        /// <summary>Срабатывает на убийство. Проверяет все условия для «Ok» и проигрывает его.</summary>
        public static void OnKill(DamageReport report)
        {
            // Any exception is logged as a warning and goes no further than this handler.
            try
            {
                if (OkEnabled == null || !OkEnabled.Value) return;
                if (report == null || !report.victimBody || !report.attackerBody) return;

                CharacterBody victim = report.victimBody;
                // Only bosses or champions qualify. Other kills return without sound.
                if (!victim.isBoss && !victim.isChampion) return;

                HealthComponent hc = victim.healthComponent;
                // A missing health component gives 0, and the next line then returns.
                float hp = hc ? hc.fullCombinedHealth : 0f;
                if (hp <= 0f) return;
                // Two tests count as a one-shot. Example with a full combined health of 1000:
                // damageDealt of 990 or more passes. So does a victim that had 900 or more just
                // before the killing hit, even if damageDealt is lower.
                bool oneShot = report.damageDealt >= hp * 0.99f || report.combinedHealthBeforeDamage >= hp * 0.9f;
                if (!oneShot) return;

                SaitamaEh.PlayOk(report.attackerBody);
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Ok: " + e.Message); }
        }

        /// <summary>После каждого удара - блик и полоса на земле, если это Serious Punch.</summary>
        public static void OnStrike(FxKind kind, Ray aim, bool owner, float range, CharacterBody body)
        {
            try
            {
                // Every other strike kind produces no flash and no strip.
                if (kind != FxKind.Serious) return;
                if (body && HeadFlashEnabled != null && HeadFlashEnabled.Value)
                {
                    float last;
                    // The first flash for a body always spawns, since TryGetValue fails. After
                    // that, with a gap of 0.12, strikes at 1.00 and 1.05 give one flash. A strike
                    // at 1.13 gives a second. The timestamp is updated only when a flash spawns,
                    // so skipped strikes do not push the gap back.
                    if (!lastFlash.TryGetValue(body, out last) || Time.unscaledTime - last >= HeadFlashMinGap.Value)
                    {
                        lastFlash[body] = Time.unscaledTime;
                        HeadFlash.Spawn(body);
                    }
                }
                // A zero or negative range skips the strip. The strip starts at the aim origin and
                // follows the aim direction.
                if (range > 0f && ScarEnabled != null && ScarEnabled.Value)
                    GroundScar.Spawn(aim.origin, aim.direction, range);
            }
            catch (System.Exception e) { LimiterSystem.Log.LogWarning("Эффекты удара: " + e.Message); }
        }

        /// <summary>
        /// Holds one last-flash time per body, written only in OnStrike.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<CharacterBody, float> lastFlash =
            new System.Collections.Generic.Dictionary<CharacterBody, float>();

        /// <summary>
        /// Returns null when SaitamaParticles.GetShader gives no shader, and both callers then
        /// spawn nothing. HideAndDontSave keeps the cached material out of the hierarchy and out of
        /// scene unloads.
        /// </summary>
        internal static Material MakeMaterial(Texture2D tex)
        {
            Shader shader = SaitamaParticles.GetShader();
            if (!shader) return null;
            Material m = new Material(shader) { mainTexture = tex };
            m.hideFlags = HideFlags.HideAndDontSave;
            return m;
        }
    }

    /// <summary>
    /// Короткая 4-лучевая «звезда» в момент Serious Punch. Крепится к голове персонажа - следует
    /// за ней в анимации, лицом всегда к камере, ослабевает к концу.
    /// </summary>
    public class HeadFlash : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in unscaled seconds. LateUpdate destroys the object once it is reached.
        /// </summary>
        private const float Life = 0.3f;
        /// <summary>
        /// starTex and mat are shared by every flash and built lazily in Spawn.
        /// </summary>
        private static Texture2D starTex;
        private static Material mat;
        private float start;
        private float size;
        private Mesh mesh;
        private MeshRenderer renderer;

        /// <summary>
        /// Builds a 128×128 white-warm texture whose alpha holds the star shape.
        /// </summary>
        private static Texture2D MakeStar()
        {
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            const int s = 128;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // These map pixel centres to [-1, 1]. Example: x = 0 gives u ≈ -0.992, and x =
                    // 127 gives u ≈ 0.992.
                    float u = (x + 0.5f) / s * 2f - 1f;
                    float v = (y + 0.5f) / s * 2f - 1f;
                    // ядро + горизонтальный и вертикальный лучи + диагональные лучи послабее
                    float core = Mathf.Exp(-(u * u + v * v) * 28f);
                    // The horizontal ray falls off sharply across v and slowly along u. Example:
                    // at u = 0.5, v = 0, hor = exp(-1.2) ≈ 0.30.
                    float hor = Mathf.Exp(-Mathf.Abs(v) * 40f) * Mathf.Exp(-Mathf.Abs(u) * 2.4f);
                    float ver = Mathf.Exp(-Mathf.Abs(u) * 40f) * Mathf.Exp(-Mathf.Abs(v) * 2.4f);
                    // Rotates the coordinates by 45°, with 0.7071 ≈ 1/√2, so the diagonal rays
                    // reuse the same ray formula.
                    float du = (u + v) * 0.7071f, dv = (u - v) * 0.7071f;
                    float diag = 0.45f * (Mathf.Exp(-Mathf.Abs(du) * 50f) * Mathf.Exp(-Mathf.Abs(dv) * 3.5f) +
                                          Mathf.Exp(-Mathf.Abs(dv) * 50f) * Mathf.Exp(-Mathf.Abs(du) * 3.5f));
                    // At the centre the sum is 1.2 + 1.7 + 0.9 = 3.8, which clamps to full alpha.
                    float a = Mathf.Clamp01(core * 1.2f + 0.85f * (hor + ver) + diag);
                    tex.SetPixel(x, y, new Color(1f, 0.97f, 0.9f, a));
                }
            tex.Apply();
            return tex;
        }

        /// <summary>Пытается найти кость головы по стандартному скелету; если не выйдет - ищет её по имени.</summary>
        private static Transform FindHead(CharacterBody body)
        {
            Animator anim = SaitamaAnim.GetAnimator(body);
            if (!anim) return null;
            // A humanoid avatar's head bone is tried first. The name search runs only if that
            // fails.
            if (anim.isHuman)
            {
                Transform t = anim.GetBoneTransform(HumanBodyBones.Head);
                if (t) return t;
            }
            // Matching is case-insensitive: an exact "head", a ".head" or "_head" suffix, or any
            // name beginning with "head". The first match in hierarchy order wins.
            foreach (Transform t in anim.GetComponentsInChildren<Transform>())
            {
                string n = t.name.ToLowerInvariant();
                if (n == "head" || n.EndsWith(".head") || n.EndsWith("_head") || n.StartsWith("head")) return t;
            }
            return null;
        }

        public static void Spawn(CharacterBody body)
        {
            // If no material can be made, the flash is skipped entirely.
            if (!starTex) starTex = MakeStar();
            if (!mat) mat = SaitamaFlair.MakeMaterial(starTex);
            if (!mat) return;

            Transform head = FindHead(body);
            GameObject go = new GameObject("SaitamaHeadFlash");
            if (head)
            {
                // Parenting to the bone makes the flash follow the head animation. Passing false
                // plus a zero local position puts it exactly on the bone first.
                go.transform.SetParent(head, false);
                go.transform.localPosition = Vector3.zero;
                // чуть выше и впереди кости головы, по направлению тела
                go.transform.position += body.gameObject.transform.up * 0.12f + body.gameObject.transform.forward * 0.1f;
            }
            else
            {
                // Без кости головы - блик над центром тела.
                go.transform.position = body.corePosition + Vector3.up * 0.7f;
            }

            HeadFlash hf = go.AddComponent<HeadFlash>();
            // Unscaled time keeps the flash length independent of Time.timeScale.
            hf.start = Time.unscaledTime;
            hf.size = GetHeadFlashSize();
            // Build comes after size is set, because Face reads it.
            hf.Build();
        }

        /// <summary>
        /// The fallback equals Bind's default for when Bind has not run.
        /// </summary>
        private static float GetHeadFlashSize() { return SaitamaFlair.HeadFlashSize != null ? SaitamaFlair.HeadFlashSize.Value : 0.8f; }

        private void Build()
        {
            mesh = new Mesh();
            // This is a unit quad centred on the origin in the local XY plane, so a scale of sz
            // makes it sz metres wide.
            mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            mesh.colors32 = new[] {
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Sets scale, facing and alpha before the first frame. At t = 0 the alpha is 0.
            Face(0f);
        }

        private void Face(float t)
        {
            // p rises from 0 to 1 and back to 0 over the life. Example with size 0.8: t = 0 gives
            // sz = 0.28, and t = 0.5 gives sz = 0.8 × 1.25 = 1.0.
            float p = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
            float sz = size * (0.35f + 0.9f * p);
            // Dividing by the parent's scale keeps the world size equal to sz. Example: a parent
            // scale of 2 gives a local scale of sz / 2. The Max calls guard against a zero scale.
            transform.localScale = new Vector3(sz, sz, sz) * Mathf.Max(0.0001f, 1f / Mathf.Max(0.0001f, ParentScale()));
            Camera cam = Camera.main;
            // LookRotation turns local +Z toward the camera. The extra roll spins the star by up
            // to 40° over its life.
            if (cam) transform.rotation = Quaternion.LookRotation(cam.transform.position - transform.position)
                                        * Quaternion.Euler(0f, 0f, t * 40f);
            if (mesh)
            {
                // Alpha rises faster than p and is full once p ≥ about 0.714. Example: p = 0.5
                // gives 0.7, which is 179.
                byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(p * 1.4f));
                Color32 c = new Color32(255, 255, 255, a);
                mesh.colors32 = new[] { c, c, c, c };
            }
        }

        /// <summary>Масштаб родителя - размер блика делится на него, чтобы не зависеть от масштаба модели.</summary>
        private float ParentScale()
        {
            // Only the x component is used. A flash with no parent, the fallback without a head
            // bone, uses 1.
            return transform.parent ? transform.parent.lossyScale.x : 1f;
        }

        private void LateUpdate()
        {
            // t is the age as a fraction of Life, so the flash is removed after 0.3 unscaled
            // seconds.
            float t = (Time.unscaledTime - start) / Life;
            if (t >= 1f) { Destroy(gameObject); return; }
            Face(t);
        }

        private void OnDestroy()
        {
            // A mesh made with new Mesh is not freed with its GameObject, so it is destroyed here.
            if (mesh) Destroy(mesh);
        }
    }

    /// <summary>
    /// Тёмная «линия» по следу Serious Punch - мягкий чёрный мазок на земле вдоль движения, ширина которого
    /// растёт с расстоянием: близко к Сайтаме - едва заметный штрих, на дальнем конце - уже широкая полоса.
    /// Без миганий и мешанины - всё строится сразу и её прозрачность плавно затухает за несколько секунд.
    /// </summary>
    public class GroundScar : MonoBehaviour
    {
        private static Texture2D scarTex;
        private static Material mat;
        private Mesh mesh;
        /// <summary>
        /// baseColors keeps the alphas computed at spawn. colors is a working copy that Update
        /// rewrites while fading.
        /// </summary>
        private Color32[] baseColors;
        private Color32[] colors;
        private float start;
        private float life;

        private static Texture2D MakeTexture()
        {
            // 64 pixels across the strip and 128 along it. Repeat lets V tile along the length.
            Texture2D tex = new Texture2D(64, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            // The fixed seed gives the same unevenness on every build.
            System.Random r = new System.Random(1234);
            float[] jitter = new float[128];
            for (int i = 0; i < 128; i++) jitter[i] = (float)r.NextDouble();
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f * 2f - 1f;                 // поперёк полосы: -1 край .. 1 край
                    float plateau = Mathf.Clamp01(1f - Mathf.Abs(u));     // крышка полосы
                    plateau = plateau * plateau * (3f - 2f * plateau);    // плавно на стыках крышки и краёв
                    // Sampling row y·7 mod 128 takes a different jitter value than the row's own,
                    // used below.
                    float breakup = 0.82f + 0.18f * jitter[y * 7 % 128];  // небольшая неровность, чтобы не было прямой линейки
                    // Example at u = 0: plateau is 1, and dividing by breakup (0.82–1) clamps to
                    // 1, scaled by 0.65–1. At u = 0.5, smoothstep gives 0.5, which reaches at most
                    // 0.61.
                    float a = Mathf.Clamp01(plateau / breakup) * (0.65f + 0.35f * jitter[y]);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Builds the whole strip mesh at once, then creates an object that only fades it.
        /// </summary>
        public static void Spawn(Vector3 origin, Vector3 direction, float range)
        {
            if (!scarTex) scarTex = MakeTexture();
            if (!mat) mat = SaitamaFlair.MakeMaterial(scarTex);
            if (!mat) return;

            // The direction is flattened to XZ. A near-vertical aim leaves too little horizontal
            // direction, so no strip is made.
            Vector3 dir = new Vector3(direction.x, 0f, direction.z);
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            // side is horizontal and perpendicular to dir. Example: dir = +Z gives side = +X.
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;

            float length = Mathf.Min(range, SaitamaFlair.ScarMaxLength.Value);
            float w0 = Mathf.Max(0.1f, SaitamaFlair.ScarStartWidth.Value);
            float w1 = Mathf.Max(w0, SaitamaFlair.ScarEndWidth.Value);
            // Example: a length of 80 gives ceil(40) = 40 steps of 2 m. A length of 3 gives
            // ceil(1.5) = 2, the minimum, with 1.5 m steps. Lengths above 120 are held at 60
            // steps, so the steps grow longer.
            int steps = Mathf.Clamp(Mathf.CeilToInt(length / 2f), 2, 60);    // шаг около двух метров по длине
            float stepLen = length / steps;

            System.Collections.Generic.List<Vector3> verts = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> uvs = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<Color32> cols = new System.Collections.Generic.List<Color32>();
            System.Collections.Generic.List<int> tris = new System.Collections.Generic.List<int>();

            // y carries over between points, so a missed raycast reuses the last ground height,
            // starting from the origin height.
            float y = origin.y;
            // Only world geometry is hit, so bodies and other layers do not lift the strip.
            int worldMask = LayerIndex.world.mask;
            for (int i = 0; i <= steps; i++)
            {
                float off = i * stepLen;
                Vector3 ctr = origin + dir * off;
                float fade = 1f - (float)i / steps;                          // ближе к Сайтаме - темнее, дальше - светлее
                // Example with widths 0.8 and 16: at the midpoint, halfW = 8.4 / 2 = 4.2.
                float halfW = Mathf.Lerp(w0, w1, (float)i / steps) * 0.5f;
                // высота точки считается по реальной земле в XZ, полоса идёт по её рельефу
                for (int side2 = -1; side2 <= 1; side2 += 2)
                {
                    Vector3 p = ctr + side * halfW * side2;
                    RaycastHit hit;
                    // The ray starts 8 m above the point and reaches 40 m, so it finds ground from
                    // 8 m above down to 32 m below.
                    if (Physics.Raycast(p + Vector3.up * 8f, Vector3.down, out hit, 40f, worldMask, QueryTriggerInteraction.Ignore))
                        y = hit.point.y;
                    // The 0.08 m lift keeps the strip from depth-fighting the ground it lies on.
                    verts.Add(new Vector3(p.x, y + 0.08f, p.z));
                    // U is 0 on one edge and 1 on the other. V grows by 1 every 6 m, so the
                    // texture repeats along the length.
                    uvs.Add(new Vector2(side2 < 0 ? 0f : 1f, off / 6f));
                    // The value stays at 0.85 × 255 ≈ 217 while fade ≥ 0.133, then drops to 0.2 ×
                    // 0.85 × 255 ≈ 43 at the far end.
                    byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(Mathf.Min(1f, fade * 6f + 0.2f)) * 0.85f);
                    cols.Add(new Color32(18, 15, 13, a));
                }
                if (i > 0)
                {
                    // Each step adds a pair of vertices (one per edge). Row i−1 sits at b and b+1,
                    // and row i at b+2 and b+3. The two triangles fill the quad between them.
                    int b = (i - 1) * 2;
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b + 1); tris.Add(b + 2); tris.Add(b + 3);
                }
            }

            GameObject go = new GameObject("SaitamaGroundScar");
            GroundScar s = go.AddComponent<GroundScar>();
            s.mesh = new Mesh();
            s.mesh.SetVertices(verts);
            s.mesh.SetUVs(0, uvs);
            s.baseColors = cols.ToArray();
            // The clone leaves baseColors untouched, so each fade frame scales from the spawn
            // alphas.
            s.colors = (Color32[])s.baseColors.Clone();
            s.mesh.colors32 = s.colors;
            s.mesh.SetTriangles(tris, 0);
            s.mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = s.mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // Unlike HeadFlash, this uses scaled time, so the strip's life follows Time.timeScale.
            s.start = Time.time;
            s.life = Mathf.Max(1f, SaitamaFlair.ScarSeconds.Value);
        }

        private void Update()
        {
            float e = Time.time - start;
            if (e >= life) { Destroy(gameObject); return; }
            float t = e / life;
            // Example with a life of 10 s: at 5 s, f = 1. At 8.5 s, t = 0.85 and f = 0.5.
            float f = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;                // заметная до 70% жизни, потом плавно гаснет
            // During the fully visible phase the vertex colours are not rewritten.
            if (f >= 0.999f) return;
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = baseColors[i];
                colors[i].a = (byte)(baseColors[i].a * f);
            }
            mesh.colors32 = colors;
        }

        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }
}
