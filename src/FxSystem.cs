/*
 * Drives the hit feedback for the punches: per-strike sound, particles, camera shake, world-space
 * booms, a fading cone mesh, a full-screen impact frame and a short time stop. Init binds every
 * config entry and sets the sound folder, and most entry points do nothing while those entries are
 * still null. Play picks sound, shake and boom sizes by FxKind and fans out to the particle,
 * flair, shake and effect helpers; the booms are spawned only on the server. Sounds go through
 * Windows MCI with a pre-scaled WAV copy per volume level, otherwise through SaitamaAudio.
 * ImpactFrameOverlay.Play starts HitStop, then uses the shader frame or falls back to its own
 * OnGUI drawing, both timed on unscaled time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SaitamaMod
{
    // Эффекты:
    // - impact frame: белая вспышка с линиями, 0.07с, потом чёрная с линиями и плавное проявление,
    //   эффект привязан к бьющему, видят все в радиусе
    // - звуки: WAV из папки sounds рядом с дллкой. Своя громкость * громкость игры
    // - тряска камеры: RoR2.ShakeEmitter
    // - Omni boom на ударе: Addressables
    public static class FxSystem
    {
        // === Конфиг ===
        public static ConfigEntry<bool> ImpactFrameEnabled;
        public static ConfigEntry<float> ImpactFrameOthersRange;
        public static ConfigEntry<bool> ImpactFrameShader;
        public static ConfigEntry<bool> HitStopEnabled;
        public static ConfigEntry<float> HitStopSeconds;
        /// <summary>
        /// Clamped to 0..1 in HitStop.Apply before it is written to Time.timeScale.
        /// </summary>
        public static ConfigEntry<float> HitStopTimeScale;
        public static ConfigEntry<bool> ConeIndicatorEnabled;
        public static ConfigEntry<float> ConeIndicatorSeconds;
        public static ConfigEntry<float> DustScale;
        public static ConfigEntry<float> SoundVolume;
        public static ConfigEntry<bool> ForceUnityAudio;
        public static ConfigEntry<float> ShakeStrength;
        public static ConfigEntry<string> HitEffectPath;
        public static ConfigEntry<string> BigEffectPath;

        // Полная длительность impact frame
        public static float ImpactTotal => HitStopEnabled != null && HitStopEnabled.Value
            ? Mathf.Max(0.42f, HitStopSeconds.Value) : 0.42f;
        // Белая вспышка всегда одинаковой длины, чёрная подлиньше при длинной
        // остановке, чтобы кадр с чёрной картинкой остался чёрным
        public static float ImpactFrameB => HitStopEnabled != null && HitStopEnabled.Value
            ? Mathf.Clamp(ImpactTotal * 0.45f, 0.09f, 0.35f) : 0.09f;

        /// <summary>
        /// All entries go under the "Effects" section; the sound folder and SaitamaParticles are
        /// set up here as well, so this runs before any sound or effect call.
        /// </summary>
        public static void Init(ConfigFile config, string pluginDir)
        {
            ImpactFrameEnabled = config.Bind("Effects", "ImpactFrame", true, "Включить вспышку impact frame при Serious Punch");
            ImpactFrameShader = config.Bind("Effects", "ImpactFrameShader", true,
                "Рисовать impact frame шейдером (полноэкранный эффект с контурами мира). Если выключить или шейдера нет в бандле, играет простая вспышка");
            HitStopEnabled = config.Bind("Effects", "HitStop", true, "Короткий фриз (почти остановка времени) в момент Serious Punch у всех, кто видит impact frame");
            HitStopSeconds = config.Bind("Effects", "HitStopLength", 0.5f,
                "Длительность остановки времени в реальных секундах");
            HitStopTimeScale = config.Bind("Effects", "HitStopSpeed", 0f,
                "Скорость времени во время остановки (0 = полная остановка, 0.05 = почти стоит, 1 = без остановки)");
            ImpactFrameOthersRange = config.Bind("Effects", "ImpactFrameOthersRange", 50f,
                "В мультиплеере: на каком расстоянии вспышку видят другие игроки, метров (0 = вспышка только у самого бьющего)");
            ConeIndicatorEnabled = config.Bind("Effects", "ConeIndicator", true,
                "Показывать после Serious Punch две линии пыли по краям зоны удара");
            ConeIndicatorSeconds = config.Bind("Effects", "DustSeconds", 2f,
                "Сколько секунд держится пыль после Serious Punch");
            DustScale = config.Bind("Effects", "DustLinesSize", 1f,
                "Размер тёмных облаков земли по краям конуса Serious Punch (1 = обычный)");
            SoundVolume = config.Bind("Effects", "SoundVolume", 0.8f,
                "Собственная громкость звуков мода (0..1). Дополнительно умножается на громкость игры (master и sfx)");
            ForceUnityAudio = config.Bind("Effects", "ForceUnityAudio", false,
                "Проверка: играть звуки и музыку только через звук Unity, без Windows MCI. Если звуки слышны, этот путь работает и на любой системе");
            ShakeStrength = config.Bind("Effects", "ShakeStrength", 1f,
                "Сила тряски камеры (0 = выключить)");
            HitEffectPath = config.Bind("Effects", "HitEffectPath", "RoR2/Base/Common/VFX/OmniImpactVFX.prefab",
                "Эффект на каждой цели, по которой попал удар (адрес Addressables)");
            BigEffectPath = config.Bind("Effects", "BigEffectPath", "RoR2/Base/Common/VFX/OmniExplosionVFX.prefab",
                "Большой эффект для Serious Punch и последнего удара серии (адрес Addressables)");

            // GetAlias and the Unity fallback both look for "<name>.wav" in this folder.
            soundDir = Path.Combine(pluginDir, "sounds");
            SaitamaParticles.Init(config);
        }

        // === Подгрузка префабов по адресу ===
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static readonly HashSet<string> missingSounds = new HashSet<string>();

        /// <summary>
        /// Returns the cached prefab for an Addressables address, loading it synchronously on first
        /// request; empty paths give null without touching the cache.
        /// </summary>
        public static GameObject GetPrefab(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (prefabs.TryGetValue(path, out GameObject prefab)) return prefab;
            GameObject loaded = null;
            try
            {
                // WaitForCompletion blocks the calling frame until the asset is loaded or the load
                // throws.
                loaded = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
            }
            catch (Exception)
            {
                LimiterSystem.Log.LogWarning("Эффект не найден по адресу: " + path);
            }
            // A failed load is cached as null too, so a bad address is tried and warned about only
            // once.
            prefabs[path] = loaded;
            return loaded;
        }

        // === Позиция слушателя: камера игрока, а не позиция юнита ===
        public static bool TryGetListenerPosition(out Vector3 position)
        {
            try
            {
                // Only the first camera rig is used, so with several local players the first one's
                // camera is the listener.
                var rigs = CameraRigController.readOnlyInstancesList;
                if (rigs != null && rigs.Count > 0)
                {
                    var rig = rigs[0];
                    if (rig && rig.sceneCam)
                    {
                        position = rig.sceneCam.transform.position;
                        return true;
                    }
                }
            }
            catch (Exception) { }
            // Used when no rig or scene camera exists, or when reading the rig list throws.
            Camera cam = Camera.main;
            if (cam)
            {
                position = cam.transform.position;
                return true;
            }
            // Callers treat false as "distance unknown": PlaySoundAt then keeps full gain and
            // ImpactFrameOverlay skips its range check.
            position = Vector3.zero;
            return false;
        }

        // === Звук: Windows MCI воспроизводит WAV, ни кодеки ни исключения ===
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern bool mciGetErrorString(int error, StringBuilder buffer, int bufferLength);

        /// <summary>
        /// Sends one MCI command with no reply buffer; the return value is the MCI error code, 0 on
        /// success.
        /// </summary>
        static int Mci(string command)
        {
            return mciSendString(command, null, 0, IntPtr.Zero);
        }
        static string MciError(int code)
        {
            StringBuilder sb = new StringBuilder(256);
            // If Windows has no text for the code, the message is just the number.
            return mciGetErrorString(code, sb, sb.Capacity) ? sb.ToString() : "код " + code;
        }

        // Громкость master или sfx из консоли игры, 0..1
        internal static float ReadGameVolume(string conVarName)
        {
            try
            {
                RoR2.Console console = RoR2.Console.instance;
                // Without a console the game volume counts as full.
                if (console == null) return 1f;
                var conVar = console.FindConVar(conVarName);
                // The convar holds a percentage, parsed with the invariant culture: "75" gives
                // 0.75. A missing convar or unparsable text leaves the result at 1.
                if (conVar != null && float.TryParse(conVar.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    return Mathf.Clamp01(value / 100f);
            }
            catch (Exception) { }
            return 1f;
        }

        // Итоговая громкость игры 0..1: master * sfx
        static float GetGameVolume()
        {
            float master = ReadGameVolume("volume_master");
            float sfx = ReadGameVolume("volume_sfx");
            if (!volumeLogged)
            {
                volumeLogged = true;
            }
            // Example: master 80% and sfx 50% give 0.8 * 0.5 = 0.4.
            return master * sfx;
        }

        // Умножает семплы WAV PCM 16-бит на gain; для других форматов null
        static byte[] ScaleWav(byte[] source, float gain)
        {
            // At least the 44 bytes of a canonical header and a "RIFF" tag are required; anything
            // else is reported as unscalable.
            if (source.Length < 44 || source[0] != 'R' || source[1] != 'I' || source[2] != 'F' || source[3] != 'F')
                return null;

            // Chunks start after the 12-byte RIFF header (tag, size, form type).
            int pos = 12;
            int bits = 0;
            int dataPos = -1;
            int dataLength = 0;
            ushort format = 0;
            // Each chunk is a 4-byte ASCII id followed by a 4-byte little-endian length, then the
            // payload.
            while (pos + 8 <= source.Length)
            {
                string id = Encoding.ASCII.GetString(source, pos, 4);
                int length = BitConverter.ToInt32(source, pos + 4);
                int data = pos + 8;
                if (id == "fmt ")
                {
                    // In the fmt chunk the format tag is at offset 0 and bits per sample at offset
                    // 14.
                    format = BitConverter.ToUInt16(source, data);
                    bits = BitConverter.ToUInt16(source, data + 14);
                }
                else if (id == "data")
                {
                    dataPos = data;
                    // The length is cut to the bytes actually present, so a truncated file is
                    // scaled only as far as it goes.
                    dataLength = Math.Min(length, source.Length - data);
                    // The walk stops at the data chunk, so a fmt chunk placed after it leaves bits
                    // at 0 and the file is rejected.
                    break;
                }
                // Chunk payloads are padded to an even length, hence the extra byte for odd
                // lengths.
                pos = data + length + (length & 1);
            }
            // Only 16-bit plain PCM (tag 1) or the extensible tag 0xFFFE is accepted.
            if (dataPos < 0 || bits != 16 || (format != 1 && format != 0xFFFE)) return null;

            // Scaling works on a copy; the array read from disk is not modified.
            byte[] target = (byte[])source.Clone();
            // Samples are little-endian int16 pairs: at gain 0.5, a sample of 20000 becomes 10000
            // and is written back low byte first. The clamp keeps gains above 1 from wrapping
            // around.
            for (int i = dataPos; i + 1 < dataPos + dataLength; i += 2)
            {
                short sample = BitConverter.ToInt16(target, i);
                int scaled = Mathf.Clamp(Mathf.RoundToInt(sample * gain), short.MinValue, short.MaxValue);
                target[i] = (byte)(scaled & 0xFF);
                target[i + 1] = (byte)((scaled >> 8) & 0xFF);
            }
            return target;
        }

        static string soundDir;
        /// <summary>
        /// Maps "name_level" to the opened MCI alias, or to null when the file is missing or MCI
        /// refused it, so neither is retried.
        /// </summary>
        static readonly Dictionary<string, string> aliases = new Dictionary<string, string>();
        // Уровни громкости: каждый свой alias на WAV, громкость через делитель
        const int VolumeLevels = 40;

        /// <summary>
        /// Names already warned about as not scalable, so the warning appears once per sound.
        /// </summary>
        static readonly HashSet<string> unscalableSounds = new HashSet<string>();
        static bool shakeWarned;
        static bool soundWarned;
        static bool volumeLogged;

        /// <summary>
        /// Opens one MCI device per sound and volume level. Level 40 opens the original file; a
        /// lower level writes a scaled copy into the temp folder, e.g. punch at level 20 gets gain
        /// 0.5, file SaitamaModSounds/punch_20.wav and alias saitama_punch_20.
        /// </summary>
        static string GetAlias(string name, int level)
        {
            string aliasKey = name + "_" + level;
            if (aliases.TryGetValue(aliasKey, out string alias)) return alias;

            alias = null;
            string source = Path.Combine(soundDir, name + ".wav");
            // A missing file is cached as null, which sends PlayWithGain to the Unity path every
            // time.
            if (!File.Exists(source)) { aliases[aliasKey] = null; return null; }

            string opened = source;
            // At the top level the original file is played unchanged.
            if (level < VolumeLevels)
            {
                try
                {
                    byte[] data = ScaleWav(File.ReadAllBytes(source), level / (float)VolumeLevels);
                    if (data != null)
                    {
                        string tempDir = Path.Combine(Path.GetTempPath(), "SaitamaModSounds");
                        Directory.CreateDirectory(tempDir);
                        opened = Path.Combine(tempDir, aliasKey + ".wav");
                        File.WriteAllBytes(opened, data);
                    }
                    else if (unscalableSounds.Add(name))
                    {
                        // In this case and on an exception, the original file is still opened, so
                        // the sound plays at full volume.
                        LimiterSystem.Log.LogWarning("Для регулировки громкости нужен WAV 16-бит PCM, звук " + name + " будет играть на полной громкости");
                    }
                }
                catch (Exception e)
                {
                    LimiterSystem.Log.LogWarning("Не удалось подготовить звук " + name + ": " + e.Message);
                }
            }

            string openedAlias = "saitama_" + aliasKey;
            // The path is quoted so folders with spaces work; MCI error codes come back as
            // nonzero.
            int error = Mci("open \"" + opened + "\" type waveaudio alias " + openedAlias);
            if (error == 0)
            {
                alias = openedAlias;
            }
            else
            {
                LimiterSystem.Log.LogWarning("Не удалось открыть звук " + opened + ": " + MciError(error));
            }
            // Failed opens are cached as null as well, so the device is not reopened on every
            // play.
            aliases[aliasKey] = alias;
            return alias;
        }

        // Громкость учитывает настройки игры. distanceGain для звуков из мира, у
        // бьющего всегда полная громкость
        static void PlayWithGain(string name, float distanceGain, float boost = 1f)
        {
            // A volume of zero or less turns all mod sounds off, including the Unity path.
            if (SoundVolume == null || SoundVolume.Value <= 0f) return;
            try
            {
                // boost поднимает звук, итог не выше 1
                float volume = Mathf.Clamp01(SoundVolume.Value * GetGameVolume() * distanceGain * boost);

                // Средствами Unity, в любом случае страховка на будущее если MCI
                // вдруг сломают. На время проверки включается вместо MCI
                int level = Mathf.RoundToInt(volume * VolumeLevels);
                // Volume is quantized to 40 steps: 0.8 * 1 * 1 gives level 32, and anything under
                // 1/80 rounds to 0 and is skipped.
                if (level <= 0) return;
                // MCI is only tried in a Windows player and only while ForceUnityAudio is off.
                if (Application.platform == RuntimePlatform.WindowsPlayer && !ForceUnityAudio.Value)
                {
                    string alias = GetAlias(name, level);
                    // "from 0" starts the device from the beginning, so repeated plays of the same
                    // alias restart it rather than overlapping.
                    if (alias != null) { Mci("play " + alias + " from 0"); return; }
                }
                // The fallback gets the unquantized volume and the original file path.
                SaitamaAudio.PlayOneShot(Path.Combine(soundDir, name + ".wav"), volume);
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a broken audio path does not flood the log
                // on every hit.
                if (!soundWarned) { soundWarned = true; LimiterSystem.Log.LogWarning("Звук не сработал: " + e.Message); }
            }
        }

        /// <summary>
        /// Plays at full distance gain, as for the striker.
        /// </summary>
        public static void PlaySound(string name)
        {
            PlayWithGain(name, 1f);
        }

        // У бьющего полная громкость, у остальных она падает с расстоянием от камеры до maxDistance
        public static void PlaySoundAt(string name, Vector3 position, float maxDistance, bool owner, float boost = 1f)
        {
            float gain = 1f;
            // Attenuation applies only to other players' strikes, only with a positive
            // maxDistance, and only when a listener position is known.
            if (!owner && maxDistance > 0f && TryGetListenerPosition(out Vector3 listener))
            {
                float t = Mathf.Clamp01(Vector3.Distance(listener, position) / maxDistance);
                // Quadratic falloff: 60 m away with maxDistance 120 gives t = 0.5 and gain 0.25.
                // At or beyond maxDistance the gain is 0, and PlayWithGain then skips the sound.
                gain = (1f - t) * (1f - t);
            }
            PlayWithGain(name, gain, boost);
        }

        // Тряска камеры через ShakeEmitter из RoR2
        public static void Shake(Vector3 position, float amplitude, float duration)
        {
            // Before Init has bound the config nothing shakes.
            if (ShakeStrength == null) return;
            // The config scales the amplitude; ShakeStrength 0 disables shaking.
            float strength = amplitude * ShakeStrength.Value;
            if (strength <= 0f) return;
            try
            {
                // Frequency is fixed at 40, and the 40 after duration is passed as the emitter
                // radius.
                ShakeEmitter.CreateSimpleShakeEmitter(position,
                    new Wave { amplitude = strength, frequency = 40f, cycleOffset = 0f },
                    duration, 40f, false);
            }
            catch (Exception e)
            {
                if (!shakeWarned) { shakeWarned = true; LimiterSystem.Log.LogWarning("Тряска камеры не сработала: " + e.Message); }
            }
        }

        // === Звук, частицы, тряска и Omni boom удара ===
        public static void Play(FxKind kind, Ray aim, float reach, bool owner, float range = 0f, float coneAngle = 0f,
            CharacterBody body = null)
        {
            // The hit point lies reach units ahead along the aim ray; shake and the single boom
            // use it.
            Vector3 hitPoint = aim.origin + aim.direction * reach;

            string soundName = "punch";
            // Defaults serve any kind the switch does not list: "punch" sound heard to 40 m, light
            // shake, no big boom.
            float soundRange = 40f, shakeAmp = 0.15f, shakeTime = 0.15f;
            float bigScale = 0f; // 0 = без большого boom

            switch (kind)
            {
                // Serious has the longest sound range, the strongest shake and the largest boom.
                case FxKind.Serious:
                    soundName = "serious"; soundRange = 120f;
                    shakeAmp = 1.4f; shakeTime = 0.6f;
                    bigScale = 6f;
                    break;
                case FxKind.BarrageFinal:
                    soundName = "barrage_final"; soundRange = 60f;
                    shakeAmp = 0.7f; shakeTime = 0.4f;
                    bigScale = 4f;
                    break;
                // Single barrage hits have no sound here, only a very light shake.
                case FxKind.BarrageHit:
                    soundName = null;
                    shakeAmp = 0.12f; shakeTime = 0.1f;
                    break;
            }

            // The sound comes from the striker's position, not from the hit point.
            if (soundName != null) PlaySoundAt(soundName, aim.origin, soundRange, owner);

            // Particles, flair and shake run on every client that calls Play; only the big boom
            // below is limited to the server.
            SaitamaParticles.Swing(kind, aim);
            SaitamaFlair.OnStrike(kind, aim, owner, range, body);
            Shake(hitPoint, shakeAmp, shakeTime);
            // Dust lines need a positive range and cone angle, so a Serious strike without cone
            // data skips them.
            if (kind == FxKind.Serious && range > 0f && coneAngle > 0f)
                DustLines.Spawn(aim.origin, aim.direction, range, coneAngle);
            if (kind == FxKind.Serious && SaitamaParticles.FindGround(aim.origin, 5f, out Vector3 ground))
                SaitamaParticles.GroundEffect(ground);

            // The boom is spawned only on the server; SpawnEffect with transmit true sends it to
            // clients, so clients do not spawn their own.
            if (bigScale > 0f && NetworkServer.active)
            {
                GameObject big = GetPrefab(BigEffectPath.Value);
                if (big)
                {
                    Quaternion rotation = Quaternion.LookRotation(aim.direction);
                    if (kind == FxKind.Serious && range > 0f)
                    {
                        // Вдоль конуса в нескольких точках основной boom и два меньше по его краям.
                        // Размер в точке пропорционален ширине конуса на этом расстоянии
                        Vector3 side = Vector3.Cross(Vector3.up, aim.direction);
                        // Horizontal side vector across the aim. When aiming almost straight up or
                        // down the cross product nearly vanishes, so world right is used instead.
                        side = side.sqrMagnitude < 0.01f ? Vector3.right : side.normalized;
                        // The half-angle is clamped to 1..80 degrees so the tangent stays finite
                        // and positive.
                        float tan = Mathf.Tan(Mathf.Clamp(coneAngle * 0.5f, 1f, 80f) * Mathf.Deg2Rad);
                        // Three rows of three booms, nine in all. Example: range 30, cone 60 gives
                        // tan 30 ≈ 0.577; at 0.35 the row is 10.5 ahead with half-width ≈ 6.06,
                        // center boom scale 6.67 and side booms ±4.24 at scale 5.33.
                        float[] fractions = { 0.12f, 0.35f, 0.65f };
                        foreach (float f in fractions)
                        {
                            float along = range * f;
                            float halfWidth = along * tan;
                            float scale = Mathf.Clamp(halfWidth * 1.1f, 3f, 14f);
                            Vector3 center = aim.origin + aim.direction * along;
                            SpawnBoom(big, center, scale, rotation);
                            SpawnBoom(big, center + side * halfWidth * 0.7f, scale * 0.8f, rotation);
                            SpawnBoom(big, center - side * halfWidth * 0.7f, scale * 0.8f, rotation);
                        }
                    }
                    else
                    {
                        // BarrageFinal, or Serious without a range, gets one boom at the hit point
                        // at bigScale.
                        SpawnBoom(big, hitPoint, bigScale, rotation);
                    }
                }
            }
        }

        static void SpawnBoom(GameObject prefab, Vector3 position, float scale, Quaternion rotation)
        {
            EffectData data = new EffectData { origin = position, scale = scale, rotation = rotation };
            EffectManager.SpawnEffect(prefab, data, true);
        }
    }

    // Полупрозрачный конус зоны удара: меш и контур основания через LineRenderer.
    // Держит свои материал и меш и удаляет их вместе с объектом
    public class ConeIndicator : MonoBehaviour
    {
        /// <summary>
        /// Shared by every cone and looked up only until it has been found once.
        /// </summary>
        static Shader shader;
        /// <summary>
        /// One flag for both the missing-shader and the exception warning, so at most one is
        /// logged.
        /// </summary>
        static bool warned;

        Material material;
        Mesh mesh;
        Color baseColor;
        float life;
        float startTime;

        // origin: кончик конуса, direction: фронтальная ось, range: длина,
        // fullAngle: полный угол конуса в градусах
        public static void Spawn(Vector3 origin, Vector3 direction, float range, float fullAngle)
        {
            if (FxSystem.ConeIndicatorEnabled == null || !FxSystem.ConeIndicatorEnabled.Value) return;
            try
            {
                if (!shader) shader = SaitamaParticles.GetShader();
                if (!shader)
                {
                    if (!warned) { warned = true; LimiterSystem.Log.LogWarning("Конус не показан: в игре нет шейдера Sprites/Default"); }
                    return;
                }

                const int segments = 40;
                // Example: range 20 with a 90 degree cone gives half 45 degrees and a base radius
                // of 20.
                float half = Mathf.Clamp(fullAngle * 0.5f, 1f, 85f) * Mathf.Deg2Rad;
                float radius = range * Mathf.Tan(half);

                // local space: ось конуса = +Z
                Vector3[] verts = new Vector3[segments + 1];
                Color32[] colors = new Color32[segments + 1];
                // The apex sits at the local origin with low vertex alpha (25) against 120 on the
                // rim, which fades the cone toward its tip.
                verts[0] = Vector3.zero;
                colors[0] = new Color32(255, 255, 255, 25);
                for (int i = 0; i < segments; i++)
                {
                    float a = i / (float)segments * Mathf.PI * 2f;
                    // Rim points lie in the local XY plane at z = range; LookRotation later turns
                    // local +Z onto the aim direction.
                    verts[i + 1] = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, range);
                    colors[i + 1] = new Color32(255, 255, 255, 120);
                }
                int[] tris = new int[segments * 3];
                for (int i = 0; i < segments; i++)
                {
                    // Triangle fan from the apex; the modulo closes the last triangle back to the
                    // first rim point. The base is left open.
                    tris[i * 3] = 0; tris[i * 3 + 1] = 1 + i; tris[i * 3 + 2] = 1 + (i + 1) % segments;
                }
                Mesh m = new Mesh { vertices = verts, colors32 = colors, triangles = tris };
                m.RecalculateBounds();

                var obj = new GameObject("SaitamaCone");
                obj.transform.position = origin;
                obj.transform.rotation = Quaternion.LookRotation(direction);
                obj.AddComponent<MeshFilter>().sharedMesh = m;
                // One material serves both the mesh and the outline, so the fade in Update dims
                // both at once.
                Material mat = new Material(shader);
                obj.AddComponent<MeshRenderer>().sharedMaterial = mat;

                // контур по краю основания конуса
                var line = obj.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = segments;
                for (int i = 0; i < segments; i++) line.SetPosition(i, verts[i + 1]);
                // The outline widens with the base: radius 20 gives 0.4, with a floor of 0.08.
                line.widthMultiplier = Mathf.Max(0.08f, radius * 0.02f);
                line.sharedMaterial = mat;

                var indicator = obj.AddComponent<ConeIndicator>();
                indicator.material = mat;
                indicator.mesh = m;
                indicator.baseColor = new Color(1f, 0.85f, 0.3f, 1f);
                // The floor keeps life above zero, so Update never divides by zero.
                indicator.life = Mathf.Max(0.1f, FxSystem.ConeIndicatorSeconds.Value);
                // Scaled Time.time is used, so the fade pauses while HitStop holds time at 0.
                indicator.startTime = Time.time;
            }
            catch (Exception e)
            {
                if (!warned) { warned = true; LimiterSystem.Log.LogWarning("Не удалось показать конус: " + e.Message); }
            }
        }

        void Update()
        {
            // Falls linearly from 1 at spawn to 0 after life seconds.
            float remaining = 1f - (Time.time - startTime) / life;
            if (remaining <= 0f)
            {
                // Runtime-created material and mesh are destroyed explicitly together with the
                // object.
                if (material) Destroy(material);
                if (mesh) Destroy(mesh);
                Destroy(gameObject);
            }
            else
            {
                Color c = baseColor;
                c.a = remaining;
                // Only alpha changes; the color stays the fixed gold baseColor.
                material.color = c;
            }
        }
    }

    // Простой полноэкранный impact frame через OnGUI, если шейдерный не сработал:
    // 0.07с белый кадр с чёрными лучами, затем чёрный кадр с белыми лучами и
    // плавно гаснущая белая вспышка. Остановка времени отдельно (HitStop)
    public class ImpactFrameOverlay : MonoBehaviour
    {
        /// <summary>
        /// One persistent overlay object is created on the first fallback play and reused
        /// afterwards.
        /// </summary>
        static ImpactFrameOverlay instance;
        Texture2D linesOnWhite;
        Texture2D linesOnBlack;
        /// <summary>
        /// Starting far in the past makes OnGUI draw nothing until the first Play.
        /// </summary>
        float startTime = -10f;

        /// <summary>
        /// Length of the white opening frame, in unscaled seconds.
        /// </summary>
        const float FrameA = 0.07f;
        static float FrameB => FxSystem.ImpactFrameB;
        static float Total => FxSystem.ImpactTotal;

        /// <summary>
        /// The striker always sees the frame. Others see it only with a positive range and within
        /// that distance, or whenever their camera position is unknown.
        /// </summary>
        public static void Play(Vector3 sourcePosition, bool owner)
        {
            if (FxSystem.ImpactFrameEnabled == null || !FxSystem.ImpactFrameEnabled.Value) return;
            if (!owner)
            {
                float range = FxSystem.ImpactFrameOthersRange.Value;
                if (range <= 0f) return;
                if (FxSystem.TryGetListenerPosition(out Vector3 listener) && Vector3.Distance(listener, sourcePosition) > range) return;
            }

            // Остановка времени своя и независимая от ассетов
            HitStop.Begin();
            // The OnGUI overlay is only used when the shader effect reports it did not play.
            if (ImpactFrameShaderEffect.TryPlay()) return;

            // Простая вспышка без шейдера
            if (!instance)
            {
                var go = new GameObject("SaitamaImpactFrame");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ImpactFrameOverlay>();
            }
            // Unscaled time keeps the frame running while HitStop freezes time; a new Play
            // restarts it.
            instance.startTime = Time.unscaledTime;
        }

        /// <summary>
        /// Both ray textures are built once per overlay; different seeds give the two frames
        /// different ray patterns.
        /// </summary>
        void Awake()
        {
            linesOnWhite = MakeLines(false, 17);
            linesOnBlack = MakeLines(true, 53);
        }

        // === Лучи из центра экрана ===

        static float Hash(int n)
        {
            // целочисленный хеш без float-неоднозначностей компилятора
            uint h = (uint)(n * 747796405 - 1403630843);
            // Integer-only mixing, so the same seed gives the same pattern on every machine.
            h = (((h >> (int)((h >> 28) + 4)) ^ h) * 277803737u);
            h = (h >> 22) ^ h;
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return (h & 0xFFFFFF) / 16777216f;
        }

        // blackFrame: белые лучи на чёрном фоне, к центру фон прозрачнее;
        // иначе чёрные лучи на непрозрачном белом фоне
        static Texture2D MakeLines(bool blackFrame, int seed)
        {
            // 512 pixels square, not mipmapped, clamped so the edges do not wrap.
            const int size = 512;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Coordinates normalized to -1..1 from the center: r is 0 at the center, 1 at
                    // the edge midpoints and about 1.41 in the corners.
                    float dx = (x - size * 0.5f) / (size * 0.5f);
                    float dy = (y - size * 0.5f) / (size * 0.5f);
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx);
                    // The full circle is split into 220 sectors; ri picks the sector's ray and rf
                    // is the position across it, 0.5 being the ray's center line.
                    float ray = (angle / (Mathf.PI * 2f) + 0.5f) * 220f;
                    int ri = Mathf.FloorToInt(ray) % 220;
                    float rf = ray - Mathf.Floor(ray);

                    // ~62% лучей есть, каждый начинается на своём расстоянии от центра
                    // и расширяется к краю
                    float exist = Hash(ri * 3 + seed);
                    // A ray starts 0.1 to 0.65 from the center. It exists when its hash exceeds
                    // 0.38 and is drawn where |rf - 0.5| is under a width that grows outward; a
                    // width above 0.5 fills the whole sector.
                    float start = 0.1f + Hash(ri * 7 + seed) * 0.55f;
                    float width = Mathf.Lerp(0.04f, 0.42f, Mathf.Clamp01((r - start) / 0.9f)) * (0.5f + Hash(ri * 11 + seed));
                    bool line = exist > 0.38f && r > start && Mathf.Abs(rf - 0.5f) < width;

                    byte channel = blackFrame ? (byte)255 : (byte)0;
                    byte otherChannel = blackFrame ? (byte)0 : (byte)255;
                    float alpha = 1f;
                    // Only the black frame's background gets partial alpha, from 0.3 near the
                    // center up to 0.96 from about r = 0.75 outward; everything else is opaque.
                    if (blackFrame && !line)
                    {
                        // к центру фон прозрачнее, под ним и так чёрная заливка
                        alpha = Mathf.Lerp(0.3f, 0.96f, Mathf.SmoothStep(0f, 1f, (r - 0.05f) / 0.7f));
                    }
                    byte v = line ? channel : otherChannel;
                    pixels[y * size + x] = new Color32(v, v, v, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Apply uploads the pixel array; without it the texture would stay blank on the GPU.
            tex.Apply();
            return tex;
        }

        void OnGUI()
        {
            // Drawing only on Repaint avoids painting several times per frame for layout and input
            // events.
            if (Event.current.type != EventType.Repaint) return;
            float t = Time.unscaledTime - startTime;
            // Outside the 0..Total window, measured in unscaled seconds, nothing is drawn.
            if (t < 0f || t >= Total) return;

            // A very low depth puts this OnGUI layer in front of other OnGUI drawing.
            GUI.depth = -10000;
            Rect full = new Rect(0f, 0f, Screen.width, Screen.height);
            // квадрат, рисующийся по центру экрана и не тянущийся на широких экранах
            const float margin = 1.15f;
            // A square 1.15 times the longer screen side covers the screen without stretching the
            // rays: 1920x1080 gives a 2208 square at (-144, -564).
            float square = Mathf.Max(Screen.width, Screen.height) * margin;
            Rect linesRect = new Rect((Screen.width - square) * 0.5f, (Screen.height - square) * 0.5f, square, square);
            if (t < FrameA)
            {
                // белый кадр с чёрными лучами
                GUI.color = Color.white;
                // whiteTexture tinted by GUI.color fills the whole screen with a solid color.
                GUI.DrawTexture(full, Texture2D.whiteTexture);
                GUI.DrawTexture(linesRect, linesOnWhite, ScaleMode.StretchToFill, true);
            }
            else if (t < FrameA + FrameB)
            {
                // чёрный кадр с белыми лучами, лучи понемногу разрастаются
                GUI.color = Color.black;
                GUI.DrawTexture(full, Texture2D.whiteTexture);
                GUI.color = Color.white;
                // The rays grow from 1.0 to 1.08 times the square over frame B.
                float scale = 1f + (t - FrameA) / FrameB * 0.08f;
                float side = square * scale;
                GUI.DrawTexture(new Rect((Screen.width - side) * 0.5f, (Screen.height - side) * 0.5f, side, side),
                    linesOnBlack, ScaleMode.StretchToFill, true);
            }
            else
            {
                // Fade phase: with HitStop at 0.5 s, Total is 0.5 and FrameB is 0.225, so the fade
                // runs from 0.295 s to 0.5 s; halfway there alpha is 0.55 * 0.25 ≈ 0.14.
                float remaining = 1f - (t - FrameA - FrameB) / (Total - FrameA - FrameB);
                GUI.color = new Color(1f, 1f, 1f, 0.55f * remaining * remaining);
                GUI.DrawTexture(full, Texture2D.whiteTexture);
            }
            // GUI.color is reset so later OnGUI drawing is not tinted.
            GUI.color = Color.white;
        }
    }

    // Короткая остановка времени при Serious Punch. Таймер в реальных секундах через
    // unscaledTime. Если Time.timeScale за это время поменял кто-то другой, прежнее
    // значение не возвращается
    public class HitStop : MonoBehaviour
    {
        /// <summary>
        /// A single persistent instance owns the time scale change, so overlapping stops share one
        /// timer.
        /// </summary>
        static HitStop instance;
        float endTime;

        public static void Begin()
        {
            if (FxSystem.HitStopEnabled == null || !FxSystem.HitStopEnabled.Value) return;
            float seconds = FxSystem.HitStopSeconds.Value;
            if (seconds <= 0f) return;
            // A paused game (scale near 0) is left alone, so a pause is never overridden and a
            // near-zero scale is never saved as the value to return to.
            if (Time.timeScale <= 0.0001f) return;
            if (!instance)
            {
                var go = new GameObject("SaitamaHitStop");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<HitStop>();
            }
            // Calling again during a stop restarts the timer from now.
            instance.Apply(seconds);
        }

        /// <summary>
        /// Holds the scale this object set, or -1 when no stop is active; Update compares it with
        /// Time.timeScale to spot outside changes.
        /// </summary>
        float applied = -1f;   // -1 пока остановка не идёт
        float previous = 1f;

        void Apply(float seconds)
        {
            float floor = Mathf.Clamp(FxSystem.HitStopTimeScale.Value, 0f, 1f);
            // The previous scale is saved only at the start of a stop, so chained stops return to
            // the original speed and not to the stop's own scale.
            if (applied < 0f) previous = Time.timeScale;
            applied = floor;
            Time.timeScale = floor;
            // The end time is in unscaled seconds, so the timer runs even at scale 0.
            endTime = Time.unscaledTime + seconds;
        }

        void Update()
        {
            if (applied < 0f) return;
            // если Time.timeScale успели перезаписать другим кодом - не трогаем чужое, просто забываем
            bool changedElsewhere = !Mathf.Approximately(Time.timeScale, applied);
            // The stop ends when its time is up or when other code has changed the scale; in the
            // latter case that new value is kept.
            if (changedElsewhere || Time.unscaledTime >= endTime) Restore(!changedElsewhere);
        }

        void Restore(bool setBack)
        {
            // A saved scale near zero is replaced by 1, so the game does not stay frozen.
            if (setBack) Time.timeScale = previous > 0.0001f ? previous : 1f;
            applied = -1f;
        }

        void OnDestroy()
        {
            // If the object is destroyed mid-stop, the scale is restored as long as nobody else
            // has changed it.
            if (applied >= 0f) Restore(Mathf.Approximately(Time.timeScale, applied));
        }

        void OnDisable()
        {
            // Same restore on disable, so turning the object off cannot leave time stopped.
            if (applied >= 0f) Restore(Mathf.Approximately(Time.timeScale, applied));
        }
    }
}
