// Stand-in for the game's (RoR2) interactables and stage objects: the IInteractable interface and the
// components that mark the teleporter, scene exits, holdout zones and pickups. The mod only asks
// whether an object carries one; they keep no behaviour of their own here. Not the game's code.
using UnityEngine;

namespace RoR2
{
    /// <summary>Something a player can use (a chest, a shrine, the teleporter...).</summary>
    public partial interface IInteractable
    {
    }

    public partial class TeleporterInteraction : MonoBehaviour, IInteractable
    {
    }

    public partial class SceneExitController : MonoBehaviour
    {
    }

    public partial class HoldoutZoneController : MonoBehaviour
    {
    }

    public partial class GenericPickupController : MonoBehaviour, IInteractable
    {
    }

    public partial class PickupDropletController : MonoBehaviour
    {
    }
}
