// Stand-in for the game's RoR2.Util helpers that the mod calls: posting a sound event on an object
// and cleansing a body of its debuffs and stun. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static partial class Util
    {
        private static uint nextPlayingId;

        /// <summary>
        /// The sound events posted so far with the object they were posted on. The game hands them to
        /// its sound engine, which is not rebuilt here; the record is what stays.
        /// </summary>
        internal static readonly List<(string soundEvent, GameObject source)> postedSounds = new List<(string, GameObject)>();

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0;
            postedSounds.Add((soundString, gameObject));
            return ++nextPlayingId;
        }

        /// <summary>
        /// Removes buffs from a body: the debuffs and/or the other buffs, and ends a stun. The stand-in
        /// has no damage over time, cooldown buffs or projectile sweep, so those switches find nothing.
        /// </summary>
        public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs,
            bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            if (!characterBody) return;
            for (int i = 0; i < BuffCatalog.buffCount; i++)
            {
                var index = (BuffIndex)i;
                BuffDef def = BuffCatalog.GetBuffDef(index);
                if (characterBody.GetBuffCount(index) <= 0 || !(def.isDebuff ? removeDebuffs : removeBuffs)) continue;
                characterBody.ClearTimedBuffs(index);
                characterBody.SetBuffCount(index, 0);
            }
            if (removeStun)
            {
                SetStateOnHurt stun = characterBody.GetComponent<SetStateOnHurt>();
                if (stun) stun.Cleanse();
            }
        }
    }
}
