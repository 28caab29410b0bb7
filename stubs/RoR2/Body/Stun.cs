// Stand-in for the game's stun (RoR2.SetStateOnHurt and EntityStates.StunState): a stun puts the
// body's main state machine into a stun state for its duration, holding the other machines idle.
// Not the game's code.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class SetStateOnHurt : MonoBehaviour
    {
        /// <summary>The machine a stun takes over (the body's "Body" machine).</summary>
        public EntityStateMachine targetStateMachine;
        /// <summary>Machines sent back to their main (idle) state on a stun (the "Weapon" machine).</summary>
        public EntityStateMachine[] idleStateMachine;
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine || duration <= 0f) return;
            HealthComponent health = GetComponent<HealthComponent>();
            if (health && !health.alive) return;
            if (!targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Frozen)) return;
            if (idleStateMachine == null) return;
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine) machine.SetNextStateToMain();
        }

        /// <summary>Ends a running stun.</summary>
        internal void Cleanse()
        {
            if (targetStateMachine && targetStateMachine.state is StunState) targetStateMachine.SetNextStateToMain();
        }
    }
}

namespace EntityStates
{
    /// <summary>Stunned: no moving or acting for stunDuration seconds, then back to the main state.</summary>
    public partial class StunState : BaseState
    {
        public float stunDuration;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (isAuthority && fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }
}
