// Stand-in for the game's (RoR2) user interface namespace RoR2.UI: the player's HUD, which the camera
// rig of a local player carries. src/ only imports the namespace. Not the game's code.
using UnityEngine;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
    }
}
