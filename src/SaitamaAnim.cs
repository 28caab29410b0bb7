/*
 * Resolves a body's model Animator through its ModelLocator and forwards clip requests to the
 * SaitamaAnimDriver on that same object. Every entry point quietly does nothing when the body,
 * model, animator or driver is missing. Trigger is the fixed-length variant used for punches, and
 * NextPunch alternates between two clip names through it.
 */
using RoR2;
using UnityEngine;

namespace SaitamaMod
{
    // Своя анимация Сайтамы: клипы проигрываются через SaitamaAnimDriver на аниматоре модели.
    public static class SaitamaAnim
    {
        /// <summary>
        /// Static, so one toggle is shared by every body that calls NextPunch rather than kept per
        /// character.
        /// </summary>
        private static bool punchToggle;

        public static Animator GetAnimator(CharacterBody body)
        {
            if (!body)
            {
                return null;
            }
            ModelLocator loc = body.GetComponent<ModelLocator>();
            if (!loc || !loc.modelTransform)
            {
                return null;
            }
            return loc.modelTransform.GetComponent<Animator>();
        }

        /// <summary>
        /// Passes 0.5 as the length and always restarts the clip; like PlayClip it requires a
        /// runtime controller, which StopClip does not check.
        /// </summary>
        public static void Trigger(CharacterBody body, string trigger)
        {
            Animator animator = GetAnimator(body);
            if (!animator || !animator.runtimeAnimatorController)
            {
                return;
            }
            SaitamaAnimDriver d = animator.GetComponent<SaitamaAnimDriver>();
            if (d)
            {
                d.PlayClip(trigger, 0.5f, true);
            }
        }

        // Запускает на модели клип по имени
        public static bool PlayClip(CharacterBody body, string clip, float seconds, bool restart = false)
        {
            Animator animator = GetAnimator(body);
            if (!animator || !animator.runtimeAnimatorController)
            {
                return false;
            }
            SaitamaAnimDriver d = animator.GetComponent<SaitamaAnimDriver>();
            // False when the model has no driver, otherwise whatever the driver reports.
            return d && d.PlayClip(clip, seconds, restart);
        }

        public static void StopClip(CharacterBody body)
        {
            Animator animator = GetAnimator(body);
            if (!animator)
            {
                return;
            }
            SaitamaAnimDriver d = animator.GetComponent<SaitamaAnimDriver>();
            if (d)
            {
                d.StopClip();
            }
        }

        // удары чередуются: Punch1, Punch2
        public static void NextPunch(CharacterBody body)
        {
            // Flipped before use, so the first call after load picks Punch1.
            punchToggle = !punchToggle;
            Trigger(body, punchToggle ? "Punch1" : "Punch2");
        }
    }
}
