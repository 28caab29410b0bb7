/*
 * Drives each of the Saitama body's skills in a simulated run and checks hit timing, damage,
 * knockback, cooldowns, effects and Limiter stacks. Play, a helper local to this file, starts runs
 * with crit chance at zero so damage comes out exact, spawns monsters at offsets from his feet,
 * holds a button until the skill's entity state runs, and steps time until a condition holds.
 * Times are measured from the fixed time a state was first seen. AtTick compares them with a
 * tolerance of one step early, because a state's clock counts the step it begins on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using ExtraSkillSlots;
using RoR2;
using UnityEngine;
using Xunit;

namespace SaitamaMod.Tests
{
    /// <summary>Job 13: the primary skill, Punch.</summary>
    public class PunchTests
    {
        [Fact]
        public void Punch_blasts_the_enemy_ahead_at_30_percent_of_the_swing_with_a_voice_line_and_effects()
        {
            CharacterBody saitama = Play.Saitama();
            // Attack speed 2 halves the swing: at 30 percent of a 0.55 s swing the hit is expected
            // 0.0825 s after the state starts.
            saitama.baseAttackSpeed = 2f;
            saitama.RecalculateStats();
            CharacterBody ahead = Play.Enemy("GolemBody", saitama, Vector3.forward * 3f);
            // A second golem 2.5 m behind must stay untouched, so the hit only reaches forward.
            CharacterBody behind = Play.Enemy("GolemBody", saitama, Vector3.back * 2.5f);
            // The log is cleared so that only this punch's sounds are checked.
            HostLoop.SoundsPlayed.Clear();

            float start = Play.Press<SaitamaPunchState>(saitama, ref saitama.inputBank.skill1);
            float hit = Play.TimeWhen(() => ahead.healthComponent.health < ahead.maxHealth);

            Play.AtTick(0.55f * 0.3f / 2f, hit - start);
            // With crit off the loss equals exactly one times Saitama's damage, and the enemy is
            // pushed along +z, away from him.
            Assert.Equal(saitama.damage, ahead.maxHealth - ahead.healthComponent.health, 3);
            Assert.True(ahead.characterMotor.velocity.z > 0f);
            Assert.Equal(behind.maxHealth, behind.healthComponent.health);
            Assert.Equal(saitama.maxHealth, saitama.healthComponent.health);
            Assert.Contains(HostLoop.SoundsPlayed, p => p.clip.name.StartsWith("punchva"));
            Assert.Contains(HostLoop.SoundsPlayed, p => p.clip.name == "punch");
            // The streak particles must be emitting and a shake emitter must exist after the hit.
            Assert.True(Play.All("SaitamaStreaks")[0].GetComponent<ParticleSystem>().particleCount > 0);
            Assert.NotEmpty(Play.All("ShakeEmitter"));
        }

        [Fact]
        public void Punch_voice_line_is_never_the_same_twice_in_a_row()
        {
            CharacterBody saitama = Play.Saitama();
            HostLoop.SoundsPlayed.Clear();
            // Twenty punches 0.6 s apart must each play exactly one voice line.
            for (int i = 0; i < 20; i++)
            {
                Play.Press<SaitamaPunchState>(saitama, ref saitama.inputBank.skill1);
                HostLoop.Run(0.6f);
            }
            string[] lines = HostLoop.SoundsPlayed.Select(p => p.clip.name).Where(n => n.StartsWith("punchva")).ToArray();

            Assert.Equal(20, lines.Length);
            Assert.All(lines, n => Assert.Matches("^punchva[1-6]$", n));
            // Skip(1).Zip pairs each line with the one before it, so no two neighbouring lines may
            // match.
            Assert.All(lines.Skip(1).Zip(lines), pair => Assert.NotEqual(pair.First, pair.Second));
            // More than two distinct lines rule out a plain alternation between two clips.
            Assert.True(lines.Distinct().Count() > 2);
        }
    }

    /// <summary>Job 14: the secondary skill, Consecutive Punches.</summary>
    public class ConsecutivePunchesTests
    {
        [Fact]
        public void Consecutive_punches_strike_ten_times_the_last_one_harder_then_recharge_in_six_seconds()
        {
            CharacterBody saitama = Play.Saitama();
            CharacterBody enemy = Play.Enemy("GolemBody", saitama, Vector3.forward * 3f);
            GenericSkill slot = saitama.skillLocator.secondary;

            float start = Play.Press<PunchBarrageState>(saitama, ref saitama.inputBank.skill2);
            var hits = new List<(float time, float loss, float push)>();
            // before carries the previous step's health, so every drop over two seconds is logged
            // as one hit with its time, its loss and the enemy's speed after it.
            for (float before = enemy.maxHealth, now; Time.fixedTime < start + 2f; before = now)
            {
                HostLoop.Step();
                now = enemy.healthComponent.health;
                if (now < before) hits.Add((Time.fixedTime - start, before - now, enemy.characterMotor.velocity.magnitude));
            }

            Assert.Equal(10, hits.Count);
            // The first nine hits take 1.5 times the damage, the tenth 4 times, and only the tenth
            // launches the enemy (above 100 against below 20).
            Assert.All(hits.Take(9), h => Assert.Equal(1.5f * saitama.damage, h.loss, 3));
            Assert.Equal(4f * saitama.damage, hits[9].loss, 3);
            Assert.True(hits[9].push > 100f && hits[8].push < 20f);
            // Hit i lands at 0.12 × (i + 1) s: the first at 0.12 s, the tenth at 1.2 s.
            for (int i = 0; i < 10; i++) Play.AtTick(0.12f * (i + 1), hits[i].time);

            Assert.Equal(0, slot.stock);
            // The charge is still empty 5.9 s after the start and back by 6.1 s, which bounds the
            // six-second recharge from both sides.
            HostLoop.Run(start + 5.9f - Time.fixedTime);
            Assert.Equal(0, slot.stock);
            HostLoop.Run(0.2f);
            Assert.Equal(1, slot.stock);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Consecutive_punches_in_the_air_cap_the_fall_only_while_an_enemy_is_near_the_lane(bool enemyBelow)
        {
            CharacterBody saitama = Play.Saitama();
            // A zero offset puts the golem at his feet. He is then lifted to 6 m and aims straight
            // down, so the enemy lies in his lane.
            if (enemyBelow) Play.Enemy("GolemBody", saitama, Vector3.zero);
            saitama.characterMotor.Motor.SetPosition(new Vector3(0f, 6f, 0f));
            saitama.inputBank.aimDirection = Vector3.down;

            Session.Tap(ref saitama.inputBank.skill2);
            HostLoop.Run(0.8f);

            Assert.False(saitama.characterMotor.isGrounded);
            // The state caps the fall, then the motor adds one step of gravity.
            if (enemyBelow) Assert.InRange(saitama.characterMotor.velocity.y, -1.5f + Physics.gravity.y * Time.fixedDeltaTime - 1e-3f, 0f);
            else Assert.True(saitama.characterMotor.velocity.y < -5f);
        }
    }

    /// <summary>Job 15: the special skill, Serious Punch.</summary>
    public class SeriousPunchTests
    {
        [Fact]
        public void Serious_punch_winds_up_under_a_telegraph_then_hits_and_stuns_every_enemy_in_its_cone()
        {
            CharacterBody saitama = Play.Saitama();
            CharacterBody far = Play.Enemy("GolemBody", saitama, Vector3.forward * 30f);
            CharacterBody close = Play.Enemy("ImpBody", saitama, Vector3.right * 3f);
            CharacterBody beyond = Play.Enemy("GolemBody", saitama, Vector3.forward * 45f);
            // Expected outcome by placement: far (30 m ahead) and close (3 m to the side) are
            // struck, while beyond (45 m), aside (18 degrees off at 20 m) and behind are spared.
            CharacterBody aside = Play.Enemy("ImpBody", saitama, Quaternion.Euler(0f, 18f, 0f) * Vector3.forward * 20f);
            CharacterBody behind = Play.Enemy("ImpBody", saitama, Vector3.back * 3f);
            float damage = saitama.damage;

            float start = Play.Press<SeriousPunchState>(saitama, ref saitama.inputBank.skill4);
            // At 0.9 s the wind-up still shows its telegraph and no damage has landed; the hit is
            // expected at 1 s, and the telegraph is gone once the hit has landed.
            HostLoop.Run(start + 0.9f - Time.fixedTime);
            Assert.NotNull(Play.Find<SaitamaTelegraph>());
            Assert.Equal(far.maxHealth, far.healthComponent.health);
            float hit = Play.TimeWhen(() => far.healthComponent.health < far.maxHealth);

            Play.AtTick(1f, hit - start);
            Assert.Null(Play.Find<SaitamaTelegraph>());
            foreach (CharacterBody struck in new[] { far, close })
            {
                // Each struck enemy loses 8 times the damage and is put into StunState.
                Assert.Equal(8f * damage, struck.maxHealth - struck.healthComponent.health, 3);
                Assert.True(Play.Runs<StunState>(struck));
            }
            foreach (CharacterBody spared in new[] { beyond, aside, behind })
                Assert.Equal(spared.maxHealth, spared.healthComponent.health);
            // Landing the blow grants Saitama one Limiter stack.
            Assert.Equal(1, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
        }

        [Fact]
        public void Serious_punch_grows_wider_farther_and_harder_with_Limiter_stacks_up_to_the_angle_cap()
        {
            CharacterBody saitama = Play.Saitama();
            saitama.GetComponent<SaitamaLimiterController>().AddLimiter(100);
            // One step lets the added stacks reach his stats before the enemies are placed and his
            // damage is read.
            HostLoop.Step();
            CharacterBody wide = Play.Enemy("GolemBody", saitama, Quaternion.Euler(0f, 20f, 0f) * Vector3.forward * 30f);
            CharacterBody far = Play.Enemy("GolemBody", saitama, Vector3.forward * 85f);
            // At 95 m this golem lies past the 90 m reach that 100 stacks give.
            CharacterBody tooFar = Play.Enemy("GolemBody", saitama, Vector3.forward * 95f);
            float damage = saitama.damage;

            Play.Press<SeriousPunchState>(saitama, ref saitama.inputBank.skill4);
            HostLoop.Run(1.2f);

            // 100 stacks: 24 + 30 = 54 degrees, 40 + 50 = 90 m, 8 + 5 = 13 times the damage.
            Assert.Equal(13f * damage, wide.maxHealth - wide.healthComponent.health, 1);
            Assert.Equal(13f * damage, far.maxHealth - far.healthComponent.health, 1);
            Assert.Equal(tooFar.maxHealth, tooFar.healthComponent.health);
            // 1000 stacks would give 24 + 300 = 324 degrees at 0.3 degrees per stack, so the cone
            // is capped at 150.
            Assert.Equal(150f, SaitamaSkillSystem.SeriousConeAngle(1000));
        }

        [Fact]
        public void Serious_punch_destroys_enemy_projectiles_and_flings_loose_props_but_not_interactables()
        {
            CharacterBody saitama = Play.Saitama();
            // Only the monster shot straight ahead is destroyed; the player's own shot and the
            // shot 20 m to the side survive. Unity's bool conversion of a destroyed object is
            // false.
            GameObject enemyShot = Play.Projectile(TeamIndex.Monster, new Vector3(0f, 1f, 20f));
            GameObject ownShot = Play.Projectile(TeamIndex.Player, new Vector3(0f, 1f, 20f));
            GameObject shotAside = Play.Projectile(TeamIndex.Monster, new Vector3(20f, 1f, 20f));
            Rigidbody crate = Play.Thing("Crate", new Vector3(0f, 0.5f, 10f)).AddComponent<Rigidbody>();
            crate.useGravity = false; // at rest: the stand-in's rigid bodies do not land on the ground
            GameObject pickup = Play.Thing("Pickup", new Vector3(2f, 0.5f, 12f));
            pickup.AddComponent<GenericPickupController>();

            Play.SeriousPunch(saitama);

            Assert.False(enemyShot);
            Assert.True(ownShot && shotAside);
            // The loose crate is flung forward faster than 20 m/s and upward, but by default a
            // pickup gains no rigid body.
            Assert.True(crate.velocity.z > 20f && crate.velocity.y > 0f);
            Assert.Null(pickup.GetComponent<Rigidbody>());
        }

        [Fact]
        public void Serious_punch_flings_interactables_with_PushInteractablesV2_but_never_the_teleporter()
        {
            Session.Load();
            string config = Session.ConfigPath;
            // With PushInteractablesV2 on, the pickup gets a non-kinematic rigid body moving
            // forward, while the teleporter never gets one.
            Session.SetConfig(config, "PhysicsPush", "PushInteractablesV2", "true");
            CharacterBody saitama = Play.Saitama(config);
            GameObject pickup = Play.Thing("Pickup", new Vector3(2f, 0.5f, 12f));
            pickup.AddComponent<GenericPickupController>();
            GameObject teleporter = Play.Thing("Teleporter", new Vector3(-2f, 0.5f, 12f));
            teleporter.AddComponent<TeleporterInteraction>();

            Play.SeriousPunch(saitama);

            Rigidbody flung = pickup.GetComponent<Rigidbody>();
            Assert.True(flung && !flung.isKinematic && flung.velocity.z > 20f);
            Assert.Null(teleporter.GetComponent<Rigidbody>());
        }

        [Fact]
        public void Serious_punch_stops_time_for_the_hit_stop_under_its_impact_frame_and_effects()
        {
            CharacterBody saitama = Play.Saitama();

            Play.SeriousPunch(saitama);

            // Right after the blow, time is stopped and the impact frame, its drawn texture, dust
            // lines, head flash and ground scar all exist.
            Assert.Equal(0f, Time.timeScale);
            Assert.NotNull(Play.Find<ImpactFrameOverlay>());
            Assert.Contains(HostLoop.GuiDrawn, d => d.texture != null);
            Assert.NotNull(Play.Find<DustLines>());
            Assert.NotNull(Play.Find<HeadFlash>());
            Assert.NotNull(Play.Find<GroundScar>());
            // The blow spawns nine explosion effects and one burrow effect placed at ground height
            // 0 with a particle system.
            Assert.Equal(9, Play.All("OmniExplosionVFX(Clone)").Length);
            GameObject ground = Assert.Single(Play.All("BeetleQueenBurrow(Clone)"));
            Assert.Equal(0f, ground.transform.position.y, 2);
            Assert.NotNull(ground.GetComponent<ParticleSystem>());

            // Time stays stopped after 0.45 s and runs again by 0.55 s, which bounds the hit stop.
            HostLoop.Run(0.45f);
            Assert.Equal(0f, Time.timeScale);
            HostLoop.Run(0.1f);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void Serious_punch_in_the_air_slows_the_fall_to_AirFallSpeed()
        {
            CharacterBody saitama = Play.Saitama();
            saitama.characterMotor.Motor.SetPosition(new Vector3(0f, 30f, 0f));

            Play.Press<SeriousPunchState>(saitama, ref saitama.inputBank.skill4);
            // 0.9 s into the wind-up at 30 m up he is still airborne, and his fall is held to 4
            // m/s plus one step of gravity.
            HostLoop.Run(0.9f);

            Assert.False(saitama.characterMotor.isGrounded);
            Assert.InRange(saitama.characterMotor.velocity.y, -4f + Physics.gravity.y * Time.fixedDeltaTime - 1e-3f, 0f);
        }
    }

    /// <summary>Job 16: the utility skill, Power Leap, and Rebound while leaping.</summary>
    public class PowerLeapTests
    {
        [Fact]
        public void Power_leap_crouches_dashes_where_aimed_rams_each_enemy_once_and_recharges_after_landing()
        {
            CharacterBody saitama = Play.Saitama();
            CharacterBody enemy = Play.Enemy("GolemBody", saitama, Vector3.forward * 8f);
            GenericSkill utility = saitama.skillLocator.utility;
            var leap = utility.skillDef;
            saitama.inputBank.moveVector = Vector3.forward;
            // Half a second of walking gives him speed before he stops and leaps.
            HostLoop.Run(0.5f);

            // Stops walking and leaps at once: the crouch holds him where he stopped.
            saitama.inputBank.moveVector = Vector3.zero;
            float start = Play.Press<SaitamaLeapState>(saitama, ref saitama.inputBank.skill3);
            Vector3 from = saitama.transform.position;
            HostLoop.Run(start + 0.2f - Time.fixedTime);
            // For 0.2 s of crouch his position is unchanged and the Jogging buff has not been
            // granted yet.
            Assert.Equal(from, saitama.transform.position);
            Assert.Equal(0, saitama.GetBuffCount(LimiterSystem.JoggingBuff));
            Play.TimeWhen(() => saitama.transform.position != from);
            // When the dash begins he gains 20 Jogging stacks, and while airborne the utility slot
            // holds Rebound.
            Assert.Equal(20, saitama.GetBuffCount(LimiterSystem.JoggingBuff));
            Assert.Same(LeapSystem.ReboundSkill, utility.skillDef);
            float landed = Play.TimeWhen(() => Play.Runs<GenericCharacterMain>(saitama));

            Vector3 travel = saitama.transform.position - from;
            // He lands between 20 and 30 m ahead with no sideways drift, and the golem in his path
            // takes 2.5 times the damage once.
            Assert.InRange(travel.z, 20f, 30f);
            Assert.Equal(0f, travel.x, 3);
            Assert.True(saitama.characterMotor.isGrounded);
            Assert.Equal(2.5f * saitama.damage, enemy.maxHealth - enemy.healthComponent.health, 3);
            Assert.Same(leap, utility.skillDef);
            Assert.Equal(0, utility.stock);
            // The recharge counts from the landing: the slot is still empty 7.9 s after landing
            // and full by 8.1 s.
            HostLoop.Run(landed + 7.9f - Time.fixedTime);
            Assert.Equal(0, utility.stock);
            HostLoop.Run(0.2f);
            Assert.Equal(1, utility.stock);
        }

        [Fact]
        public void Power_leap_goes_farther_and_rams_harder_with_Limiter_stacks()
        {
            CharacterBody saitama = Play.Saitama();
            // The stacks are added before the enemy is placed and the damage is read, so both the
            // range and the ram use the 100-stack values.
            saitama.GetComponent<SaitamaLimiterController>().AddLimiter(100);
            CharacterBody enemy = Play.Enemy("GolemBody", saitama, Vector3.forward * 8f);
            float damage = saitama.damage;
            Vector3 from = saitama.transform.position;

            Play.Press<SaitamaLeapState>(saitama, ref saitama.inputBank.skill3);
            Play.TimeWhen(() => Play.Runs<GenericCharacterMain>(saitama));

            // 100 stacks: 20 + 15 = 35 m, 2.5 + 1.5 = 4 times the damage.
            Assert.InRange(saitama.transform.position.z - from.z, 35f, 50f);
            Assert.Equal(4f * damage, enemy.maxHealth - enemy.healthComponent.health, 2);
        }

        [Fact]
        public void Rebound_kicks_off_near_surfaces_toward_the_aim_a_second_apart_three_times_while_other_skills_work()
        {
            CharacterBody saitama = Play.Saitama();
            InputBankTest input = saitama.inputBank;
            CharacterMotor motor = saitama.characterMotor;
            // Aims to either side, slightly upward, for the kicks.
            Vector3 right = new Vector3(1f, 0.2f, 0f), left = new Vector3(-1f, 0.2f, 0f);
            // Kick taps the utility button for 0.05 s, waits 0.05 s, then checks the Jogging count
            // and the sideways velocity.
            void Kick(Vector3 aim, int joggingAfter, Func<float, bool> sideways)
            {
                input.aimDirection = aim;
                input.skill3.PushState(true);
                HostLoop.Run(0.05f);
                input.skill3.PushState(false);
                HostLoop.Run(0.05f);
                Assert.Equal(joggingAfter, saitama.GetBuffCount(LimiterSystem.JoggingBuff));
                Assert.True(sideways(motor.velocity.x));
            }
            // Waits until he is falling and below 4 m, near the ground.
            void FallTo4m() => Play.TimeWhen(() => motor.velocity.y < 0f && saitama.transform.position.y < 4f);

            input.aimDirection = Vector3.up;
            Play.Press<SaitamaLeapState>(saitama, ref input.skill3);
            // Above 12 m after an upward leap there is no surface within 9 m, so the kick does
            // nothing and Jogging stays at 20.
            Play.TimeWhen(() => saitama.transform.position.y > 12f);
            Kick(right, 20, vx => vx == 0f); // nothing within 9 m
            // A punch in mid-leap must still start, since other skills keep working during the
            // leap.
            Play.Press<SaitamaPunchState>(saitama, ref input.skill1);
            FallTo4m();
            // The first rebound kicks him right and adds 5 Jogging; a second press within the
            // second is refused, so Jogging stays at 25 and he keeps moving right.
            Kick(right, 25, vx => vx > 10f);
            float kickSpeed = motor.velocity.magnitude;
            Kick(left, 25, vx => vx > 0f); // within the second
            HostLoop.Run(1f);
            // After a second each, the second and third rebounds add 5 each, to 30 and 35.
            Kick(left, 30, vx => vx < -10f);
            HostLoop.Run(1f);
            Kick(right, 35, vx => vx > 10f);
            Assert.Equal(kickSpeed, motor.velocity.magnitude, 2); // every rebound at the same share of the first dash
            FallTo4m();
            // He is still in the leap, and a fourth press does nothing because the three rebounds
            // are spent.
            Assert.True(Play.Runs<SaitamaLeapState>(saitama));
            Kick(left, 35, vx => vx > -1f); // none left
        }

        [Fact]
        public void Saitama_takes_no_fall_damage()
        {
            CharacterBody saitama = Play.Saitama();
            saitama.characterMotor.Motor.SetPosition(new Vector3(0f, 150f, 0f));

            // Waits for him to leave the ground, then to land, before checking that his health is
            // still full after a 150 m drop.
            Play.TimeWhen(() => !saitama.characterMotor.isGrounded);
            Play.TimeWhen(() => saitama.characterMotor.isGrounded);

            Assert.Equal(saitama.maxHealth, saitama.healthComponent.health);
        }
    }

    /// <summary>Job 17: the three exercises in ExtraSkillSlots' extra slots.</summary>
    public class ExerciseTests
    {
        [Fact]
        public void Each_exercise_holds_Saitama_still_and_unarmed_two_seconds_then_gives_a_Limiter_and_its_bonus()
        {
            CharacterBody saitama = Play.Saitama();
            ExtraInputBankTest extra = saitama.GetComponent<ExtraInputBankTest>();

            // Each of the three slots runs its exercise once, which gives three Limiter stacks and
            // one of each bonus buff.
            Play.Exercise(saitama, ref extra.extraSkill1);
            Play.Exercise(saitama, ref extra.extraSkill2);
            Play.Exercise(saitama, ref extra.extraSkill3);

            Assert.Equal(3, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
            Assert.Equal(1, saitama.GetBuffCount(ExerciseSystem.PushupsBuff));
            Assert.Equal(1, saitama.GetBuffCount(ExerciseSystem.SquatsBuff));
            Assert.Equal(1, saitama.GetBuffCount(ExerciseSystem.PressBuff));
            // Against the same body with the same Limiter and no exercise bonus.
            float damage = saitama.damage, jump = saitama.jumpPower, regen = saitama.regen;
            foreach (BuffDef bonus in new[] { ExerciseSystem.PushupsBuff, ExerciseSystem.SquatsBuff, ExerciseSystem.PressBuff })
                saitama.RemoveBuff(bonus);
            Assert.Equal(saitama.damage * (1f + 0.05f / LimiterSystem.DamageMultiplierAt(3)), damage, 3);
            Assert.Equal(0.04f * saitama.baseJumpPower, jump - saitama.jumpPower, 3);
            Assert.Equal(Mathf.Pow(LimiterSystem.RegenPerStack.Value, 3), regen - saitama.regen, 3);
        }

        [Fact]
        public void Exercise_bonus_stacks_up_to_BonusMaxStacks_and_ends_BonusSeconds_later()
        {
            Session.Load();
            string config = Session.ConfigPath;
            // A zero cooldown lets push-ups repeat at once, and BonusMaxStacks 2 caps the bonus.
            Session.SetConfig(config, "Exercises", "Cooldown", "0");
            Session.SetConfig(config, "Exercises", "BonusMaxStacks", "2");
            CharacterBody saitama = Play.Saitama(config);
            ExtraInputBankTest extra = saitama.GetComponent<ExtraInputBankTest>();

            for (int i = 0; i < 3; i++) Play.Exercise(saitama, ref extra.extraSkill1);
            Assert.Equal(3, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
            // Three exercises give three Limiter stacks but only two bonus stacks.
            Assert.Equal(2, saitama.GetBuffCount(ExerciseSystem.PushupsBuff));

            // The bonus lasts past 27 s and is gone by 31 s after the last exercise.
            HostLoop.Run(27f);
            Assert.Equal(2, saitama.GetBuffCount(ExerciseSystem.PushupsBuff));
            HostLoop.Run(4f);
            Assert.Equal(0, saitama.GetBuffCount(ExerciseSystem.PushupsBuff));
        }
    }

    /// <summary>Job 18: the passive, Limiter.</summary>
    public class PassiveTests
    {
        [Fact]
        public void The_loadout_shows_the_passive_Limiter_with_its_name_description_and_icon()
        {
            Session.Load();
            // Reads the passive from the catalog's body prefab, which is what the loadout screen
            // shows.
            SkillLocator.PassiveSkill passive = BodyCatalog.FindBodyPrefab("SaitamaBody").GetComponent<SkillLocator>().passiveSkill;

            Assert.True(passive.enabled);
            Assert.Equal("Limiter", Language.currentLanguage.GetString(passive.skillNameToken));
            Assert.StartsWith("Saitama gains Limiter stacks and becomes permanently stronger.", Language.currentLanguage.GetString(passive.skillDescriptionToken));
            Assert.NotNull(passive.icon);
            // The icon must be a real texture, not Unity's plain white one.
            Assert.NotSame(Texture2D.whiteTexture, passive.icon.texture);
        }
    }

    /// <summary>Shared steps: Saitama (who never crits, so damage is exact), enemies, presses, states, time.</summary>
    file static class Play
    {
        public static CharacterBody Saitama(string config = null)
        {
            CharacterBody saitama = Session.StartRun(config);
            // With crit chance at zero, every hit deals exactly its multiple of damage.
            saitama.baseCrit = 0f;
            saitama.RecalculateStats();
            saitama.inputBank.aimDirection = Vector3.forward;
            return saitama;
        }

        /// <summary>A monster standing at an offset from Saitama's feet.</summary>
        public static CharacterBody Enemy(string bodyName, CharacterBody saitama, Vector3 offset)
        {
            // One step lets the spawned monster finish setting up before the test uses it.
            CharacterBody enemy = GameHost.SpawnMonster(bodyName, saitama.footPosition + offset).GetBody();
            HostLoop.Step();
            return enemy;
        }

        /// <summary>Presses the special and steps until the blow has landed (his Limiter grows).</summary>
        public static void SeriousPunch(CharacterBody saitama)
        {
            // GuiDrawn is cleared so that later checks see only this punch's overlay.
            HostLoop.GuiDrawn.Clear();
            Press<SeriousPunchState>(saitama, ref saitama.inputBank.skill4);
            // The first Limiter stack marks that the blow has landed, so this waits correctly only
            // when he starts with no stacks; one more step follows.
            TimeWhen(() => saitama.GetBuffCount(LimiterSystem.LimiterBuff) > 0);
            HostLoop.Step();
        }

        /// <summary>A networked projectile of a team.</summary>
        public static GameObject Projectile(TeamIndex team, Vector3 position)
        {
            // A bare networked object carrying a ProjectileController of the given team.
            var shot = new GameObject("Projectile", typeof(UnityEngine.Networking.NetworkIdentity));
            shot.transform.position = position;
            shot.AddComponent<RoR2.Projectile.ProjectileController>().teamFilter.teamIndex = team;
            return shot;
        }

        /// <summary>A 1 m box standing in the world.</summary>
        public static GameObject Thing(string name, Vector3 position)
        {
            var thing = new GameObject(name);
            thing.transform.position = position;
            // Unity's default BoxCollider is 1 m on each side.
            thing.AddComponent<BoxCollider>();
            return thing;
        }

        /// <summary>An exercise pressed while walking, then punching: two seconds still and locked, then +1 Limiter.</summary>
        public static void Exercise(CharacterBody saitama, ref InputBankTest.ButtonState button)
        {
            int limiter = saitama.GetBuffCount(LimiterSystem.LimiterBuff);
            // He walks and holds primary while the exercise runs, so the lock must stop both
            // movement and punching.
            saitama.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(0.3f);
            float start = Press<ExerciseState>(saitama, ref button);
            saitama.inputBank.skill1.PushState(true);
            HostLoop.Run(0.3f);
            Vector3 from = saitama.transform.position;
            // At 1.9 s he has not moved since 0.3 s into the exercise, is in ExerciseLockState,
            // and has gained no Limiter yet.
            HostLoop.Run(start + 1.9f - Time.fixedTime);
            Assert.Equal(from, saitama.transform.position);
            Assert.True(Play.Runs<ExerciseLockState>(saitama));
            Assert.Equal(limiter, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
            saitama.inputBank.moveVector = Vector3.zero;
            saitama.inputBank.skill1.PushState(false);
            float end = TimeWhen(() => Play.Runs<GenericCharacterMain>(saitama));
            // The exercise must end between one step early and three steps late of two seconds,
            // and then grant exactly one stack.
            Assert.InRange(end - start, 2f - Time.fixedDeltaTime, 2f + 3f * Time.fixedDeltaTime);
            Assert.Equal(limiter + 1, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
            HostLoop.Run(0.1f);
        }

        /// <summary>
        /// Checks every state machine on the body, so a skill running in a weapon machine still
        /// counts.
        /// </summary>
        public static bool Runs<T>(CharacterBody body) => body.GetComponents<EntityStateMachine>().Any(m => m.state is T);

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

        /// <summary>Holds a button until the skill's state T runs; returns the fixed time it began at.</summary>
        public static float Press<T>(CharacterBody body, ref InputBankTest.ButtonState button)
        {
            // The button is held until state T is seen, then released with one more step, so a
            // skill that refires on a held button does not start again.
            button.PushState(true);
            float at = TimeWhen(() => Runs<T>(body));
            button.PushState(false);
            HostLoop.Step();
            return at;
        }

        /// <summary>A state's clock counts the step it begins on: a moment lands up to one step early.</summary>
        public static void AtTick(float expected, float actual) => Assert.InRange(actual, expected - Time.fixedDeltaTime - 1e-3f, expected + 1e-3f);

        /// <summary>Steps until the condition holds (at most 10 s) and returns the fixed time then.</summary>
        public static float TimeWhen(Func<bool> condition)
        {
            // Stops at 600 steps; if the condition still fails, the assertion ends the test.
            for (int i = 0; i < 600 && !condition(); i++) HostLoop.Step();
            Assert.True(condition());
            return Time.fixedTime;
        }

        /// <summary>
        /// Matches active objects by exact name, so spawned effects must be looked up with their
        /// "(Clone)" suffix.
        /// </summary>
        public static GameObject[] All(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Where(g => g.name == name).ToArray();
    }
}
