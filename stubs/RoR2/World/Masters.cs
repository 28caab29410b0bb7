// Stand-in for the game's (RoR2) masters and players: CharacterMaster (the persistent "mind" that
// spawns and owns a body), PlayerCharacterMasterController (a player's master) and NetworkUser (the
// player behind it, with its id). Not the game's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        private GameObject bodyInstanceObject;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        /// <summary>The living body of this master, or null.</summary>
        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        /// <summary>Server: spawns the body prefab with its feet at footPosition and makes it this master's.
        /// A player's body is spawned with its player's authority.</summary>
        public CharacterBody SpawnBody(Vector3 footPosition, Quaternion rotation)
        {
            if (!NetworkServer.active || !bodyPrefab) return null;
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            Collider shape = bodyPrefab.GetComponent<Collider>();
            float lift = shape ? bodyPrefab.transform.position.y - shape.bounds.min.y : 0f;
            GameObject bodyObject = Instantiate(bodyPrefab, footPosition + Vector3.up * lift, rotation);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            bodyInstanceObject = bodyObject;
            NetworkUser user = playerCharacterMasterController ? playerCharacterMasterController.networkUser : null;
            if (user && user.connection != null) NetworkServer.SpawnWithClientAuthority(bodyObject, user.connection);
            else NetworkServer.Spawn(bodyObject);
            return body;
        }

        private void OnEnable() => GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        private void OnDisable() => GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;

        /// <summary>A monster's master goes with its body; a player's stays to be respawned.</summary>
        private void OnCharacterDeath(DamageReport report)
        {
            if (report?.victimBody == null || report.victimBody.gameObject != bodyInstanceObject) return;
            if (!playerCharacterMasterController && NetworkServer.active) Destroy(gameObject);
        }
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();

        /// <summary>Every player's master controller, in the order they joined.</summary>
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = list.AsReadOnly();

        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void OnEnable() => list.Add(this);
        private void OnDisable() => list.Remove(this);
    }

    public struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;
    }

    public partial class NetworkUser : MonoBehaviour
    {
        public NetworkUserId id;
        /// <summary>The connection this player plays through (the host's own for the local player).</summary>
        internal NetworkConnection connection;
    }
}
