// Stand-in for the game's RoR2.InputBankTest: a body's inputs (move vector, aim, buttons) that the
// player's controller or an AI pushes each frame and the body's states read. Not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class InputBankTest : MonoBehaviour
    {
        /// <summary>One button, pushed each frame.</summary>
        [System.Serializable]
        public partial struct ButtonState
        {
            public bool down;

            public void PushState(bool newState)
            {
                down = newState;
            }
        }

        public Vector3 moveVector;
        private Vector3 aim = Vector3.forward;
        private CharacterBody body;

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        public ButtonState sprint;

        public Vector3 aimDirection
        {
            get => aim;
            set => aim = value.normalized;
        }

        /// <summary>Aims start at the body's core.</summary>
        public Vector3 aimOrigin => body ? body.corePosition : transform.position;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            aim = transform.forward;
        }
    }
}
