// Stand-in for R2API's RecalculateStatsAPI: the stat hook. Each time a body recalculates its stats,
// every GetStatCoefficients handler adds to a fresh set of arguments, which the body applies (see
// CharacterBody.RecalculateStats). Not R2API's code.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        /// <summary>Additions to a body's bases, and multiplier additions (each multiplier is 1 plus their sum).</summary>
        public partial class StatHookEventArgs
        {
            public float baseHealthAdd;
            public float healthMultAdd;
            public float baseRegenAdd;
            public float regenMultAdd;
            public float moveSpeedMultAdd;
            public float jumpPowerMultAdd;
            public float damageMultAdd;
            public float attackSpeedMultAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        /// <summary>Forgets the handlers (a new boot of the game in this process).</summary>
        internal static void Clear() => GetStatCoefficients = null;

        /// <summary>Asks every handler for its part; a handler that throws is logged and skipped.</summary>
        internal static StatHookEventArgs GetStatHookArgs(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            if (GetStatCoefficients == null) return args;
            foreach (StatHookEventHandler handler in GetStatCoefficients.GetInvocationList())
            {
                try { handler(body, args); }
                catch (Exception e) { Debug.LogError("RecalculateStatsAPI: a GetStatCoefficients handler failed: " + e); }
            }
            return args;
        }
    }
}
