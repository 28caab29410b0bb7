// Stand-in for the game's model parts of a body (RoR2.ModelLocator, CharacterModel, HurtBox,
// HurtBoxGroup): where the model sits under the body, and the colliders on it that attacks hit, each
// leading back to the body's health. Not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class ModelLocator : MonoBehaviour
    {
        /// <summary>The model's root (a child of modelBaseTransform).</summary>
        public Transform modelTransform;
        /// <summary>The body's child that holds the model.</summary>
        public Transform modelBaseTransform;

        /// <summary>Each frame the model is put back on its base's position and rotation, as the game does.</summary>
        private void LateUpdate()
        {
            if (modelTransform && modelBaseTransform)
            {
                modelTransform.position = modelBaseTransform.position;
                modelTransform.rotation = modelBaseTransform.rotation;
            }
        }
    }

    /// <summary>The model's link to its body (the game renders the model from it).</summary>
    public partial class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
    }

    /// <summary>A collider on the entityPrecise layer that attacks hit; the damage goes to its health component.</summary>
    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup;
        /// <summary>A box that aiming systems target.</summary>
        public bool isBullseye;

        public Collider collider => GetComponent<Collider>();

        /// <summary>The team of the body it belongs to.</summary>
        internal TeamIndex teamIndex
        {
            get
            {
                CharacterBody body = healthComponent ? healthComponent.body : null;
                return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
            }
        }
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }
}
