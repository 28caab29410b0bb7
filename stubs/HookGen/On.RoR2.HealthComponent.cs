// Stand-in for the HookGen hook (MonoMod's On.* namespace) of the game's RoR2.HealthComponent.TakeDamage:
// the orig_/hook_ delegates and the event; the hook added last runs first and decides whether the
// ones before it (and the game's own method) run, by calling orig. Not HookGen's code.
using System.Collections.Generic;

namespace On.RoR2
{
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        private static readonly List<hook_TakeDamage> hooks = new List<hook_TakeDamage>();

        public static event hook_TakeDamage TakeDamage
        {
            add { if (value != null) hooks.Add(value); }
            remove { hooks.Remove(value); }
        }

        /// <summary>Runs TakeDamage through every hook, the game's method last.</summary>
        internal static void Run(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamage call = (health, info) => health.TakeDamageOriginal(info);
            foreach (hook_TakeDamage hook in hooks.ToArray())
            {
                orig_TakeDamage inner = call;
                call = (health, info) => hook(inner, health, info);
            }
            call(self, damageInfo);
        }

        internal static void Clear() => hooks.Clear();
    }
}
