// Stand-in for the game's buffs (RoR2.BuffDef, BuffIndex, BuffCatalog): a buff definition and the
// catalog that numbers the registered ones when the game finishes loading. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        /// <summary>Not shown in the buff bar.</summary>
        public bool isHidden;
        public Sprite iconSprite;
    }

    public static partial class BuffCatalog
    {
        private static readonly List<BuffDef> registered = new List<BuffDef>();
        private static BuffDef[] defs = new BuffDef[0];

        internal static int buffCount => defs.Length;

        internal static BuffDef GetBuffDef(BuffIndex index)
            => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;

        /// <summary>Adds a buff to the next catalog build (R2API's ContentAddition and the game's own buffs).</summary>
        internal static void Register(BuffDef def)
        {
            if (def && !registered.Contains(def)) registered.Add(def);
        }

        /// <summary>Forgets the registered buffs (a new boot of the game in this process).</summary>
        internal static void Clear()
        {
            registered.Clear();
            defs = new BuffDef[0];
        }

        /// <summary>Gives every registered buff its index, in registration order.</summary>
        internal static void Init()
        {
            registered.RemoveAll(d => !d);
            defs = registered.ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
    }
}
