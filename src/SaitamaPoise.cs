using BepInEx.Configuration;
using RoR2;

namespace SaitamaMod
{
    /// <summary>
    /// Стойкость: удары врагов не отбрасывают Сайтаму, сила их урона к нему не применяется.
    /// </summary>
    public static class SaitamaPoise
    {
        public static ConfigEntry<bool> Enabled;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Poise", "Enabled", true, "Удары врагов не отбрасывают Сайтаму");
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
        }

        private static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            CharacterBody victim = self ? self.body : null;
            CharacterBody attacker = damageInfo != null && damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Only a Saitama hit by a body of another team keeps his footing.
            if (Enabled.Value && victim && victim.GetComponent<SaitamaLimiterController>() && attacker
                && attacker.teamComponent && victim.teamComponent
                && attacker.teamComponent.teamIndex != victim.teamComponent.teamIndex)
            {
                damageInfo.force = UnityEngine.Vector3.zero;
            }
            orig(self, damageInfo);
        }
    }
}
