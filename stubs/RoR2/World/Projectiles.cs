// Stand-in for the game's (RoR2) projectiles: ProjectileController (a projectile, whose team comes
// from its TeamFilter). Not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }
}

namespace RoR2.Projectile
{
    [RequireComponent(typeof(TeamFilter))]
    public partial class ProjectileController : MonoBehaviour
    {
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }
}
