// Stand-in for the game's EntityStates.GenericCharacterMain, the main state of a body's "Body"
// machine: on the body's owner it turns the input bank into motion (move, sprint, jump) and into
// skill activations, the four skill slots and ExtraSkillSlots' three extra ones. Not the game's code.
using ExtraSkillSlots;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EntityStates
{
    public partial class GenericCharacterMain : BaseState
    {
        private const int MaxJumpCount = 1;

        /// <summary>
        /// A fresh press of a button, latched in Update as well as FixedUpdate so that a press made
        /// in a frame without a physics step is still acted on by the next one.
        /// </summary>
        private sealed class Press
        {
            private bool lastDown;
            private bool latched;
            public void Reset(bool down) { lastDown = down; latched = false; }
            public void Sample(bool down) { if (down && !lastDown) latched = true; lastDown = down; }
            public bool Take() { bool p = latched; latched = false; return p; }
        }

        private readonly Press jump = new Press();
        private readonly Press[] skills = { new Press(), new Press(), new Press(), new Press() };
        private readonly Press[] extras = { new Press(), new Press(), new Press() };

        public override void OnEnter()
        {
            base.OnEnter();
            // A button already held when the state begins is not a new press.
            ForEachButton((press, down) => press.Reset(down));
        }

        public override void Update()
        {
            base.Update();
            if (isAuthority) SampleButtons();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            InputBankTest bank = inputBank;
            if (!bank) return;
            SampleButtons();

            CharacterBody body = characterBody;
            CharacterMotor motor = characterMotor;
            Vector3 move = bank.moveVector;
            if (motor) motor.moveDirection = move;
            CharacterDirection direction = characterDirection;
            if (direction) direction.moveVector = move;
            if (body) body.isSprinting = bank.sprint.down && move.sqrMagnitude > 0.01f;

            if (jump.Take() && motor && body && motor.jumpCount < MaxJumpCount)
            {
                motor.velocity.y = body.jumpPower;
                motor.jumpCount++;
                motor.Motor.ForceUnground(0.1f);
            }

            if (body && body.isSprinting) CancelSprintCanceledSkills();

            SkillLocator locator = skillLocator;
            if (locator)
            {
                HandleSkill(locator.primary, skills[0], bank.skill1.down);
                HandleSkill(locator.secondary, skills[1], bank.skill2.down);
                HandleSkill(locator.utility, skills[2], bank.skill3.down);
                HandleSkill(locator.special, skills[3], bank.skill4.down);
            }
            ExtraSkillLocator extra = gameObject.GetComponent<ExtraSkillLocator>();
            ExtraInputBankTest extraBank = gameObject.GetComponent<ExtraInputBankTest>();
            if (extra && extraBank)
            {
                HandleSkill(extra.extraFirst, extras[0], extraBank.extraSkill1.down);
                HandleSkill(extra.extraSecond, extras[1], extraBank.extraSkill2.down);
                HandleSkill(extra.extraThird, extras[2], extraBank.extraSkill3.down);
            }
        }

        private void SampleButtons() => ForEachButton((press, down) => press.Sample(down));

        private void ForEachButton(System.Action<Press, bool> apply)
        {
            InputBankTest bank = inputBank;
            if (bank)
            {
                apply(jump, bank.jump.down);
                apply(skills[0], bank.skill1.down);
                apply(skills[1], bank.skill2.down);
                apply(skills[2], bank.skill3.down);
                apply(skills[3], bank.skill4.down);
            }
            ExtraInputBankTest extraBank = gameObject.GetComponent<ExtraInputBankTest>();
            if (extraBank)
            {
                apply(extras[0], extraBank.extraSkill1.down);
                apply(extras[1], extraBank.extraSkill2.down);
                apply(extras[2], extraBank.extraSkill3.down);
            }
        }

        /// <summary>A held button fires its skill whenever ready; a must-key-press skill wants a fresh press.</summary>
        private static void HandleSkill(GenericSkill slot, Press press, bool down)
        {
            bool pressed = press.Take();
            if (!slot) return;
            SkillDef def = slot.skillDef;
            if (!def) return;
            if (def.mustKeyPress ? pressed : down) slot.ExecuteIfReady();
        }

        /// <summary>Sprinting ends the running states of skills that sprinting cancels.</summary>
        private void CancelSprintCanceledSkills()
        {
            foreach (GenericSkill slot in gameObject.GetComponents<GenericSkill>())
            {
                SkillDef def = slot.skillDef;
                if (!def || !def.canceledFromSprinting) continue;
                EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
                if (machine && machine.state != null && machine.state.GetType() == def.activationState.stateType)
                    machine.SetNextStateToMain();
            }
        }
    }
}
