// Stand-in for the game's entity states (EntityStates.EntityState, BaseState, InterruptPriority,
// SerializableEntityStateType): a state that an EntityStateMachine enters, ticks and exits, with the
// body's components and stats at hand. Not the game's code.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>Who may cut a running state short: a new state needs at least the running one's minimum.</summary>
    public enum InterruptPriority
    {
        Any = 0,
        Skill = 1,
        PrioritySkill = 2,
        Frozen = 5,
        Death = 7
    }

    /// <summary>A state class kept in a skill or a machine's settings, made into a fresh state on use.</summary>
    [Serializable]
    public partial struct SerializableEntityStateType
    {
        private Type type;
        public SerializableEntityStateType(Type stateType) { type = stateType; }
        public Type stateType { get => type; set => type = value; }

        internal EntityState Instantiate() => (EntityState)Activator.CreateInstance(type);
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.commonBody;
        protected CharacterMotor characterMotor => outer.commonMotor;
        protected CharacterDirection characterDirection => outer.commonDirection;
        protected InputBankTest inputBank => outer.commonInputBank;
        protected SkillLocator skillLocator => outer.commonSkillLocator;

        /// <summary>The owner of the body (the local player's own body, or the server for the rest).</summary>
        protected bool isAuthority
        {
            get
            {
                CharacterBody body = characterBody;
                return body ? body.hasEffectiveAuthority : NetworkServer.active;
            }
        }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>A state of a body: takes the body's damage, attack speed and crit chance on entry.</summary>
    public partial class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat;
        protected float critStat;

        public override void OnEnter()
        {
            base.OnEnter();
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
        }

        /// <summary>Rolls the body's crit chance (in percent).</summary>
        protected bool RollCrit() => UnityEngine.Random.Range(0f, 100f) < critStat;

        protected Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            return bank ? bank.GetAimRay() : new Ray(transform.position, transform.forward);
        }

        /// <summary>Turns the body toward its aim for a while (at once when snap).</summary>
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            CharacterDirection direction = characterDirection;
            if (direction) direction.StartAim(duration, snap);
        }
    }

    /// <summary>Doing nothing: the main state of a weapon machine.</summary>
    public partial class Idle : EntityState
    {
    }
}
