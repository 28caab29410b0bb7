// Stand-in for the game's RoR2.EntityStateMachine: a named machine on an object that runs one entity
// state at a time (OnEnter, FixedUpdate, Update, OnExit), switching at the next tick to a state set
// as next, or to its main state, and refusing interruptions below the running state's minimum
// priority. Not the game's code.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        private EntityState nextState;
        public EntityState state { get; private set; }

        internal bool hasPendingState => nextState != null;

        // The body's components, looked up once found (as the game caches them for its states), so a
        // state leaving while the body is destroyed still sees them, destroyed.
        private CharacterBody body;
        private CharacterMotor motor;
        private CharacterDirection direction;
        private InputBankTest inputBank;
        private SkillLocator skillLocator;
        internal CharacterBody commonBody => Cached(ref body);
        internal CharacterMotor commonMotor => Cached(ref motor);
        internal CharacterDirection commonDirection => Cached(ref direction);
        internal InputBankTest commonInputBank => Cached(ref inputBank);
        internal SkillLocator commonSkillLocator => Cached(ref skillLocator);

        private T Cached<T>(ref T field) where T : Component
        {
            if ((object)field == null) field = GetComponent<T>();
            return field;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());

        /// <summary>Whether a state of this priority may replace the running (or already chosen next) state.</summary>
        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        private void Start()
        {
            if (state == null) SetState(nextState ?? initialStateType.Instantiate());
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        private void OnDestroy()
        {
            EntityState last = state;
            state = null;
            last?.OnExit();
        }

        private void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
        }
    }
}
