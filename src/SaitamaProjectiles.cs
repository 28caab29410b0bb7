/*
 * Removes enemy projectiles caught in a punch cone, on the server only. DestroyProjectilesInCone
 * scans every live ProjectileController and keeps those on a team hostile to the puncher. A kept
 * projectile must lie within range of the apex and within the half angle. Each match is destroyed
 * through the network when it has a NetworkIdentity and locally otherwise, and the configured hit
 * effect plays at its last position.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Serious Punch уничтожает вражеские снаряды в зоне удара.
    ///
    /// Работает только на сервере. Сетевые снаряды уничтожаются через
    /// NetworkServer.Destroy, остальные — обычным Destroy.
    /// </summary>
    public static class SaitamaProjectiles
    {
        public static ConfigEntry<bool> DestroyProjectiles;

        public static void Bind(ConfigFile config)
        {
            DestroyProjectiles = config.Bind("SeriousPunch", "DestroyProjectiles", true,
                "Serious Punch уничтожает вражеские снаряды в зоне удара");
        }

        public static void DestroyProjectilesInCone(TeamIndex team, Vector3 apex, Vector3 direction, float halfAngle, float range)
        {
            // Clients stop here, so only the host removes projectiles; if Bind has not run yet,
            // the call does nothing.
            if (!NetworkServer.active || DestroyProjectiles == null || !DestroyProjectiles.Value)
            {
                return;
            }

            try
            {
                TeamMask enemies = TeamMask.GetEnemyTeams(team);
                GameObject impactEffect = FxSystem.GetPrefab(FxSystem.HitEffectPath.Value);

                // A full scene scan on every call, whose cost grows with the number of live
                // projectiles.
                ProjectileController[] projectiles = Object.FindObjectsOfType<ProjectileController>();
                foreach (ProjectileController projectile in projectiles)
                {
                    if (!projectile || !projectile.teamFilter || !enemies.HasTeam(projectile.teamFilter.teamIndex))
                    {
                        continue;
                    }

                    Vector3 toObject = projectile.transform.position - apex;
                    float distance = toObject.magnitude;
                    // Distance is measured from the apex, not from the hit point.
                    if (distance > range)
                    {
                        continue;
                    }

                    // Вплотную к вершине конуса угол не проверяется
                    if (distance > 4f && Vector3.Angle(direction, toObject) > halfAngle)
                    {
                        // Within 4 m of the apex the angle is not checked. Beyond that,
                        // Vector3.Angle gives degrees, so a projectile 50° off the punch axis
                        // survives a 45° half angle.
                        continue;
                    }

                    // The position is read before destruction so the effect can still be placed
                    // there.
                    Vector3 position = projectile.transform.position;
                    NetworkIdentity identity = projectile.GetComponent<NetworkIdentity>();
                    if (identity)
                    {
                        // NetworkServer.Destroy removes the projectile on every client;
                        // projectiles without a NetworkIdentity are only destroyed in this
                        // process.
                        NetworkServer.Destroy(projectile.gameObject);
                    }
                    else
                    {
                        Object.Destroy(projectile.gameObject);
                    }

                    // Only projectiles within 150 m of the apex get an effect; farther ones are
                    // removed silently.
                    if (impactEffect && distance < 150f)
                    {
                        EffectManager.SimpleImpactEffect(impactEffect, position, -direction, true);
                    }
                }
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Снаряды: " + e.Message);
            }
        }
    }
}
