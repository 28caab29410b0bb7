/*
 * Tests for the mod's voice lines. "ok" should play when a final-boss body spawns, once per body
 * name on a stage, and when Saitama's own blow kills a boss in one hit. "checkmate" should play
 * once per stage when a final boss dies. The Voice helper spawns bodies, kills bodies without
 * crediting anyone, and steps the host loop once after each, so the mod reacts before the count is
 * read. Plays counts matching clips in HostLoop.SoundsPlayed by name.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace SaitamaMod.Tests
{
    /// <summary>Job 23: "Ok" when a final boss appears, "checkmate" when one is defeated.</summary>
    public class FinalBossVoiceTests
    {
        [Fact]
        public void Saitama_says_Ok_when_a_final_boss_appears_and_checkmate_when_it_is_defeated()
        {
            Session.StartRun();
            Voice.Spawn("BrotherBody");
            Assert.Equal(1, Voice.Plays("ok"));

            // Spawning BrotherHurtBody is expected to add no second "ok", although its name
            // differs from BrotherBody.
            Voice.Kill(Voice.Spawn("BrotherHurtBody"));
            Assert.Equal(1, Voice.Plays("checkmate"));
            Assert.Equal(1, Voice.Plays("ok"));
        }

        [Fact]
        public void Ok_plays_once_per_name_and_checkmate_once_per_stage_and_other_bodies_say_nothing()
        {
            Session.StartRun();
            Voice.Spawn("BrotherBody");
            Voice.Spawn("BrotherBody");
            Voice.Kill(Voice.Spawn("GolemBody"));
            // Two BrotherBody spawns give a single "ok", and a killed GolemBody adds neither line.
            Assert.Equal((1, 0), (Voice.Plays("ok"), Voice.Plays("checkmate")));
            Voice.Kill(Voice.Spawn("VoidRaidCrabBody"));
            Voice.Kill(Voice.Spawn("BrotherHurtBody"));
            // VoidRaidCrabBody's spawn adds the second "ok" and its death the first "checkmate".
            // The BrotherHurtBody death on the same stage then adds no second "checkmate".
            Assert.Equal((2, 1), (Voice.Plays("ok"), Voice.Plays("checkmate")));

            GameHost.BeginStage("moon2");
            // One tick lets the new stage start be handled before the next spawn.
            HostLoop.Step();
            Voice.Spawn("BrotherBody");
            Voice.Kill(Voice.Spawn("BrotherHurtBody"));
            // Both lines play again on the new stage, so the per-name and per-stage memory must be
            // reset when a stage begins.
            Assert.Equal((3, 2), (Voice.Plays("ok"), Voice.Plays("checkmate")));
        }
    }

    /// <summary>Job 24: "Ok" when Saitama kills a boss with one hit.</summary>
    public class OneHitBossTests
    {
        [Fact]
        public void Saitama_says_Ok_when_his_punch_kills_a_boss_in_one_hit()
        {
            CharacterBody saitama = Session.StartRun();
            // 1000 Limiter stacks make the first punch strong enough to kill the Vagrant 3 m
            // ahead.
            saitama.GetComponent<SaitamaLimiterController>().AddLimiter(1000);
            CharacterBody boss = Voice.Spawn("VagrantBody", saitama.footPosition + Vector3.forward * 3f);

            saitama.inputBank.aimDirection = Vector3.forward;
            Session.Tap(ref saitama.inputBank.skill1);
            HostLoop.Run(1f);
            Assert.False(boss.healthComponent.alive);
            Assert.Equal(1, Voice.Plays("ok"));
        }

        [Theory]
        [InlineData(0.5f, 0.99f, true, false, true)]  // a hit of 99 % of its full health
        [InlineData(0.92f, 0.92f, true, false, true)] // it had 90 % or more before
        [InlineData(0.85f, 0.85f, true, false, false)] // neither
        [InlineData(1f, 1f, false, true, true)]       // a champion counts as a boss
        [InlineData(1f, 1f, false, false, false)]     // not a boss
        public void A_kill_is_one_hit_by_the_blow_or_the_health_before_it_and_only_bosses_count(
            float before, float hit, bool isBoss, bool isChampion, bool ok)
        {
            CharacterBody saitama = Session.StartRun();
            CharacterBody victim = Voice.Spawn("ImpBody", new Vector3(20f, 0f, 0f));
            victim.isBoss = isBoss;
            victim.isChampion = isChampion;
            // The fractions in the data rows are taken of this full value.
            float full = victim.healthComponent.fullCombinedHealth;
            // A hit with no attacker first brings the victim down to the `before` fraction. For
            // example, before = 0.92 deals 8 % of full health. At 1 the hit is skipped.
            if (before < 1f) victim.healthComponent.TakeDamage(new DamageInfo { damage = full * (1f - before), position = victim.corePosition });

            // The killing blow is credited to Saitama and is `hit` of full health. Row two deals
            // 92 %, which is exactly what is left, so it kills. Row one deals 99 %, which is more
            // than the 50 % left.
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = saitama.gameObject, damage = full * hit, position = victim.corePosition });
            Assert.False(victim.healthComponent.alive);
            // One tick lets the mod react to the death before the count is read.
            HostLoop.Step();
            Assert.Equal(ok ? 1 : 0, Voice.Plays("ok"));
        }
    }

    /// <summary>
    /// Test-local helpers. Each action is followed by one host tick.
    /// </summary>
    file static class Voice
    {
        public static CharacterBody Spawn(string bodyName, Vector3? at = null)
        {
            // Without a position, the body spawns 30 m ahead along z.
            CharacterBody body = GameHost.SpawnMonster(bodyName, at ?? new Vector3(0f, 0f, 30f)).GetBody();
            HostLoop.Step();
            return body;
        }

        public static void Kill(CharacterBody body)
        {
            // The damage has no attacker, so this death is never Saitama's one-hit kill and cannot
            // add an "ok".
            body.healthComponent.TakeDamage(new DamageInfo { damage = 1e9f, position = body.corePosition });
            HostLoop.Step();
        }

        /// <summary>How many times a sound of the mod (sounds/name.wav) has played.</summary>
        public static int Plays(string name) => HostLoop.SoundsPlayed.Count(p => p.clip && p.clip.name == name);
    }
}
