/*
 * Pushes loose physics objects, and optionally interactables, away from a punch inside a cone.
 * Bind has to run before Cone, which returns at once while Enabled is unset. Cone collects
 * colliders in a sphere around the hit point into a shared buffer and keeps those inside a cone
 * measured from an apex set behind the hit. It then sets their velocities directly. Ordinary
 * dynamic bodies are pushed where they are. Interactables go through Launch, which gives them a
 * dynamic Rigidbody and attaches SaitamaFreezeLater, and that component makes them kinematic again
 * after FreezeAfterSeconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Serious Punch отбрасывает физические объекты в зоне удара.
    ///
    /// Некинематические Rigidbody получают скорость отброса. По настройке
    /// отлетают и объекты для взаимодействия: им включается физика, а через
    /// заданное время они снова замирают.
    /// </summary>
    public static class SaitamaPhysicsPush
    {
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Range;
        private static ConfigEntry<float> Speed;
        private static ConfigEntry<float> Lift;
        private static ConfigEntry<bool> PushInteractables;
        private static ConfigEntry<float> FreezeAfter;

        /// <summary>
        /// Every Cone call reuses this array so the query allocates nothing; the overlap query
        /// fills at most 2048 entries, so colliders past that count are not seen.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[2048];

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("PhysicsPush", "Enabled", true,
                "Serious Punch отбрасывает физические объекты в зоне удара");
            Range = config.Bind("PhysicsPush", "Range", 80f,
                "Дальше скольки метров объекты не затрагиваются (поиск по всем объектам тяжёлый)");
            Speed = config.Bind("PhysicsPush", "Speed", 45f, "Начальная скорость отброса, м/с");
            Lift = config.Bind("PhysicsPush", "Lift", 6f, "Добавка скорости вверх, м/с");
            PushInteractables = config.Bind("PhysicsPush", "PushInteractablesV2", false,
                "Сундуки, шрайны, терминалы и другие объекты для взаимодействия тоже отлетают " +
                "(телепортёр и порталы остаются на месте). Может ломать забег, поэтому по умолчанию выключено");
            FreezeAfter = config.Bind("PhysicsPush", "FreezeAfterSeconds", 5f,
                "Через сколько секунд отлетевшие объекты снова замирают на месте");
        }

        /// <summary>Объекты, которые отбрасывать нельзя: ломают забег или механику игры.</summary>
        private static bool IsProtected(GameObject go)
        {
            // Unity objects convert to bool by existence, so each lookup counts when a component
            // of that type sits on the object or any parent; the CharacterBody check at the end
            // returns through the same conversion.
            bool isProtected = go.GetComponentInParent<TeleporterInteraction>()
                || go.GetComponentInParent<SceneExitController>()
                || go.GetComponentInParent<HoldoutZoneController>();
            if (isProtected)
            {
                return true;
            }

            // Персонажи тоже не отбрасываются
            return go.GetComponentInParent<CharacterBody>();
        }


        private static void Launch(GameObject target, Vector3 direction, float distance01)
        {
            // Interactables often have no Rigidbody or a kinematic one, so an existing body is
            // reused or a new one is added, and either way it becomes dynamic and gravity-driven.
            Rigidbody rb = target.GetComponent<Rigidbody>();
            if (!rb)
            {
                rb = target.AddComponent<Rigidbody>();
            }

            rb.isKinematic = false;
            rb.useGravity = true;
            // Mass is raised to at least 150 but never lowered; continuous collision detection
            // keeps objects moving at launch speed from tunnelling through geometry.
            rb.mass = Mathf.Max(rb.mass, 150f);
            rb.drag = 0.2f;
            rb.angularDrag = 0.3f;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

            // Дальше от центра удара — слабее
            float falloff = 1f - 0.5f * distance01;
            // distance01 of 0 gives full Speed and 1 gives half. At 0.5 with Speed 45, the push is
            // 45 × 0.75 = 33.75 m/s along the punch, plus Lift straight up.
            rb.velocity = direction * Speed.Value * falloff + Vector3.up * Lift.Value;
            rb.angularVelocity = UnityEngine.Random.onUnitSphere * 5f;

            // The freezer is reused on repeat hits, so a second punch restarts its timer instead
            // of stacking components; the delay never drops below one second.
            SaitamaFreezeLater freezer = target.GetComponent<SaitamaFreezeLater>();
            if (!freezer)
            {
                freezer = target.AddComponent<SaitamaFreezeLater>();
            }
            freezer.Restart(rb, Mathf.Max(1f, FreezeAfter.Value));
        }

        /// <summary>
        /// Отбросить все физические объекты в конусе удара.
        ///
        /// Вершина конуса сдвинута немного назад от точки удара, чтобы
        /// объекты вровень с телом тоже попадали в конус.
        ///
        /// Тяжёлый, вызывать раз за удар.
        /// </summary>
        public static void Cone(Vector3 origin, Vector3 direction, float range, float fullAngle)
        {
            if (Enabled == null || !Enabled.Value)
            {
                return;
            }

            try
            {
                // The search radius is the smaller of the punch range and the configured cap, and
                // below 1 m nothing is pushed.
                float searchRadius = Mathf.Min(range, Range.Value);
                if (searchRadius < 1f)
                {
                    return;
                }

                direction.Normalize();
                // The apex sits PunchUtil.ApexBack behind the hit point along the punch direction,
                // but the sphere query below is still centred on the hit point itself.
                Vector3 apex = origin - direction * PunchUtil.ApexBack;
                // A dot product of at least this cosine means the object lies inside the cone. The
                // half angle is clamped to 1..89 degrees, so a 60° punch gives cos 30° ≈ 0.866,
                // and anything wider than 178° acts as 178°.
                float cos = Mathf.Cos(Mathf.Clamp(fullAngle * 0.5f, 1f, 89f) * Mathf.Deg2Rad);

                int count = Physics.OverlapSphereNonAlloc(origin, searchRadius, Buffer, ~0, QueryTriggerInteraction.Ignore);
                // These sets keep an object with several colliders from being pushed more than
                // once in one call.
                var launched = new HashSet<Rigidbody>();
                var launchedInteractables = new HashSet<GameObject>();
                for (int i = 0; i < count; i++)
                {
                    Collider col = Buffer[i];
                    if (!col)
                    {
                        continue;
                    }

                    Rigidbody hitRb = col.attachedRigidbody;
                    // Colliders without a dynamic body can only take the interactable path below;
                    // every other collider on this branch is skipped.
                    if (!hitRb || hitRb.isKinematic)
                    {
                        // Объекты для взаимодействия (сундуки, шрайны) отлетают по настройке.
                        // Телепортёр и порталы не трогаем: ломают продвижение по забегу.
                        if (PushInteractables.Value)
                        {
                            IInteractable interactable = col.GetComponentInParent<IInteractable>();
                            Component ic = interactable as Component;
                            // Add runs before the cone test, so an interactable is counted once
                            // per call even when it falls outside the cone.
                            if (ic && !IsProtected(ic.gameObject) && launchedInteractables.Add(ic.gameObject))
                            {
                                // Interactables are measured from their transform position, while
                                // loose bodies are measured from their world centre of mass.
                                Vector3 itoObject = ic.transform.position - apex;
                                float idist = itoObject.magnitude;
                                if (idist > 0.1f && Vector3.Dot(itoObject / idist, direction) >= cos)
                                {
                                    Launch(ic.gameObject, direction, Mathf.Clamp01(idist / searchRadius));
                                }
                            }
                        }

                        continue;
                    }

                    if (!launched.Add(hitRb))
                    {
                        continue;
                    }

                    // Персонажей, предметы, снаряды, сетевые и интерактивные объекты не трогаем
                    bool excluded = hitRb.GetComponentInParent<CharacterBody>()
                        || hitRb.GetComponentInParent<GenericPickupController>()
                        || hitRb.GetComponentInParent<PickupDropletController>()
                        || hitRb.GetComponentInParent<ProjectileController>()
                        || hitRb.GetComponentInParent<NetworkIdentity>()
                        || hitRb.GetComponentInParent<IInteractable>() != null;
                    // Excluded bodies have already been added to launched, so their remaining
                    // colliders are skipped at the set check above.
                    if (excluded)
                    {
                        continue;
                    }

                    Vector3 toObject = hitRb.worldCenterOfMass - apex;
                    float distance = toObject.magnitude;
                    // Objects within 0.1 m of the apex are skipped, which also keeps the division
                    // below away from a near-zero distance.
                    if (distance < 0.1f || Vector3.Dot(toObject / distance, direction) < cos)
                    {
                        continue;
                    }

                    // Дальше от центра удара — слабее
                    float falloff = 1f - 0.5f * Mathf.Clamp01(distance / searchRadius);
                    // Velocity is overwritten, not added to, so earlier motion is discarded; these
                    // bodies spin at 8 rad/s against 5 for launched interactables.
                    hitRb.velocity = direction * Speed.Value * falloff + Vector3.up * Lift.Value;
                    hitRb.angularVelocity = UnityEngine.Random.onUnitSphere * 8f;
                }
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("Отброс физических объектов: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Останавливает отлетевший от удара объект через заданное время и делает
    /// его снова kinematic. Компонент уничтожает себя сам.
    /// </summary>
    public class SaitamaFreezeLater : MonoBehaviour
    {
        private Rigidbody rb;
        private float freezeAt;

        public void Restart(Rigidbody body, float seconds)
        {
            rb = body;
            freezeAt = Time.time + seconds;
        }

        /// <summary>
        /// Runs on physics ticks. If the body is gone the component removes itself; otherwise it
        /// waits for freezeAt, then zeroes motion, makes the body kinematic and removes itself.
        /// </summary>
        private void FixedUpdate()
        {
            if (!rb)
            {
                Destroy(this);
                return;
            }

            if (Time.time < freezeAt)
            {
                return;
            }

            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic = true;
            Destroy(this);
        }
    }
}
