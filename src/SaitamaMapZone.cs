/*
 * Lets the Saitama body cross the map boundary without the game's out-of-bounds response and later
 * puts it back on solid ground. A hook on MapZone.TryZoneStart diverts out-of-bounds entries by
 * bodies that carry SaitamaMapZoneGuard to that guard instead of the original method. On the
 * server, the guard keeps recording a grounded position and returns the body there once it has
 * fallen ReturnDepth below its exit height. Bind must run first, since both the hook and the guard
 * read its config entries.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    // Сайтаму не телепортирует при выходе за границу карты: после падения на ReturnDepth метров
    // ниже места выхода его возвращает на последнюю безопасную точку.
    public static class SaitamaMapZone
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> ReturnDepth;

        public static void Bind(ConfigFile config, GameObject bodyPrefab)
        {
            Enabled = config.Bind("MapZone", "NoOutOfBoundsTeleport", false,
                "Сайтаму не телепортирует обратно при выходе за границы карты");
            ReturnDepth = config.Bind("MapZone", "ReturnDepthMeters", 500f,
                "На сколько метров ниже места выхода за границу его возвращает на последнюю безопасную точку"
                + " (0 = не возвращать никогда)");

            // The guard is added to the body prefab so that spawned Saitama bodies carry it; the
            // hook itself is global and filters by that component.
            bodyPrefab.AddComponent<SaitamaMapZoneGuard>();
            On.RoR2.MapZone.TryZoneStart += OnTryZoneStart;
        }

        private static void OnTryZoneStart(On.RoR2.MapZone.orig_TryZoneStart orig,
            RoR2.MapZone self, Collider other)
        {
            try
            {
                if (SaitamaMapZone.Enabled.Value && self && other
                    && self.zoneType == MapZone.ZoneType.OutOfBounds)
                {
                    CharacterBody b = other.GetComponent<CharacterBody>();
                    // Returning here skips orig, so the game's own out-of-bounds handling never
                    // runs for this body; other bodies, other zone types, a disabled setting or an
                    // exception all fall through to orig.
                    if (b && b.GetComponent<SaitamaMapZoneGuard>() is SaitamaMapZoneGuard guard)
                    {
                        guard.NoteExit();
                        return;
                    }
                }
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("MapZone: " + e.Message);
            }
            orig(self, other);
        }
    }

    // запоминает безопасную точку (раз в 0.5 с, только на земле);
    // при выходе за границу ждёт опускания ниже места выхода на ReturnDepth и возвращает
    public class SaitamaMapZoneGuard : MonoBehaviour
    {
        private CharacterBody body;
        private Vector3 safePos;
        private bool hasSafe;
        private bool outside;
        private float exitY;
        private float timer;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        public void NoteExit()
        {
            if (!outside)
            {
                outside = true;
                exitY = transform.position.y;
            }
        }

        private void FixedUpdate()
        {
            if (!(NetworkServer.active && body && SaitamaMapZone.Enabled != null
                && SaitamaMapZone.Enabled.Value))
            {
                return;
            }
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            // The timer keeps running while outside, so after a return the first grounded tick
            // records a new safe point at once.
            timer += Time.fixedDeltaTime;
            CharacterMotor motor = body.characterMotor;
            if (!outside)
            {
                if (timer >= 0.5f && motor && motor.isGrounded)
                {
                    timer = 0f;
                    safePos = transform.position;
                    hasSafe = true;
                }
                return;
            }

            float depth = SaitamaMapZone.ReturnDepth.Value;
            // E.g. leaving at y = 20 with depth 500 returns the body below y = -480; a depth of 0
            // or less never returns it, and without a recorded safe point it stays outside.
            if (depth > 0f && hasSafe && transform.position.y < exitY - depth)
            {
                Return();
            }
        }

        private void Return()
        {
            // Cleared before the attempt, so a failing teleport is not retried every tick.
            outside = false;
            try
            {
                // TeleportBody is found by reflection and its arguments are filled by type: the
                // body, the safe point for a Vector3, and for any other parameter its default or,
                // without one, a zeroed value type or null; without such a method the motor is
                // moved directly.
                MethodInfo tp = typeof(TeleportHelper).GetMethod("TeleportBody",
                    BindingFlags.Public | BindingFlags.Static);
                if (tp != null)
                {
                    ParameterInfo[] ps = tp.GetParameters();
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (ps[i].ParameterType == typeof(CharacterBody))
                        {
                            args[i] = body;
                        }
                        else if (ps[i].ParameterType == typeof(Vector3))
                        {
                            args[i] = safePos;
                        }
                        else
                        {
                            args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                                : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                        }
                    }
                    tp.Invoke(null, args);
                }
                else if (body.characterMotor)
                {
                    body.characterMotor.Motor.SetPosition(safePos);
                }

                if (body.characterMotor)
                {
                    // Clears fall speed so the body doesn't keep plunging after arriving.
                    body.characterMotor.velocity = Vector3.zero;
                }
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("MapZone: не удалось вернуть на карту: " + e.Message);
            }
        }
    }
}
