// Stand-in for the HookGen hooks (MonoMod's On.* namespace) of the game's RoR2.MapZone.TryZoneStart:
// the orig_/hook_ delegates and the event; the hook added last runs first and decides whether the
// ones before it (and the game's own method) run, by calling orig. Not HookGen's code.
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static partial class MapZone
    {
        public delegate void orig_TryZoneStart(global::RoR2.MapZone self, Collider other);
        public delegate void hook_TryZoneStart(orig_TryZoneStart orig, global::RoR2.MapZone self, Collider other);

        private static readonly List<hook_TryZoneStart> hooks = new List<hook_TryZoneStart>();

        public static event hook_TryZoneStart TryZoneStart
        {
            add { if (value != null) hooks.Add(value); }
            remove { hooks.Remove(value); }
        }

        /// <summary>Runs TryZoneStart through every hook, the game's method last.</summary>
        internal static void Run(global::RoR2.MapZone self, Collider other)
        {
            orig_TryZoneStart call = (zone, collider) => zone.TryZoneStartOriginal(collider);
            foreach (hook_TryZoneStart hook in hooks.ToArray())
            {
                orig_TryZoneStart inner = call;
                call = (zone, collider) => hook(inner, zone, collider);
            }
            call(self, other);
        }

        internal static void Clear() => hooks.Clear();
    }
}
