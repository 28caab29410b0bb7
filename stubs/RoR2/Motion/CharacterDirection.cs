// Stand-in for the game's RoR2.CharacterDirection: turns the body's model base toward where the body
// moves, or toward its aim while a state holds aim mode. Not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class CharacterDirection : MonoBehaviour
    {
        private const float TurnSpeed = 720f;

        public Animator modelAnimator;
        public Vector3 moveVector;
        private float yaw;
        private float aimTimer;

        private void Awake() => yaw = transform.eulerAngles.y;

        /// <summary>Faces the aim for this many seconds, turning at once when snap.</summary>
        internal void StartAim(float seconds, bool snap)
        {
            aimTimer = Mathf.Max(aimTimer, seconds);
            if (snap && TargetYaw(out float target)) yaw = target;
        }

        private bool TargetYaw(out float target)
        {
            InputBankTest bank = GetComponent<InputBankTest>();
            Vector3 want = aimTimer > 0f && bank ? bank.aimDirection : moveVector;
            want.y = 0f;
            target = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
            return want.sqrMagnitude > 1e-4f;
        }

        private void Update()
        {
            if (TargetYaw(out float target))
            {
                float delta = Mathf.Repeat(target - yaw + 180f, 360f) - 180f;
                float step = TurnSpeed * Time.deltaTime;
                yaw += Mathf.Clamp(delta, -step, step);
            }
            aimTimer -= Time.deltaTime;
            ModelLocator locator = GetComponent<ModelLocator>();
            if (locator && locator.modelBaseTransform) locator.modelBaseTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }
}
