using UnityEngine;
using RoR2;
using BepInEx.Configuration;

namespace SaitamaMod
{
    // Серьёзный Удар отбрасывает физические объекты, которые лежат на уровне в зоне удара
    // (остовы дронов, всё что физически двигается), а также интерактивные объекты:
    // сундуки, шрайны, терминалы.
    public static class SaitamaPhysicsPush
    {
        /// <summary>
        /// Null until Bind runs; Cone checks Enabled for null before reading any entry.
        /// </summary>
        private static ConfigEntry<bool> Enabled;
        private static ConfigEntry<float> Range;
        private static ConfigEntry<float> Speed;
        private static ConfigEntry<float> Lift;
        private static ConfigEntry<bool> PushInteractables;
        private static ConfigEntry<float> FreezeAfter;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("PhysicsPush", "Enabled", true,
                "Serious Punch отбрасывает физические объекты в зоне удара");
            Range = config.Bind("PhysicsPush", "Range", 80f,
                "Дальше скольки метров объекты не затрагиваются (поиск по всем объектам тяжёлый)");
            Speed = config.Bind("PhysicsPush", "Speed", 45f,
                "Начальная скорость отброса, м/с");
            Lift = config.Bind("PhysicsPush", "Lift", 6f,
                "Добавка скорости вверх, м/с");
            PushInteractables = config.Bind("PhysicsPush", "PushInteractables", true,
                "Сундуки, шрайны, терминалы и другие объекты для взаимодействия тоже отлетают (телепортёр и порталы остаются на месте)");
            FreezeAfter = config.Bind("PhysicsPush", "FreezeAfterSeconds", 5f,
                "Через сколько секунд отлетевшие объекты снова замирают на месте");
        }

        // Отбрасывать нельзя: телепортёр, зоны удержания, порталы уровня и всё,
        // что принадлежит телам персонажей
        private static bool IsProtected(GameObject go)
        {
            // Any one of these components on the object or a parent makes it immovable.
            return go.GetComponentInParent<TeleporterInteraction>()
                || go.GetComponentInParent<SceneExitController>()
                || go.GetComponentInParent<HoldoutZoneController>()
                || go.GetComponentInParent<CharacterBody>();
        }

        // Отбрасываем как остов дрона: снимается кинематика, включается гравитация, сила от точки
        private static void Launch(GameObject target, Vector3 direction, float distance01)
        {
            Rigidbody rb = target.GetComponent<Rigidbody>();
            // Interactables usually have no Rigidbody, so one is added to let them fly.
            if (!rb) rb = target.AddComponent<Rigidbody>();
            rb.isKinematic = false;
            rb.useGravity = true;
            // A mass of at least 150 keeps light props from being flung off by every small
            // collision.
            rb.mass = Mathf.Max(rb.mass, 150f);
            rb.drag = 0.2f;
            rb.angularDrag = 0.3f;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            // Objects at the edge of the range get half the speed: with Speed 45 and distance01 1,
            // the horizontal speed is 22.5 m/s.
            float impulse = 1f - 0.5f * distance01;
            rb.velocity = direction * Speed.Value * impulse + Vector3.up * Lift.Value;
            rb.angularVelocity = UnityEngine.Random.onUnitSphere * 5f;

            SaitamaFreezeLater freeze = target.GetComponent<SaitamaFreezeLater>();
            if (!freeze) freeze = target.AddComponent<SaitamaFreezeLater>();
            // Reusing an existing component restarts its timer rather than stacking a second
            // freeze; the delay is never under 1 s.
            freeze.Restart(rb, Mathf.Max(1f, FreezeAfter.Value));
        }

