/*
 * Checks, in a simulated game session advanced by HostLoop steps, that the bundled model takes the
 * place of the Commando model on the Saitama body and that its animator follows movement, skills,
 * death and the lobby screen. Each test starts a run or loads the plugin through Session, sets
 * inputs or config values, advances simulated time, then reads the animator's state with State.
 * State hashes the clip names in States and compares them with the animator's short name hash. The
 * last test loads the plugin from a fresh temporary folder that holds only the DLL, so there is no
 * bundle beside it and the Commando model must stay.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

namespace SaitamaMod.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Only these clip names can be recognised; an animator state outside the list reads as
        /// null, so an equality assertion against it fails with a null actual value.
        /// </summary>
        private static readonly string[] States =
            { "Idle", "Run", "Sprint", "Fall", "Jump", "Punch1", "Punch2", "LeapCrouch", "LeapDash", "Death", "Lobby" };

        /// <summary>The state the animator is in, or blending into.</summary>
        private static string State(Animator animator)
        {
            // During a blend the next state is read, so a test sees where the animator is heading
            // rather than the clip fading out; only layer 0 is checked.
            AnimatorStateInfo info = animator.IsInTransition(0)
                ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            // The clip states carry an "Armature|" prefix, so each candidate is hashed with it
            // before the comparison; with no match FirstOrDefault returns null.
            return States.FirstOrDefault(s => Animator.StringToHash("Armature|" + s) == info.shortNameHash);
        }

        /// <summary>
        /// The transform the body's ModelLocator points at; the leap test compares it with
        /// modelBaseTransform to measure the tilt.
        /// </summary>
        private static Transform Model(CharacterBody body) => body.GetComponent<ModelLocator>().modelTransform;

        [Fact]
        public void The_bundle_model_replaces_Commandos_and_runs_and_sprints_with_him()
        {
            CharacterBody saitama = Session.StartRun();
            Transform model = Model(saitama);
            Assert.Equal("mdlSaitama", model.name);
            Assert.DoesNotContain(saitama.GetComponentsInChildren<Transform>(true), t => t.name == "mdlCommandoDualies");
            // The hurt box group and main hurt box must belong to the new model and report this
            // body's health component on the precise entity layer, or hits would not reach the
            // body.
            Assert.Same(model.GetComponent<HurtBoxGroup>(), saitama.hurtBoxGroup);
            Assert.Same(saitama.healthComponent, saitama.mainHurtBox.healthComponent);
            Assert.Equal(LayerIndex.entityPrecise.intVal, saitama.mainHurtBox.gameObject.layer);
            Assert.NotNull(model.GetComponent<SaitamaAnimDriver>());

            Animator animator = model.GetComponent<Animator>();
            Assert.Equal("Idle", State(animator));
            saitama.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(1f);
            // The cycle runs at (speed / reference speed) ^ 0.5: 6 m/s against 7 for the run.
            Assert.Equal("Run", State(animator));
            // sqrt(6 / 7) is about 0.926; the sprint check below expects sqrt(8.7 / 10), about
            // 0.933, and standing still resets the speed to 1.
            Assert.Equal(Mathf.Sqrt(6f / 7f), animator.speed, 2);
            saitama.inputBank.sprint.PushState(true);
            HostLoop.Run(1f);
            Assert.Equal("Sprint", State(animator));
            Assert.Equal(Mathf.Sqrt(8.7f / 10f), animator.speed, 2);
            saitama.inputBank.moveVector = Vector3.zero;
            HostLoop.Run(1f);
            Assert.Equal("Idle", State(animator));
            Assert.Equal(1f, animator.speed, 2);
        }

        [Fact]
        public void Punches_jumps_falls_and_death_play_their_clips()
        {
            CharacterBody saitama = Session.StartRun();
            Animator animator = Model(saitama).GetComponent<Animator>();
            InputBankTest input = saitama.inputBank;

            input.skill1.PushState(true);
            HostLoop.Run(0.05f);
            input.skill1.PushState(false);
            // Either punch clip is accepted, and the state read is passed as the failure message.
            Assert.True(State(animator) is "Punch1" or "Punch2", State(animator));
            HostLoop.Run(1f);

            Session.Tap(ref input.jump);
            // The Jump clip must already show on the step after the tap; half a second later the
            // animator has moved on to Fall.
            HostLoop.Step();
            Assert.Equal("Jump", State(animator));
            HostLoop.Run(0.5f);
            Assert.Equal("Fall", State(animator));

            // A 1e6 hit kills the body, and 0.2 s later the animator is in Death.
            saitama.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
            HostLoop.Run(0.2f);
            Assert.Equal("Death", State(animator));
        }

        [Fact]
        public void A_leap_tilts_the_model_along_its_flight_then_it_stands_up_again()
        {
            CharacterBody saitama = Session.StartRun();
            Transform model = Model(saitama), modelBase = saitama.GetComponent<ModelLocator>().modelBaseTransform;
            // An aim of (0, 0.5, 1) points about 26.6 degrees above level, which gives a climbing
            // dash.
            saitama.inputBank.aimDirection = new Vector3(0f, 0.5f, 1f);
            Session.Tap(ref saitama.inputBank.skill3);
            HostLoop.Run(0.6f);

            Assert.Equal("LeapDash", State(model.GetComponent<Animator>()));
            Vector3 v = saitama.characterMotor.velocity;
            // The climb angle comes from the motor's velocity: atan2 of the vertical speed against
            // the horizontal speed. The model's angle to its base must match it within 2 degrees
            // and point upward.
            float climb = Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg;
            Assert.True(climb > 10f);
            Assert.Equal(climb, Vector3.Angle(modelBase.forward, model.forward), 2f);
            Assert.True(model.forward.y > 0f);

            HostLoop.Run(4f);
            // Four seconds later the model must be back in line with its base within half a
            // degree.
            Assert.Equal(0f, Quaternion.Angle(modelBase.rotation, model.rotation), 0.5f);
        }

        [Theory]
        [InlineData("0.9", "1", 0.5f)] // the 1.8 m mesh is fitted to ModelHeight
        [InlineData("0", "2", 2f)]     // no fitting: ModelScale
        public void The_model_is_fitted_to_ModelHeight_or_else_scaled_by_ModelScale(string height, string scale, float expected)
        {
            // The first load writes the config file, the two keys are then rewritten, and the
            // second load reads them. Height 0.9 against a 1.8 m mesh gives scale 0.5; height 0
            // turns fitting off, so ModelScale 2 is used as it stands.
            Session.Load();
            Session.SetConfig(Session.ConfigPath, "Model", "ModelHeight", height);
            Session.SetConfig(Session.ConfigPath, "Model", "ModelScale", scale);
            Session.Load(Session.ConfigPath);

            Assert.Equal(expected, SaitamaPlugin.SaitamaBodyPrefab.GetComponent<ModelLocator>().modelTransform.localScale.y, 3);
        }

        [Fact]
        public void The_lobby_display_lounges_and_plays_the_select_music_once_until_it_goes()
        {
            Session.Load();
            // Music at 50 gives a factor of 0.5, so the clip's 0.6 plays at 0.3.
            RoR2.Console.instance.FindConVar("volume_music").SetString("50");
            GameObject display = UnityEngine.Object.Instantiate(SurvivorCatalog.allSurvivorDefs
                .Single(s => s.cachedName == "SaitamaBody").displayPrefab);
            HostLoop.Run(0.1f);

            Assert.Equal("Lobby", State(display.GetComponent<Animator>()));
            HostLoop.SoundPlay music = Assert.Single(HostLoop.SoundsPlayed, p => p.clip.name == "select_music");
            Assert.Equal(0.6f * 0.5f, music.volume, 3);
            // A non-looping source means the select music plays once.
            Assert.False(music.source.loop);

            // The volume follows the game's sliders while the screen shows.
            RoR2.Console.instance.FindConVar("volume_master").SetString("50");
            HostLoop.Run(1f);
            // After master volume is also set to 50, 0.6 × 0.5 × 0.5 = 0.15.
            Assert.Equal(0.6f * 0.5f * 0.5f, music.source.volume, 3);

            UnityEngine.Object.Destroy(display);
            HostLoop.Run(0.1f);
            // Destroying the display also destroys the source, and Unity's bool conversion of a
            // destroyed object is false; the log still holds a single play.
            Assert.False(music.source);
            Assert.Single(HostLoop.SoundsPlayed, p => p.clip.name == "select_music");
        }

        [Fact]
        public void Without_a_bundle_the_Commando_model_and_display_stay()
        {
            // A fresh folder per run means no bundle sits beside the copied DLL. HostLoop.Reset
            // and GameHost.Boot give a new game before the plugin loads with its own config path,
            // and FinishLoading completes the catalogs.
            string dir = Path.Combine(Path.GetTempPath(), "saitama-tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SaitamaMod.dll"), Path.Combine(dir, "SaitamaMod.dll"));
            HostLoop.Reset();
            GameHost.Boot();
            Chainloader.LoadPlugin(Path.Combine(dir, "SaitamaMod.dll"), Path.Combine(dir, "saitama.cfg"));
            GameHost.FinishLoading();

            Transform model = SaitamaPlugin.SaitamaBodyPrefab.GetComponent<ModelLocator>().modelTransform;
            Assert.Equal("mdlCommandoDualies", model.name);
            Assert.Null(model.GetComponent<SaitamaAnimDriver>());
            GameObject display = SurvivorCatalog.allSurvivorDefs.Single(s => s.cachedName == "SaitamaBody").displayPrefab;
            Assert.Null(display.GetComponent<SaitamaLobbyAnim>());
            // The survivor display keeps the Commando model as its first child and gets no lobby
            // animator component.
            Assert.Equal("mdlCommandoDualies", display.transform.GetChild(0).name);
        }
    }
}
