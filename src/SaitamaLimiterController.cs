/*
 * Keeps a limiter value and a jogging-point pool on the server and mirrors both into buff counts.
 * They are fed by distance run on the ground, by jumps, by the self-growing broken state and by a
 * debug key. The values live in a SaitamaLimiterData component on the master, bound in the first
 * server FixedUpdate after a master exists. Update runs on every instance and reads the limiter
 * back from the buff count, since data is only bound on the server. It uses that count to refresh
 * skill descriptions and to play a gain sound for the owning player.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    public class SaitamaLimiterController : MonoBehaviour
    {
        private CharacterBody body;
        /// <summary>
        /// Null on clients and until FixedUpdate binds it, so AddLimiter and AddJoggingPoints
        /// return early until then.
        /// </summary>
        private SaitamaLimiterData data;

        // движение учитывает ТОЛЬКО бег по земле
        private Vector3 lastPos;
        private float distanceAcc;

        private bool initialized;
        private int lastLimiterCount = -1;
        private int lastDescriptionCount = -1;
        /// <summary>
        /// Start of the 1.5 s window in Update during which limiter changes only update
        /// lastLimiterCount.
        /// </summary>
        private float spawnTime;
        private int lastJumpCount;

        // Сломанный Limiter
        private float brokenTimer;
        private float cleanseTimer;

        private void Awake()
        {
            body = base.GetComponent<CharacterBody>();
            spawnTime = Time.time;
        }

        // Начисление лимита
        public void AddLimiter(int amount = 1)
        {
            if (!NetworkServer.active || data == null)
            {
                return;
            }
            data.limiter += amount;
            ApplyBuffs();
        }

        // Начисление от бега/прыжков (с конвертацией: PointsPerLimiter очков = 1 Limiter)
        public void AddJoggingPoints(int amount)
        {
            if (!NetworkServer.active || data == null || amount <= 0)
            {
                return;
            }
            data.joggingPoints += amount;
            // Every PointsPerLimiter points become one limiter and the remainder stays, e.g. with
            // 10 per limiter, 7 stored plus 25 makes 32, which gives 3 limiter and leaves 2
            // points; the Max keeps a zero or negative setting from looping forever.
            int ppl = Mathf.Max(1, LimiterSystem.PointsPerLimiter.Value);
            while (data.joggingPoints >= ppl)
            {
                data.joggingPoints -= ppl;
                data.limiter += 1;
            }
            ApplyBuffs();
        }

        internal void ApplyBuffs()
        {
            // Nothing to show before FixedUpdate has bound data; that setup applies it then.
            if (data == null)
            {
                return;
            }
            body.SetBuffCount(LimiterSystem.LimiterBuff.buffIndex, data.limiter);
            body.SetBuffCount(LimiterSystem.JoggingBuff.buffIndex, data.joggingPoints);
            // Broken holds while the limiter is at or above a positive threshold; a threshold of 0
            // or less turns it off.
            bool broken = LimiterSystem.BrokenThreshold.Value > 0
                && data.limiter >= LimiterSystem.BrokenThreshold.Value;
            body.SetBuffCount(LimiterSystem.BrokenBuff.buffIndex, broken ? 1 : 0);
        }

        private void Update()
        {
            if (!body || LimiterSystem.LimiterBuff == null)
            {
                return;
            }
            int current = body.GetBuffCount(LimiterSystem.LimiterBuff);

            // Needs both an active server and local authority, so only the host's own character
            // responds.
            if (LimiterSystem.DebugKeyEnabled.Value && NetworkServer.active && body.hasEffectiveAuthority
                && Input.GetKeyDown(LimiterSystem.DebugKey.Value))
            {
                // с шифтом — сразу +100
                AddLimiter(Input.GetKey(KeyCode.LeftShift) ? 100 : 10);
            }

            // описания способностей меняются от значения лимита — перерисовываем при изменении
            if (body.hasEffectiveAuthority && current != lastDescriptionCount)
            {
                lastDescriptionCount = current;
                SaitamaSkillSystem.RefreshDescriptions(current);
            }

            if (lastLimiterCount < 0 || Time.time - spawnTime < 1.5f)
            {
                lastLimiterCount = current; // первые секунды жизни: сохранённый счёт не считаем новым
            }
            else
            {
                bool brokenNow = LimiterSystem.BrokenThreshold.Value > 0
                    && current >= LimiterSystem.BrokenThreshold.Value;
                // No gain sound while broken, where the limiter climbs on its own every interval.
                if (current > lastLimiterCount && body.hasEffectiveAuthority && !brokenNow)
                {
                    FxSystem.PlaySound("limiter");
                }
                lastLimiterCount = current;
            }
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }

            if (!initialized)
            {
                if (!body.master)
                {
                    return;
                }
                // A saved record still pending for this master is applied first.
                SaitamaSave.TryApply(body.master);
                data = body.master.GetComponent<SaitamaLimiterData>();
                if (!data)
                {
                    data = body.master.gameObject.AddComponent<SaitamaLimiterData>();
                }
                // Seeds the run tracker with the spawn position, so the first tick doesn't count
                // the distance from the default zero vector.
                lastPos = transform.position;
                ApplyBuffs();
                initialized = true;
                return;
            }

            // Сломанный Limiter: лимит растёт сам с интервалом из конфига
            if (LimiterSystem.BrokenThreshold.Value > 0 && data.limiter >= LimiterSystem.BrokenThreshold.Value)
            {
                brokenTimer += Time.fixedDeltaTime;
                float interval = LimiterSystem.BrokenIntervalAt(data.limiter);
                if (brokenTimer >= interval)
                {
                    // Covers several intervals passing at once and keeps the remainder, e.g.
                    // interval 0.5 s and timer 1.2 s give k = 2, leave 0.2 s and add twice
                    // BrokenAmount (at least 1 each).
                    int k = Mathf.FloorToInt(brokenTimer / interval);
                    brokenTimer -= k * interval;
                    data.limiter += k * Mathf.Max(1, LimiterSystem.BrokenAmount.Value);
                    ApplyBuffs();
                }
            }
            else
            {
                // Dropping below the threshold discards progress toward the next automatic gain.
                brokenTimer = 0f;
            }
            if (LimiterSystem.BrokenImmune.Value
                && LimiterSystem.BrokenThreshold.Value > 0
                && data.limiter >= LimiterSystem.BrokenThreshold.Value)
            {
                cleanseTimer -= Time.fixedDeltaTime;
                if (cleanseTimer <= 0f)
                {
                    // While broken with immunity on, the cleanse repeats every 0.1 s; after a
                    // failure it waits 5 s instead of logging every tick.
                    cleanseTimer = 0.1f;
                    try
                    {
                        // только негативные эффекты
                        Util.CleanseBody(body, true, false, false, true, true, false);
                    }
                    catch (System.Exception e)
                    {
                        LimiterSystem.Log.LogWarning("Сломанный Limiter: не удалось снять негативные эффекты: "
                            + e.Message);
                        cleanseTimer = 5f;
                    }
                }
            }

            // Прыжки -> очки
            if (body.characterMotor)
            {
                int jumps = body.characterMotor.jumpCount;
                // Only increases earn points, PointsPerJump per jump; when jumpCount drops,
                // lastJumpCount follows it down so the next jump counts again.
                if (jumps > lastJumpCount)
                {
                    AddJoggingPoints((jumps - lastJumpCount) * LimiterSystem.PointsPerJump.Value);
                }
                lastJumpCount = jumps;
            }

            // Бег -> очки: ТОЛЬКО по земле и только горизонтальное перемещение
            Vector3 delta = transform.position - lastPos;
            // lastPos advances before the grounded check, so movement in the air or without input
            // is dropped rather than credited on the next grounded tick.
            lastPos = transform.position;
            delta.y = 0f;

            bool groundedRun = body.characterMotor && body.characterMotor.isGrounded
                && body.inputBank && body.inputBank.moveVector != Vector3.zero;
            if (!groundedRun)
            {
                return; // в воздухе и без ввода очков не копим
            }

            // Per-tick distance is capped at 1.5 times what moveSpeed allows, e.g. moveSpeed 7 at
            // a 0.02 s step caps it at 0.21 m, so teleports or knockback add little.
            distanceAcc += Mathf.Min(delta.magnitude, body.moveSpeed * Time.fixedDeltaTime * 1.5f);
            // за каждые MetersPerPoint метров бега +1 очко
            float mpp = Mathf.Max(0.1f, LimiterSystem.MetersPerPoint.Value);
            int gained = 0;
            // Whole multiples of MetersPerPoint (at least 0.1 m) become points, and the leftover
            // distance carries into later ticks.
            while (distanceAcc >= mpp)
            {
                distanceAcc -= mpp;
                gained++;
            }
            if (gained > 0)
            {
                AddJoggingPoints(gained);
            }

        }
    }
}
