// Stand-in for the game's EntityStates.BeetleQueenMonster.SpawnState: only its static effect prefab,
// which src/ looks up by reflection (a static GameObject field whose name holds "effect"); nothing
// assigns it unless a host does. Not the game's code.
using UnityEngine;

namespace EntityStates.BeetleQueenMonster
{
    public partial class SpawnState : BaseState
    {
        public static GameObject burrowEffectPrefab;
    }
}