        public static void Cone(Vector3 origin, Vector3 direction, float range, float fullAngle)
        {
            if (Enabled == null || !Enabled.Value) return;
            try
            {
                // The configured Range caps the caller's range; anything under 1 m does nothing.
                float r = Mathf.Min(range, Range.Value);
                if (r < 1f) return;
                // Normalized here so the dot products below compare directly with cosHalf.
                direction.Normalize();
                // Центр конуса чуть позади точки удара, чтобы объект прямо перед ней тоже попал
                Vector3 center = origin - direction * 2.5f;
                // The half-angle is clamped to 1..89 degrees, so the cone never becomes a
                // half-space or a line; a full angle of 120 gives cos 60° = 0.5.
                float cosHalf = Mathf.Cos(Mathf.Clamp(fullAngle * 0.5f, 1f, 89f) * Mathf.Deg2Rad);

                // The sphere is centred on origin, not on the shifted center; with more than 2048
                // colliders the extra ones are dropped.
                int n = Physics.OverlapSphereNonAlloc(origin, r, buffer, -1, QueryTriggerInteraction.Ignore);
                var done = new System.Collections.Generic.HashSet<Rigidbody>();
                // One interactable can have several colliders; the sets make each body and each
                // object launch only once.
                var interacted = new System.Collections.Generic.HashSet<GameObject>();
                for (int i = 0; i < n; i++)
                {
                    Collider c = buffer[i];
                    if (!c) continue;

                    Rigidbody rb = c.attachedRigidbody;
                    // Interactables are handled only when they lack a moving Rigidbody, which is
                    // why the branch always continues.
                    if ((!rb || rb.isKinematic) && PushInteractables.Value)
                    {
                        // Интерактивный объект (сундук, шрайн, терминал) без подвижного Rigidbody
                        var ii = c.GetComponentInParent<IInteractable>();
                        Component ic = ii as Component;
                        if (ic && !IsProtected(ic.gameObject) && interacted.Add(ic.gameObject))
                        {
                            Vector3 p = ic.transform.position;
                            Vector3 toObj = p - center;
                            float dist = toObj.magnitude;
                            if (dist > 0.1f && Vector3.Dot(toObj / dist, direction) >= cosHalf)
                                Launch(ic.gameObject, direction, Mathf.Clamp01(dist / r));
                        }
                        continue;
                    }
                    // Free bodies already in motion only have their velocity set; they get no
                    // freeze timer.
                    if (!rb || rb.isKinematic || !done.Add(rb)) continue;
                    GameObject go = rb.gameObject;
                    if (go.GetComponentInParent<CharacterBody>() || go.GetComponentInParent<GenericPickupController>()) continue;
                    // Projectiles are skipped because SaitamaProjectiles destroys them separately.
                    if (go.GetComponentInParent<RoR2.Projectile.ProjectileController>()) continue;
                    Vector3 pos = rb.worldCenterOfMass;
                    Vector3 to = pos - center;
                    float d = to.magnitude;
                    if (d < 0.1f || Vector3.Dot(to / d, direction) < cosHalf) continue;

                    // Same falloff as Launch, measured from the shifted center.
                    float k = 1f - 0.5f * Mathf.Clamp01(d / r);
                    rb.velocity = direction * Speed.Value * k + Vector3.up * Lift.Value;
                    rb.angularVelocity = UnityEngine.Random.onUnitSphere * 8f;
                }
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Отброс физических объектов: " + e.Message);
            }
        }

        /// <summary>
        /// Shared buffer; Cone is not reentrant.
        /// </summary>
        private static readonly Collider[] buffer = new Collider[2048];
    }

    // Через заданное время останавливает отлетевший объект: он снова замирает на месте
    public class SaitamaFreezeLater : MonoBehaviour
    {
        Rigidbody rb;
        float freezeAt;
        public void Restart(Rigidbody body, float seconds)
        {
            rb = body;
            freezeAt = Time.time + seconds;
        }
        void FixedUpdate()
        {
            // If the body was destroyed, the component removes itself.
            if (!rb) { Destroy(this); return; }
            if (Time.time < freezeAt) return;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // Making the body kinematic is what keeps it frozen; it is then pushed only through
            // the interactable branch, which adds a fresh timer.
            rb.isKinematic = true;
            Destroy(this);
        }
    }
}
