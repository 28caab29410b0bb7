// Stand-in for the game's (RoR2) map zones: a trigger volume that acts on bodies entering it; an
// out-of-bounds zone brings a body back onto the nearest ground (TeleportHelper.TeleportBody).
// TryZoneStart runs through the HookGen hooks (On.RoR2.MapZone.TryZoneStart). Not the game's code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [RequireComponent(typeof(BoxCollider))]
    public partial class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds = 0 }

        public ZoneType zoneType;
        private BoxCollider volume;
        private readonly HashSet<Collider> inside = new HashSet<Collider>();

        private void Awake()
        {
            volume = GetComponent<BoxCollider>();
            volume.isTrigger = true;
        }

        /// <summary>Bodies' colliders that came into the volume this step start the zone (OnTriggerEnter).</summary>
        private void FixedUpdate()
        {
            if (!volume) return;
            Bounds bounds = volume.bounds;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                Collider other = body ? body.GetComponent<Collider>() : null;
                if (!other) continue;
                if (bounds.Contains(other.bounds.center))
                {
                    if (inside.Add(other)) TryZoneStart(other);
                }
                else inside.Remove(other);
            }
            inside.RemoveWhere(c => !c);
        }

        private void TryZoneStart(Collider other) => On.RoR2.MapZone.Run(this, other);

        /// <summary>The game's own TryZoneStart, at the end of the hook chain.</summary>
        internal void TryZoneStartOriginal(Collider other)
        {
            if (!NetworkServer.active || !other) return;
            CharacterBody body = other.GetComponent<CharacterBody>();
            if (!body) return;
            if (TryFindGround(body.footPosition, out Vector3 ground)) TeleportHelper.TeleportBody(body, ground);
        }

        /// <summary>The ground point nearest to a position: the closest world collider, stood on from above.</summary>
        private static bool TryFindGround(Vector3 from, out Vector3 ground)
        {
            ground = default;
            float best = float.PositiveInfinity;
            foreach (Collider c in Physics.OverlapSphere(from, 100000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Vector3 near = c.ClosestPoint(from);
                // A step in from the edge, so the ground is stood on rather than grazed.
                Vector3 inward = c.bounds.center - near;
                near += Vector3.ClampMagnitude(new Vector3(inward.x, 0f, inward.z), 1f);
                Vector3 top = new Vector3(near.x, c.bounds.max.y + 1f, near.z);
                if (!Physics.Raycast(top, Vector3.down, out RaycastHit hit, c.bounds.size.y + 2f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                float distance = (hit.point - from).sqrMagnitude;
                if (distance < best) { best = distance; ground = hit.point; }
            }
            return best < float.PositiveInfinity;
        }
    }

    public static partial class TeleportHelper
    {
        /// <summary>Moves a body so its feet stand at targetFootPosition, and stops its motion.</summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            if (!body) return;
            Vector3 position = targetFootPosition + (body.transform.position - body.footPosition);
            CharacterMotor motor = body.characterMotor;
            if (motor)
            {
                motor.Motor.SetPosition(position);
                motor.velocity = Vector3.zero;
            }
            body.transform.position = position;
        }
    }
}
