/*
 * Loads the plug-in through the test session and checks what a player would meet of the new
 * survivor: its catalog entry and body prefab, base stats, English text, the four skill slots and
 * passive, the three extra slots, and two defaults written to the config file.
 */
using System.IO;
using System.Linq;
using ExtraSkillSlots;
using RoR2;
using Xunit;

namespace SaitamaMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void The_loaded_plugin_registers_the_Saitama_survivor_and_writes_its_settings()
        {
            Session.Load();

            // Single fails if the survivor is missing or registered more than once under this
            // name.
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.Single(s => s.cachedName == "SaitamaBody");
            CharacterBody body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Same(survivor.bodyPrefab, BodyCatalog.FindBodyPrefab("SaitamaBody"));
            // Compared as one tuple, so a failure shows all three base stats together.
            Assert.Equal((110f, 12f, 6f), (body.baseMaxHealth, body.baseDamage, body.baseMoveSpeed));
            Language en = Language.currentLanguage;
            Assert.Equal("Saitama", en.GetString(body.baseNameToken));
            Assert.Equal("Hero for Fun", en.GetString(body.subtitleNameToken));
            Assert.Equal("A bald hero who grows stronger with every workout.", en.GetString(survivor.descriptionToken));
            Assert.StartsWith("..and so he went off", en.GetString(survivor.outroFlavorToken));
            Assert.NotNull(survivor.displayPrefab);

            SkillLocator skills = survivor.bodyPrefab.GetComponent<SkillLocator>();
            Assert.Equal(new[] { "Punch", "Consecutive Punches", "Leap", "Serious Punch" },
                new[] { skills.primary, skills.secondary, skills.utility, skills.special }
                    .Select(s => en.GetString(s.skillDef.skillNameToken)));
            Assert.True(skills.passiveSkill.enabled);
            Assert.Equal("Limiter", en.GetString(skills.passiveSkill.skillNameToken));
            ExtraSkillLocator extra = survivor.bodyPrefab.GetComponent<ExtraSkillLocator>();
            // The extra slots are matched by internal skill name, not by display text.
            Assert.Equal(new[] { "SaitamaPushUps", "SaitamaSquats", "SaitamaPress" },
                new[] { extra.extraFirst, extra.extraSecond, extra.extraThird }.Select(s => s.skillDef.skillName));

            // Settings are checked only as text, so these lines depend on the exact "key = value"
            // spacing the file is written with.
            string config = File.ReadAllText(Session.ConfigPath);
            Assert.Contains("PointsPerLimiter = 100", config);
            Assert.Contains("MetersPerJoggingPoint = 3.5", config);
        }
    }
}
