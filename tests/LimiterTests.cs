/*
 * Tests for the Limiter. Jogging points come from running, jumps and kills, and each 100 points
 * become one Limiter stack. The tests also cover the stat bonuses those stacks give, the broken
 * state that grows stacks on its own from 5000, the F7 debug key, the gain sound, the growth HUD,
 * and saving through ProperSave. Both counts are read as buff counts on the body (LimiterBuff and
 * JoggingBuff), so every check goes through the body's state. Time passes only through
 * HostLoop.Step and HostLoop.Run, so each assertion follows explicit ticks. The file-local Kit
 * helpers start runs with config overrides, measure horizontal movement, make credited kills,
 * compare floats to 0.1 %, and add bodiless players for the save tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EntityStates;
using ProperSave;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SaitamaMod.Tests
{
    /// <summary>Jobs 4-6: running, jumps and kills give jogging points; 100 points give +1 Limiter.</summary>
    public class LimiterGrowthTests
    {
        [Fact]
        public void Running_on_the_ground_gives_a_point_every_3_5_m_and_100_points_a_Limiter_kept_over_a_respawn()
        {
            // 44 s of sprinting out and back over the 400 m ground; no mini-boss comes to push him.
            CharacterBody body = Kit.StartWith(("Threat", "MiniBosses", "false"));
            InputBankTest input = body.inputBank;
            float run = 0f;
            // Sprint stays held for both legs of the run.
            input.sprint.PushState(true);
            foreach (Vector3 direction in new[] { Vector3.forward, Vector3.back })
            {
                input.moveVector = direction;
                // Each leg is 22 × 60 ticks, and the horizontal distance of every tick is summed
                // as the reference.
                for (int i = 0; i < 22 * 60; i++) run += Kit.Moved(body, HostLoop.Step);
            }
            input.moveVector = Vector3.zero;
            // After the input is released, half a second lets the last stretch be counted.
            HostLoop.Run(0.5f);

            // Expected points at one per 3.5 m. For example, 420 m gives 120.
            int points = Mathf.FloorToInt(run / 3.5f);
            Assert.Equal(1, Kit.Limiter(body));
            // Exactly 100 points went into the one Limiter. The lower bound allows one point fewer
            // than the reference, so 120 points accept 19 or 20.
            Assert.InRange(Kit.Jogging(body), points - 101, points - 100);

            int jogging = Kit.Jogging(body);
            // A respawn gives a new body, but both counts must carry over to it unchanged.
            CharacterBody again = GameHost.Respawn(body.master);
            HostLoop.Run(0.1f);
            Assert.Equal((1, jogging), (Kit.Limiter(again), Kit.Jogging(again)));
        }

        [Fact]
        public void Being_pushed_moving_in_the_air_and_a_teleport_give_no_running_points()
        {
            CharacterBody body = Session.StartRun();
            InputBankTest input = body.inputBank;

            // Pushed along the ground without move input.
            body.characterMotor.velocity = new Vector3(0f, 0f, 30f);
            // Velocity alone carries him more than one step's distance, yet no point may come from
            // it.
            Assert.True(Kit.Moved(body, () => HostLoop.Run(1f)) > 3.5f);

            // Moving forward while falling from 20 m, input let go on landing.
            TeleportHelper.TeleportBody(body, body.footPosition + Vector3.up * 20f);
            // Move input is held while he falls from 20 m, so this distance is covered in the air
            // with input.
            input.moveVector = Vector3.forward;
            float inAir = Kit.Moved(body, () => HostLoop.Run(0.1f));
            while (!body.characterMotor.isGrounded) inAir += Kit.Moved(body, HostLoop.Step);
            input.moveVector = Vector3.zero;
            HostLoop.Run(0.5f);
            // He really moved more than 3.5 m in the air, so the zero at the end is meaningful.
            Assert.True(inAir > 3.5f);

            // Running, then put 50 m further in one tick: that tick counts 1.5 steps at most.
            input.moveVector = Vector3.forward;
            // A short run first, so the teleport lands in a tick where he is running.
            HostLoop.Run(0.1f);
            // Counted in full, this 50 m jump would alone be 50 / 3.5 = 14 points.
            TeleportHelper.TeleportBody(body, body.footPosition + Vector3.forward * 50f);
            HostLoop.Run(0.1f);

            // None of the three cases, pushing, air movement or the teleport, may leave a point.
            Assert.Equal(0, Kit.Jogging(body));
        }

        [Fact]
        public void A_jump_gives_two_points()
        {
            CharacterBody body = Session.StartRun();

            Session.Tap(ref body.inputBank.jump);
            HostLoop.Run(3.5f);

            // He must have landed, so the whole jump is over and no later point can come.
            Assert.True(body.characterMotor.isGrounded);
            Assert.Equal(2, Kit.Jogging(body));
        }

        [Fact]
        public void A_clients_jumps_reach_the_server_for_its_own_body_only_and_three_at_most_a_message()
        {
            CharacterBody body = Session.StartRun();
            NetworkConnection owner = NetworkHost.AddClient(), other = NetworkHost.AddClient();
            // The body is handed to the owner client, so its jumps arrive as client messages.
            NetworkServer.SpawnWithClientAuthority(body.gameObject, owner);

            using (NetworkHost.AsClient(owner))
            {
                Session.Tap(ref body.inputBank.jump);
                HostLoop.Run(3.5f);
            }
            // A jump made by the owning client reaches the server and counts the usual 2 points.
            Assert.Equal(2, Kit.Jogging(body));

            // A client that does not own the body gets no points for it.
            using (NetworkHost.AsClient(other)) SaitamaNet.SendJump(body, 1);
            Assert.Equal(2, Kit.Jogging(body));

            using (NetworkHost.AsClient(owner)) SaitamaNet.SendJump(body, 10);
            // 10 jumps in one message are cut to 3, so 2 + 3 × 2 = 8.
            Assert.Equal(2 + 3 * 2, Kit.Jogging(body));
        }

        [Fact]
        public void Killing_an_enemy_gives_five_points()
        {
            CharacterBody body = Session.StartRun();

            // Kit.Kill credits the kill to Saitama.
            Kit.Kill(GameHost.SpawnMonster("ImpBody", new Vector3(0f, 0f, 20f)), body);

            Assert.Equal(5, Kit.Jogging(body));
        }

        [Fact]
        public void A_kill_in_the_own_team_gives_nothing_and_a_mini_boss_its_levels_points_on_top()
        {
            CharacterBody body = Session.StartRun();

            // The Imp is on the player team, so its death is a kill in Saitama's own team.
            Kit.Kill(GameHost.SpawnMonster("ImpBody", new Vector3(0f, 0f, 20f), TeamIndex.Player), body);
            Assert.Equal(0, Kit.Jogging(body));

            CharacterMaster boss = GameHost.SpawnMonster("GolemBody", new Vector3(0f, 0f, 20f));
            // The threat tag with level 3 makes the Golem a mini-boss.
            boss.GetBody().gameObject.AddComponent<SaitamaThreatTag>().level = 3;
            Kit.Kill(boss, body);
            // 5 for the kill plus 120 for level 3 is 125 points. 100 of them become one Limiter
            // and 25 stay.
            Assert.Equal((1, 5 + 120 - 100), (Kit.Limiter(body), Kit.Jogging(body)));
        }
    }

    /// <summary>Job 7: the Limiter's stat bonuses through R2API's stat hook.</summary>
    public class LimiterStatTests
    {
        [Fact]
        public void Limiter_stacks_and_exercise_bonuses_raise_the_stats()
        {
            CharacterBody body = Session.StartRun();
            // Base regen and jump power are taken before any stacks, because their expected values
            // scale from them.
            float regen = body.regen, jump = body.jumpPower;

            Kit.Controller(body).AddLimiter(300);

            // For example, 1.008^300 ≈ 10.9, so damage ≈ 131.
            Kit.Near(12f * Mathf.Pow(1.008f, 300), body.damage);
            // 6 × (1 + 0.45) = 8.7, which is below the walking cap.
            Kit.Near(6f * (1f + 300 * 0.0015f), body.moveSpeed);
            // Attack speed follows 1 + n / (n + 300), the form checked at 4000 below. At 300 that
            // is 1 + 300 / 600 = 1.5.
            Kit.Near(1.5f, body.attackSpeed);
            // (110 + 1500) × 1.001^300 ≈ 1610 × 1.35 ≈ 2173.
            Kit.Near((110f + 300 * 5f) * Mathf.Pow(1.001f, 300), body.maxHealth);
            Kit.Near((regen + 300 * 0.5f) * Mathf.Pow(1.0008f, 300), body.regen);
            Kit.Near(jump * (1f + 300 * 0.0006f), body.jumpPower);

            body.AddBuff(ExerciseSystem.PushupsBuff);
            body.AddBuff(ExerciseSystem.SquatsBuff);
            body.AddBuff(ExerciseSystem.PressBuff);
            // The push-ups value is added to the damage factor 1.008^300 before base damage
            // multiplies it, not applied on top of the result.
            Kit.Near(12f * (Mathf.Pow(1.008f, 300) + ExerciseSystem.PushupsDamage.Value), body.damage);
            Kit.Near(jump * (1f + 300 * 0.0006f + ExerciseSystem.SquatsJump.Value), body.jumpPower);
            // The press value joins the flat regen before the power factor scales it.
            Kit.Near((regen + 300 * 0.5f + ExerciseSystem.PressRegen.Value) * Mathf.Pow(1.0008f, 300), body.regen);
        }

        [Fact]
        public void Walking_speed_stops_at_the_cap_attack_speed_saturates_and_health_and_regen_stay_finite()
        {
            CharacterBody body = Session.StartRun();

            Kit.Controller(body).AddLimiter(4000);
            // 6 × (1 + 6) = 42 would be over the cap, so walking speed stops at 40.
            Kit.Near(40f, body.moveSpeed);
            body.isSprinting = true;
            // Sprinting is not capped: 6 × 7 × 1.45 = 60.9.
            Kit.Near(6f * (1f + 4000 * 0.0015f) * 1.45f, body.moveSpeed);
            body.isSprinting = false;
            // 1 + 4000 / 4300 ≈ 1.93, which approaches but never reaches 2.
            Kit.Near(1f + 4000f / 4300f, body.attackSpeed);

            // A cap of 0 turns the limit off, so walking speed goes back to the uncapped 42 after
            // a recalculation.
            LimiterSystem.MaxMoveSpeed.Value = 0f;
            body.RecalculateStats();
            Kit.Near(6f * (1f + 4000 * 0.0015f), body.moveSpeed);

            // At 100000 stacks, 1.001^100000 ≈ e^100 alone passes the float maximum of about
            // 3.4e38, yet health and regen must stay finite.
            Kit.Controller(body).AddLimiter(96000);
            Assert.True(float.IsFinite(body.maxHealth) && float.IsFinite(body.regen));
        }
    }

    /// <summary>Job 8: the broken Limiter.</summary>
    public class BrokenLimiterTests
    {
        [Fact]
        public void From_5000_stacks_the_Limiter_breaks_grows_by_one_every_2_s_and_shakes_off_a_stun()
        {
            CharacterBody body = Session.StartRun();
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");

            Kit.Controller(body).AddLimiter(5000);
            // A 5 s stun is applied in the same tick that the Limiter breaks.
            body.GetComponent<SetStateOnHurt>().SetStun(5f);
            HostLoop.Run(0.1f);

            Assert.Equal(1, body.GetBuffCount(LimiterSystem.BrokenBuff));
            // The broken Limiter shakes the stun off within 0.1 s.
            Assert.IsNotType<StunState>(machine.state);
            HostLoop.Run(1.9f);
            // After 2.0 s in total there is still no growth; at 2.1 s the first +1 has come.
            Assert.Equal(5000, Kit.Limiter(body));
            HostLoop.Run(0.1f);
            Assert.Equal(5001, Kit.Limiter(body));
        }

        [Fact]
        public void Every_5000_stacks_above_the_start_the_growth_doubles_and_a_start_of_0_never_breaks()
        {
            CharacterBody body = Session.StartRun();
            // Below 10000 the interval is 2 s. Each further 5000 halves it, so 10000 gives 1 s and
            // 15000 gives 0.5 s. A huge count stops at 0.001 s.
            Assert.Equal(new[] { 2f, 2f, 1f, 0.5f, 0.001f },
                new[] { 0, 9999, 10000, 15000, 1000000000 }.Select(LimiterSystem.BrokenIntervalAt));

            // 1/128 s at 40000 stacks is shorter than a tick: the ticks catch up.
            Kit.Controller(body).AddLimiter(40000);
            HostLoop.Run(1f);
            // The range from 63 to 65 allows the catch-up to be off by one growth either way.
            Assert.InRange(Kit.Limiter(body), 40000 + 63, 40000 + 65);

            // A threshold of 0 means the Limiter never breaks, so the broken buff must go and no
            // growth may follow.
            LimiterSystem.BrokenThreshold.Value = 0;
            Kit.Controller(body).AddLimiter(1);
            // The count is read after the add, so only later growth would change it.
            int stacks = Kit.Limiter(body);
            HostLoop.Run(3f);
            Assert.Equal((stacks, 0), (Kit.Limiter(body), body.GetBuffCount(LimiterSystem.BrokenBuff)));
        }
    }

    /// <summary>Job 9: the F7 debug key.</summary>
    public class LimiterDebugKeyTests
    {
        [Fact]
        public void With_debug_keys_on_F7_gives_10_Limiter_and_100_with_left_Shift()
        {
            // Debug keys are turned on through the config for this run.
            CharacterBody body = Kit.StartWith(("Debug", "DebugKeysEnabledV3", "true"));

            HostLoop.Press(KeyCode.F7);
            HostLoop.Step();
            Assert.Equal(10, Kit.Limiter(body));

            // With left Shift held, F7 gives 100 instead of 10: 10 + 100 = 110.
            HostLoop.Hold(KeyCode.LeftShift);
            HostLoop.Press(KeyCode.F7);
            HostLoop.Step();
            Assert.Equal(110, Kit.Limiter(body));
        }

        [Fact]
        public void Debug_keys_are_off_by_default()
        {
            CharacterBody body = Session.StartRun();

            // F7 is pressed without the config entry, so it must do nothing.
            HostLoop.Press(KeyCode.F7);
            HostLoop.Step();

            Assert.Equal(0, Kit.Limiter(body));
        }
    }

    /// <summary>Job 10: the Limiter gain sound.</summary>
    public class LimiterSoundTests
    {
        [Fact]
        public void A_Limiter_gain_plays_the_limiter_sound()
        {
            CharacterBody body = Session.StartRun();
            // The run is left to settle, then earlier sounds are cleared so only the gain below is
            // counted.
            HostLoop.Run(1.5f);
            HostLoop.SoundsPlayed.Clear();

            Kit.Controller(body).AddLimiter();
            HostLoop.Step();

            Assert.Equal(1, Kit.LimiterSounds());
        }

        [Fact]
        public void No_sound_for_the_count_back_after_a_respawn_for_another_players_body_or_while_broken()
        {
            CharacterBody body = Session.StartRun();
            Kit.Controller(body).AddLimiter(5);
            HostLoop.Run(2f);
            HostLoop.SoundsPlayed.Clear();

            // The new body draws a frame before its first physics tick brings the stored count.
            CharacterBody again = GameHost.Respawn(body.master);
            // A very short frame comes before the first physics tick, the moment the stored count
            // has not yet arrived.
            HostLoop.Step(0.001f);
            HostLoop.Run(2f);
            // Restoring the count of 5 on the new body is not a gain and plays nothing.
            Assert.Equal((5, 0), (Kit.Limiter(again), Kit.LimiterSounds()));

            // With another client owning the body, this host's player hears no gain sound for it.
            NetworkServer.SpawnWithClientAuthority(again.gameObject, NetworkHost.AddClient());
            Kit.Controller(again).AddLimiter(1);
            HostLoop.Step();
            Assert.Equal(0, Kit.LimiterSounds());

            NetworkServer.SpawnWithClientAuthority(again.gameObject, NetworkHost.LocalConnection);
            // 5 + 1 + 4994 = 5000 reaches the break. Neither this gain nor the growth to 5001
            // after 2 s may play the sound.
            Kit.Controller(again).AddLimiter(4994);
            HostLoop.Run(2.2f);
            Assert.Equal((5001, 0), (Kit.Limiter(again), Kit.LimiterSounds()));
        }
    }

    /// <summary>Job 11: the growth HUD.</summary>
    public class GrowthHudTests
    {
        [Fact]
        public void The_HUD_shows_Limiter_damage_and_jogging_points_and_F8_toggles_it()
        {
            CharacterBody body = Session.StartRun();

            Kit.Controller(body).AddLimiter(100);
            Kit.Controller(body).AddJoggingPoints(42);
            HostLoop.Run(2f);
            // 1.008^100 ≈ 2.22 is shown as x2.2, and the jogging points are shown against the 100
            // needed.
            Assert.Equal(new[] { "LIMITER 100", "Damage x2.2", "Jogging: 42/100" }, Kit.Labels());

            // F8 hides every label, and a second press brings them back.
            HostLoop.Press(KeyCode.F8);
            HostLoop.Step();
            Assert.Empty(Kit.Labels());

            HostLoop.Press(KeyCode.F8);
            HostLoop.Step();
            Assert.Equal("LIMITER 100", Kit.Labels().First());
        }

        [Fact]
        public void Broken_it_shows_the_interval_in_Russian_too_and_never_for_another_players_body()
        {
            CharacterBody body = Session.StartRun();
            GameHost.SetLanguage("ru");

            // 10000 stacks break the Limiter with a 1 s interval, which the Russian label shows as
            // "+1 / 1 с".
            Kit.Controller(body).AddLimiter(10000);
            HostLoop.Run(3f);
            string[] labels = Kit.Labels();
            Assert.StartsWith("Урон x", labels[1]);
            Assert.Equal("СЛОМАН: +1 / 1 с", labels[2]);

            // Once the body belongs to another client, the HUD draws nothing for it.
            NetworkServer.SpawnWithClientAuthority(body.gameObject, NetworkHost.AddClient());
            HostLoop.Step();
            Assert.Empty(Kit.Labels());
        }

        [Fact]
        public void A_graph_scale_of_zero_in_the_config_still_draws_the_HUD_and_never_hangs_the_repaint()
        {
            // The run starts on a background thread, so a repaint that never returns fails the
            // test by timeout and cannot keep the process alive.
            var start = new Thread(() => Kit.StartWith(("Hud", "GrowthGraphScale", "0"))) { IsBackground = true };
            start.Start();
            Assert.True(start.Join(TimeSpan.FromSeconds(20)), "the first repaint never ended");
            // A graph scale of 0 must not stop the labels from being drawn.
            Assert.Equal("LIMITER 0", Kit.Labels().First());
        }
    }

    /// <summary>Job 12: the Limiter in ProperSave's saves.</summary>
    public class LimiterSaveTests
    {
        [Fact]
        public void A_saved_Limiter_and_jogging_points_come_back_on_load()
        {
            CharacterBody body = Session.StartRun();
            Kit.Controller(body).AddLimiter(7);
            Kit.Controller(body).AddJoggingPoints(42);
            // Each save goes to a new file under the temp folder, so tests never read each other's
            // saves.
            string path = Kit.SavePath();
            ProperSaveHost.Save(path);

            CharacterMaster master = GameHost.StartRun("SaitamaBody");
            HostLoop.Run(0.2f);
            // The new run starts at 0, so the 7 below can only come from the load.
            Assert.Equal(0, Kit.Limiter(master.GetBody()));
            ProperSaveHost.Load(path);

            Assert.Equal((7, 42), (Kit.Limiter(master.GetBody()), Kit.Jogging(master.GetBody())));
            // The loaded count is also written to the master's data component, not only to the
            // body.
            Assert.Equal(7, master.GetComponent<SaitamaLimiterData>().limiter);
        }

        [Fact]
        public void A_record_goes_to_the_player_with_its_user_id_first_then_to_the_one_at_its_index()
        {
            CharacterBody body = Session.StartRun();
            Kit.Controller(body).AddLimiter(7);
            // A second player, Bob, is saved with the data component set directly to 3.
            Kit.AddPlayer(new NetworkUserId { strValue = "Bob" }).gameObject.AddComponent<SaitamaLimiterData>().limiter = 3;
            string path = Kit.SavePath();
            ProperSaveHost.Save(path);

            CharacterMaster first = GameHost.StartRun("SaitamaBody");
            HostLoop.Run(0.2f);
            NetworkUser firstUser = first.playerCharacterMasterController.networkUser;
            // The second player gets the id the first player's record was saved under, and the
            // first player is renamed Bob. Matching by id must therefore swap the records: (3, 7).
            CharacterMaster second = Kit.AddPlayer(firstUser.id);
            firstUser.id = new NetworkUserId { strValue = "Bob" };
            ProperSaveHost.Load(path);
            Assert.Equal((3, 7), (Kit.Data(first), Kit.Data(second)));

            // Ann and Cid match no saved id, so each record falls back to the player at its index:
            // the first gets 7 and the second gets 3.
            firstUser.id = new NetworkUserId { strValue = "Ann" };
            second.playerCharacterMasterController.networkUser.id = new NetworkUserId { strValue = "Cid" };
            ProperSaveHost.Load(path);
            Assert.Equal((7, 3), (Kit.Data(first), Kit.Data(second)));
        }

        [Fact]
        public void A_load_as_the_bodies_spawn_reaches_every_player_and_one_who_joins_later_gets_his_record_with_his_body()
        {
            CharacterBody body = Session.StartRun();
            Kit.Controller(body).AddLimiter(7);
            Kit.AddPlayer(new NetworkUserId { strValue = "Bob" }).gameObject.AddComponent<SaitamaLimiterData>().limiter = 3;
            Kit.AddPlayer(new NetworkUserId { strValue = "Cid" }).gameObject.AddComponent<SaitamaLimiterData>().limiter = 5;
            string path = Kit.SavePath();
            ProperSaveHost.Save(path);

            CharacterMaster first = GameHost.StartRun("SaitamaBody");
            CharacterMaster bob = Kit.AddPlayer(new NetworkUserId { strValue = "Bob" });
            // The load comes right after the run starts, before the bodies have spawned, and still
            // has to reach the body and Bob's data.
            ProperSaveHost.Load(path);
            HostLoop.Run(0.2f);
            Assert.Equal((7, 3), (Kit.Limiter(first.GetBody()), Kit.Data(bob)));

            CharacterMaster cid = Kit.AddPlayer(new NetworkUserId { strValue = "Cid" });
            // Cid joins after the load with Saitama's body prefab, and his saved 5 must arrive
            // with his new body.
            cid.bodyPrefab = first.bodyPrefab;
            CharacterBody cidBody = GameHost.Respawn(cid);
            HostLoop.Run(0.2f);
            Assert.Equal(5, Kit.Limiter(cidBody));
        }
    }

    file static class Kit
    {
        public static CharacterBody StartWith(params (string section, string key, string value)[] settings)
        {
            Session.Load();
            // Each override is written into the session config file before the run starts with it.
            foreach (var (section, key, value) in settings) Session.SetConfig(Session.ConfigPath, section, key, value);
            return Session.StartRun(Session.ConfigPath);
        }

        public static int Limiter(CharacterBody body) => body.GetBuffCount(LimiterSystem.LimiterBuff);
        public static int Jogging(CharacterBody body) => body.GetBuffCount(LimiterSystem.JoggingBuff);
        public static SaitamaLimiterController Controller(CharacterBody body) => body.GetComponent<SaitamaLimiterController>();
        public static int Data(CharacterMaster master) => master.GetComponent<SaitamaLimiterData>().limiter;

        /// <summary>Horizontal distance the body moves while `play` runs.</summary>
        public static float Moved(CharacterBody body, Action play)
        {
            Vector3 before = body.transform.position;
            play();
            Vector3 delta = body.transform.position - before;
            // The height is dropped, so falls and jumps add no distance. For example, a delta of
            // (3, −20, 4) counts as 5.
            return new Vector2(delta.x, delta.z).magnitude;
        }

        public static void Kill(CharacterMaster victim, CharacterBody attacker)
        {
            HealthComponent health = victim.GetBody().healthComponent;
            // A hit of 1e7 is credited to the attacker. Death is asserted, so no test goes on with
            // a survivor.
            health.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = 1e7f, position = health.transform.position });
            Assert.False(health.alive);
        }

        /// <summary>
        /// The check passes within 0.1 % either way. For example, 8.7 accepts values from 8.6913 to
        /// 8.7087.
        /// </summary>
        public static void Near(float expected, float actual) => Assert.InRange(actual, expected * 0.999f, expected * 1.001f);

        /// <summary>The growth HUD's labels drawn in the last frame.</summary>
        public static string[] Labels() => HostLoop.GuiDrawn.Where(d => d.text != null).Select(d => d.text).ToArray();

        /// <summary>
        /// Sounds are counted by clip name "limiter".
        /// </summary>
        public static int LimiterSounds() => HostLoop.SoundsPlayed.Count(s => s.clip.name == "limiter");

        public static string SavePath() => Path.Combine(Path.GetTempPath(), "saitama-tests", Guid.NewGuid() + ".save");

        /// <summary>A player who joins the run without a body yet.</summary>
        public static CharacterMaster AddPlayer(NetworkUserId id)
        {
            NetworkUser user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            user.id = id;
            // The master gets a NetworkIdentity so the server can spawn it, and it joins the
            // player team.
            var masterObject = new GameObject("PlayerMaster", typeof(NetworkIdentity));
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            // The controller ties the master to the user with the given id, which the save records
            // are matched on. No body prefab is set, so no body spawns.
            masterObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            NetworkServer.Spawn(masterObject);
            return master;
        }
    }
}
