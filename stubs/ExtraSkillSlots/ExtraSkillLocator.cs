// Stand-in for the ExtraSkillSlots mod: three more skill slots on a body (ExtraSkillLocator) and their
// three buttons (ExtraInputBankTest), pushed by whoever feeds the body's input and fired by the body's
// main state (EntityStates.GenericCharacterMain). Not the mod's code.
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    [RequireComponent(typeof(ExtraInputBankTest))]
    public partial class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
        public GenericSkill extraThird;
    }

    public partial class ExtraInputBankTest : MonoBehaviour
    {
        public InputBankTest.ButtonState extraSkill1;
        public InputBankTest.ButtonState extraSkill2;
        public InputBankTest.ButtonState extraSkill3;
    }
}
