// Stand-in for the game's (RoR2) spawn director: DirectorCore places a spawn card's object by a
// placement rule (at a point, or on the ground at a random spot some distance from a target), spawn
// cards (CharacterSpawnCard spawns a master, which spawns its body) and the spawn request with its
// callback. Not the game's code.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class DirectorPlacementRule
    {
        public enum PlacementMode { Direct = 0, Approximate = 1 }

        public PlacementMode placementMode;
        public Vector3 position;
        public Transform spawnOnTarget;
        public float minDistance;
        public float maxDistance;

        internal Vector3 targetPosition => spawnOnTarget ? spawnOnTarget.position : position;
    }

    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public abstract partial class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public bool success;
            public GameObject spawnedInstance;
        }

        /// <summary>The object this card spawns (for a CharacterSpawnCard, a master prefab).</summary>
        public GameObject prefab;

        /// <summary>Spawns the card's object with its feet at position.</summary>
        internal abstract SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request);
    }

    public partial class CharacterSpawnCard : SpawnCard
    {
        internal override SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            GameObject masterObject = Instantiate(prefab, position, rotation);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (request.teamIndexOverride.HasValue) master.teamIndex = request.teamIndexOverride.Value;
            NetworkServer.Spawn(masterObject);
            CharacterBody body = master.SpawnBody(position, rotation);
            return new SpawnResult { success = body, spawnedInstance = masterObject };
        }
    }

    public partial class DirectorCore : MonoBehaviour
    {
        /// <summary>How many living members a team may have before the director refuses more.</summary>
        internal const int TeamMemberLimit = 40;
        private const int PlacementTries = 24;

        public static DirectorCore instance { get; private set; }

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Places and spawns the request's card; null when no place is found or the team is full.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            if (!NetworkServer.active || request?.spawnCard == null || !request.spawnCard.prefab) return null;
            TeamIndex team = request.teamIndexOverride ?? TeamIndex.Monster;
            if (!request.ignoreTeamMemberLimit && TeamComponent.GetTeamMembers(team).Count() >= TeamMemberLimit) return null;
            if (!TryPlace(request, out Vector3 position)) return null;

            Vector3 toTarget = request.placementRule.targetPosition - position;
            toTarget.y = 0f;
            Quaternion rotation = toTarget.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toTarget) : Quaternion.identity;
            SpawnCard.SpawnResult result = request.spawnCard.DoSpawn(position, rotation, request);
            request.onSpawnedServer?.Invoke(result);
            return result.success ? result.spawnedInstance : null;
        }

        private static bool TryPlace(DirectorSpawnRequest request, out Vector3 position)
        {
            DirectorPlacementRule rule = request.placementRule;
            position = rule.targetPosition;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Direct) return true;

            Xoroshiro128Plus rng = request.rng ?? new Xoroshiro128Plus((ulong)Environment.TickCount);
            for (int i = 0; i < PlacementTries; i++)
            {
                float angle = rng.RangeFloat(0f, 360f);
                float distance = rng.RangeFloat(rule.minDistance, Mathf.Max(rule.minDistance, rule.maxDistance));
                Vector3 candidate = rule.targetPosition + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                if (Physics.Raycast(candidate + Vector3.up * 50f, Vector3.down, out RaycastHit hit, 150f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    position = hit.point;
                    return true;
                }
            }
            return false;
        }
    }
}
