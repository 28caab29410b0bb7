using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Projectile;
using BepInEx.Configuration;

namespace SaitamaMod
{
    // Во время Серьёзного Удара уничтожает вражеские снаряды в зоне удара
    // (всё с ProjectileController)
    public static class SaitamaProjectiles
    {
        public static ConfigEntry<bool> DestroyProjectiles;

        public static void Bind(ConfigFile config)
        {
            DestroyProjectiles = config.Bind("SeriousPunch", "DestroyProjectiles", true,
                "Serious Punch уничтожает вражеские снаряды в зоне удара");
        }

        // apex - вершина конуса (позиция Саитамы)
        public static void DestroyProjectilesInCone(
            TeamIndex team, Vector3 apex, Vector3 direction, float halfAngle, float range)
        {
            // Only the server destroys projectiles, so they are removed for everyone over the
            // network.
            if (!NetworkServer.active || DestroyProjectiles == null || !DestroyProjectiles.Value) return;
            try
            {
                // Only projectiles on teams hostile to the attacker are removed; allied ones are
                // left.
                TeamMask enemy = TeamMask.GetEnemyTeams(team);
                GameObject impactFx = FxSystem.GetPrefab(FxSystem.HitEffectPath.Value);
                ProjectileController[] arr =
                    Object.FindObjectsOfType<ProjectileController>();
                for (int i = 0; i < arr.Length; i++)
                {
                    ProjectileController pc = arr[i];
                    if (!pc || !pc.teamFilter || !enemy.HasTeam(pc.teamFilter.teamIndex)) continue;
                    Vector3 to = pc.transform.position - apex;
                    float dist = to.magnitude;
                    if (dist > range) continue;
                    // Anything within 4 m is destroyed whatever its angle, so projectiles right
                    // beside Saitama are caught too.
                    if (dist > 4f && Vector3.Angle(direction, to) > halfAngle) continue;
                    Vector3 pos = pc.transform.position;
                    NetworkIdentity ni = pc.GetComponent<NetworkIdentity>();
                    // Networked projectiles must go through NetworkServer.Destroy so that clients
                    // drop them as well.
                    if (ni) NetworkServer.Destroy(pc.gameObject);
                    else Object.Destroy(pc.gameObject);
                    // The impact effect shows only within 150 m, and is played facing back toward
                    // the puncher.
                    if (impactFx && dist < 150f)
                        EffectManager.SimpleImpactEffect(impactFx, pos, -direction, true);
                }
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Снаряды: " + e.Message);
            }
        }
    }
}
