// Stand-in for the game's teams (RoR2.TeamIndex, TeamMask, TeamComponent): which side a body is on,
// the live members of each team and which teams are enemies. Not the game's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Keeps the live members of each team in per-team lists and tests team masks; teams 3 and 4
    /// are counted by Count but unnamed here, unlike the game, which names them Lunar and Void.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Count = 5 }

    public partial struct TeamMask
    {
        private int bits;

        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (bits & (1 << (int)team)) != 0;

        /// <summary>Every team but the neutral one and the given one.</summary>
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var mask = new TeamMask();
            for (var t = TeamIndex.Neutral + 1; t < TeamIndex.Count; t++)
                if (t != team) mask.bits |= 1 << (int)t;
            return mask;
        }
    }

    public partial class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = NewLists();
        private static readonly ReadOnlyCollection<TeamComponent> none = new List<TeamComponent>().AsReadOnly();

        [SerializeField] private TeamIndex _teamIndex = TeamIndex.None;
        private bool listed;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                Unlist();
                _teamIndex = value;
                if (isActiveAndEnabled) List();
            }
        }

        /// <summary>The live (enabled) members of a team.</summary>
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team)
            => team >= 0 && team < TeamIndex.Count ? members[(int)team].AsReadOnly() : none;

        private void OnEnable() => List();
        private void OnDisable() => Unlist();

        private void List()
        {
            if (listed || _teamIndex < 0 || _teamIndex >= TeamIndex.Count) return;
            members[(int)_teamIndex].Add(this);
            listed = true;
        }

        private void Unlist()
        {
            if (!listed) return;
            members[(int)_teamIndex].Remove(this);
            listed = false;
        }

        private static List<TeamComponent>[] NewLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }
    }
}
