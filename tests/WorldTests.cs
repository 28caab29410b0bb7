/*
 * Checks Saitama's movement-side effects in the simulated host: camera widening and speed lines,
 * dust, footsteps and jump sounds, the out-of-bounds zone, resistance to knockback and sound
 * volume. Each test starts a run, with defaults through Session.StartRun or with config values
 * through Play.StartWith, then feeds input by setting InputBank fields and pushing button states.
 * It advances time with HostLoop and reads back the camera, particle counts, played clips, posted
 * sound events or positions. Two tests reload the plug-in from a folder holding only its dll, to
 * exercise the fallbacks used when its asset files are absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

namespace SaitamaMod.Tests
{
    /// <summary>
    /// Input and start helpers for the tests in this file.
    /// </summary>
    file static class Play
    {
        /// <summary>Holds a button long enough for the next physics step to see it.</summary>
        public static void Press(ref InputBankTest.ButtonState button)
        {
            // The button is pushed down, kept for 0.05 s so the next physics step reads it, then
            // released.
            button.PushState(true);
            HostLoop.Run(0.05f);
            button.PushState(false);
        }

        /// <summary>Starts a run with settings written into a fresh config file first.</summary>
        public static CharacterBody StartWith(params (string section, string key, string value)[] settings)
        {
            Session.Load();
            foreach (var s in settings) Session.SetConfig(Session.ConfigPath, s.section, s.key, s.value);
            return Session.StartRun(Session.ConfigPath);
        }

        public static void Leap(CharacterBody body, Vector3 aim)
        {
            body.inputBank.aimDirection = aim;
            // Leap is the utility skill, bound to skill3.
            Press(ref body.inputBank.skill3);
        }
    }

    public class SpeedEffectTests
    {
        /// <summary>
        /// The scene camera of the first camera rig, whose field of view the speed effect changes.
        /// </summary>
        private static Camera Camera => CameraRigController.readOnlyInstancesList[0].sceneCam;
        /// <summary>Speed lines are the GUI draws turned around the screen's centre.</summary>
        private static int SpeedLines => HostLoop.GuiDrawn.Count(d => !d.matrix.Equals(Matrix4x4.identity));

        [Fact]
        public void Moving_fast_widens_the_view_and_draws_speed_lines_that_fade_when_slow()
        {
            CharacterBody saitama = Session.StartRun();
            // At rest the view is the default 60° with no speed lines.
            Assert.Equal((60f, 0), (Camera.fieldOfView, SpeedLines));

            Play.Leap(saitama, Vector3.forward);
            HostLoop.Run(0.4f);
            // The leap must pass 40 m/s so the effect is tested at real speed.
            Assert.True(saitama.characterMotor.velocity.magnitude > 40f);
            Assert.InRange(Camera.fieldOfView, 65f, 78f);
            Assert.True(SpeedLines >= 10);

            // Four seconds later he has slowed and the effect has fully faded.
            HostLoop.Run(4f);
            Assert.Equal((60f, 0), (Camera.fieldOfView, SpeedLines));
        }

        [Fact]
        public void The_view_widens_to_120_degrees_at_most_and_the_effect_fades_when_he_dies()
        {
            // StartSpeed 1 and FullSpeed 2 make plain running reach the full effect; 60 + 100
            // would give 160°, so the 120° ceiling decides.
            CharacterBody saitama = Play.StartWith(("SpeedFx", "FovBonusDegrees", "100"),
                ("SpeedFx", "StartSpeed", "1"), ("SpeedFx", "FullSpeed", "2"));
            saitama.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(1.5f);
            Assert.Equal(120f, Camera.fieldOfView, 1);

            // Lethal damage; within half a second of death the camera and the lines reset.
            saitama.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
            HostLoop.Run(0.5f);
            Assert.Equal((60f, 0), (Camera.fieldOfView, SpeedLines));
        }
    }

    public class MovementEffectTests
    {
        /// <summary>
        /// Counts live particles in the named scene object, or 0 when no such object exists.
        /// </summary>
        private static int Particles(string system)
        {
            GameObject holder = GameObject.Find(system);
            return holder ? holder.GetComponent<ParticleSystem>().particleCount : 0;
        }

        /// <summary>
        /// Names of played clips starting with the prefix, in playing order.
        /// </summary>
        private static string[] Played(string prefix)
            => HostLoop.SoundsPlayed.Select(p => p.clip.name).Where(n => n.StartsWith(prefix)).ToArray();

        [Fact]
        public void Running_kicks_up_dust_with_footsteps_never_the_same_twice_in_a_row()
        {
            CharacterBody saitama = Session.StartRun();
            saitama.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(2f);

            string[] steps = Played("step");
            Assert.True(steps.Length >= 3);
            // Each pair of neighbouring steps must use different clips.
            Assert.All(steps.Zip(steps.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
            Assert.True(Particles("SaitamaDust") > 0);

            saitama.inputBank.moveVector = Vector3.zero;
            // After stopping, 1.5 s lets the dust die out, and no step may be added.
            HostLoop.Run(1.5f);
            Assert.Equal(0, Particles("SaitamaDust"));
            Assert.Equal(steps.Length, Played("step").Length);
        }

        [Fact]
        public void A_jump_plays_the_voice_with_dust_and_a_hard_landing_raises_a_ring_of_dust()
        {
            CharacterBody saitama = Session.StartRun();
            Play.Press(ref saitama.inputBank.jump);
            HostLoop.Run(0.1f);
            Assert.Single(Played("jumpva"));
            // Jump dust is a small puff of one to three particles.
            Assert.InRange(Particles("SaitamaDust"), 1, 3);

            // Waits for the jump to end, then drops him from 30 m so he lands hard.
            HostLoop.Run(4f);
            TeleportHelper.TeleportBody(saitama, saitama.footPosition + Vector3.up * 30f);
            HostLoop.Run(0.5f);
            while (!saitama.characterMotor.isGrounded) HostLoop.Step();
            // The landing ring needs at least six particles.
            Assert.True(Particles("SaitamaDust") >= 6);
            // Landing does not replay the jump voice.
            Assert.Single(Played("jumpva"));
        }

        [Fact]
        public void With_run_dust_off_a_jump_still_plays_the_voice_and_running_its_steps_but_no_dust_rises()
        {
            // With run dust off, the jump voice and footsteps still play while no dust appears.
            CharacterBody saitama = Play.StartWith(("Effects", "RunDustEnabled", "false"));
            Play.Press(ref saitama.inputBank.jump);
            HostLoop.Run(0.1f);
            Assert.Single(Played("jumpva"));

            HostLoop.Run(3f);
            saitama.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(2f);
            Assert.True(Played("step").Length >= 3);
            Assert.Equal(0, Particles("SaitamaDust"));
        }

        [Fact]
        public void A_leap_leaves_a_trail_of_streaks_and_dark_dust_near_the_ground()
        {
            CharacterBody saitama = Session.StartRun();
            Play.Leap(saitama, Vector3.forward);
            HostLoop.Run(0.6f);
            // Both the streak trail and the ground dust must be alive mid-leap.
            Assert.True(Particles("SaitamaStreaks") > 0);
            Assert.True(Particles("SaitamaDust") > 0);
        }

        [Fact]
        public void Without_the_run_cycle_footsteps_come_every_FootstepMeters_of_ground()
        {
            // Footsteps now come from distance travelled, one per 1.5 m.
            CharacterBody saitama = Play.StartWith(("Effects", "FootstepsFromAnimation", "false"),
                ("Effects", "FootstepMeters", "1.5"));
            float start = saitama.footPosition.z;
            saitama.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(2f);

            float meters = saitama.footPosition.z - start;
            // Steps are counted against ground covered along z: 12 m would allow 6 to 8 steps, as
            // up to two fewer are accepted.
            Assert.InRange(Played("step").Length, meters / 1.5f - 2f, meters / 1.5f);
        }

        [Fact]
        public void With_no_step_files_a_footstep_posts_the_games_footstep_event()
        {
            // A fresh folder that will hold only the dll, so no step clips can be found.
            string dir = Path.Combine(Path.GetTempPath(), "saitama-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SaitamaMod.dll"), Path.Combine(dir, "SaitamaMod.dll"));
            // The mod counts the step files once per game process: this test plays a fresh process.
            FieldInfo stepFiles = typeof(SaitamaParticles).GetField("stepFiles", BindingFlags.NonPublic | BindingFlags.Static);
            // -1 is written both before the run and in the finally block, so the count taken in
            // this folder without files does not carry into later tests.
            stepFiles.SetValue(null, -1);
            try
            {
                HostLoop.Reset();
                GameHost.Boot();
                Chainloader.LoadPlugin(Path.Combine(dir, "SaitamaMod.dll"), Path.Combine(dir, "saitama.cfg"));
                GameHost.FinishLoading();
                // The run's body comes from the master that StartRun returns.
                CharacterBody saitama = GameHost.StartRun().GetBody();
                int before = GameHost.SoundEventsPosted.Count;
                saitama.inputBank.moveVector = Vector3.forward;
                HostLoop.Run(1f);

                var posted = GameHost.SoundEventsPosted.Skip(before).ToArray();
                Assert.NotEmpty(posted);
                // Every posted event must be the game's footstep event on Saitama's own object.
                Assert.All(posted, e => Assert.Equal(("Play_player_footstep", saitama.gameObject), e));
                Assert.Empty(Played("step"));
            }
            finally
            {
                stepFiles.SetValue(null, -1);
            }
        }
    }

    public class MapZoneTests
    {
        /// <summary>Stands still for a second (a safe point), then goes over the map's edge.</summary>
        private static Vector3 StepOffTheMap(CharacterBody saitama)
        {
            // A second of standing still gives a last safe, grounded position to return to.
            HostLoop.Run(1f);
            Vector3 safe = saitama.transform.position;
            // x 205 lies past the map's edge in the test scene.
            TeleportHelper.TeleportBody(saitama, new Vector3(205f, 0f, 0f));
            return safe;
        }

        [Fact]
        public void Leaving_the_map_does_not_teleport_him_until_he_falls_ReturnDepth_below_the_exit()
        {
            // Teleport suppression on, with a return depth of 100 m.
            CharacterBody saitama = Play.StartWith(("MapZone", "NoOutOfBoundsTeleport", "true"), ("MapZone", "ReturnDepthMeters", "100"));
            Vector3 safe = StepOffTheMap(saitama);

            float lowest = 0f;
            // Steps until he has fallen past −50 m and then come back above −5 m, capped at 600
            // steps.
            for (int i = 0; i < 600 && !(lowest < -50f && saitama.transform.position.y > -5f); i++)
            {
                HostLoop.Step();
                lowest = Mathf.Min(lowest, saitama.transform.position.y);
            }
            // The zone starts 50 m below the ground: he falls to 100 m under that before coming back.
            Assert.InRange(lowest, -155f, -150f);
            // He is returned to the safe point's x and z, to one decimal.
            Assert.Equal(safe.x, saitama.transform.position.x, 1);
            Assert.Equal(safe.z, saitama.transform.position.z, 1);
            // He is placed at most 1 m above the safe point.
            Assert.InRange(saitama.transform.position.y - safe.y, 0f, 1f);
            // The fall speed is cleared on return, leaving at most a slight downward velocity.
            Assert.InRange(saitama.characterMotor.velocity.y, -1f, 0f);
        }

        [Theory]
        [InlineData("false", "100", true)] // the option off: the game brings him back onto the map at once
        [InlineData("true", "0", false)]   // ReturnDepth 0: never brought back
        public void Without_the_option_the_game_teleports_him_and_a_ReturnDepth_of_0_never_returns(string enabled, string depth, bool backOnTheMap)
        {
            CharacterBody saitama = Play.StartWith(("MapZone", "NoOutOfBoundsTeleport", enabled), ("MapZone", "ReturnDepthMeters", depth));
            StepOffTheMap(saitama);
            // Seven seconds give the game time to bring him back; with a depth of 0 he just keeps
            // falling.
            HostLoop.Run(7f);
            Assert.Equal(backOnTheMap, saitama.transform.position.y > -5f);
        }
    }

    public class PoiseTests
    {
        private static Vector3 VelocityAfterHit(CharacterBody saitama, GameObject attacker)
        {
            // Health is read first so the hit is shown to deal its full 10 damage.
            float health = saitama.healthComponent.health;
            // The hit carries a 1000-unit push along z.
            saitama.healthComponent.TakeDamage(new DamageInfo { attacker = attacker, damage = 10f, force = new Vector3(0f, 0f, 1000f) });
            Assert.Equal(health - 10f, saitama.healthComponent.health, 1);
            return saitama.characterMotor.velocity;
        }

        [Fact]
        public void An_enemy_hit_hurts_Saitama_without_pushing_him()
        {
            CharacterBody saitama = Session.StartRun();
            CharacterBody golem = GameHost.SpawnMonster("GolemBody", new Vector3(0f, 0f, 5f)).GetBody();
            HostLoop.Step();
            // A hit from an enemy leaves his velocity at zero.
            Assert.Equal(Vector3.zero, VelocityAfterHit(saitama, golem.gameObject));
        }

        [Theory]
        [InlineData(false)] // no attacker (the world)
        [InlineData(true)]  // a teammate
        public void Hits_that_are_not_an_enemys_still_push_him(bool byTeammate)
        {
            CharacterBody saitama = Session.StartRun();
            // A golem on the player team as attacker, or null for a hit from the world.
            GameObject attacker = byTeammate
                ? GameHost.SpawnMonster("GolemBody", new Vector3(0f, 0f, 5f), TeamIndex.Player).GetBody().gameObject : null;
            HostLoop.Step();
            // In both cases the push leaves him moving at 10 m/s along z.
            Assert.Equal(10f, VelocityAfterHit(saitama, attacker).z, 1);
        }
    }

    public class SoundTests
    {
        /// <summary>
        /// Sets one of the game's console volume variables by name.
        /// </summary>
        private static void SetGameVolume(string name, string value) => RoR2.Console.instance.FindConVar(name).SetString(value);

        [Fact]
        public void A_punchs_sounds_play_at_SoundVolume_times_the_games_master_and_sfx_volume()
        {
            CharacterBody saitama = Session.StartRun();
            SetGameVolume("volume_master", "50");
            SetGameVolume("volume_sfx", "80");
            // Cleared after the volume changes so only the punch's sounds are checked.
            HostLoop.SoundsPlayed.Clear();
            Play.Press(ref saitama.inputBank.skill1);

            Assert.Contains(HostLoop.SoundsPlayed, p => p.clip.name.StartsWith("punchva"));
            // Every sound of the punch plays at 0.8 × 0.5 × 0.8 = 0.32, with 0.8 as SoundVolume.
            Assert.All(HostLoop.SoundsPlayed, p => Assert.Equal(0.8f * 0.5f * 0.8f, p.volume, 3));
        }

        [Theory]
        [InlineData(true, 30f, 0.8f)]   // the owner hears his sound fully wherever it is
        [InlineData(false, 20f, 0.2f)]  // others: (1 - distance / range)^2
        [InlineData(false, 39f, 0f)]    // too faint to hear: nothing plays
        public void Sounds_fade_with_distance_for_others_and_inaudible_ones_do_not_play(bool owner, float meters, float volume)
        {
            Session.StartRun();
            // The test sounds are placed relative to the listener's position.
            Assert.True(FxSystem.TryGetListenerPosition(out Vector3 listener));
            HostLoop.SoundsPlayed.Clear();
            // Range 40 m: at 20 m a non-owner hears (1 − 0.5)² × 0.8 = 0.2, while at 39 m (1 −
            // 0.975)² × 0.8 = 0.0005 is too quiet to play.
            FxSystem.PlaySoundAt("punch", listener + Vector3.right * meters, 40f, owner);

            float[] played = HostLoop.SoundsPlayed.Where(p => p.clip.name == "punch").Select(p => p.volume).ToArray();
            // The expected array is empty when the volume is 0, so an inaudible sound must not
            // play at all.
            Assert.Equal(volume > 0f ? new[] { volume } : new float[0], played, (a, b) => Mathf.Abs(a - b) < 0.001f);
        }
    }
}
