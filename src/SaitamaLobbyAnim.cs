/*
 * While enabled, keeps the character-select music playing and holds the model in the controller's
 * "Armature|Lobby" state from frame 0. Music starts on enable, its volume is refreshed every half
 * second of unscaled time so it still updates when time scale is zero, and it stops on disable or
 * destroy.
 */
using UnityEngine;

namespace SaitamaMod
{
    // цикл лежания на витрине — анимация целиком в контроллере (слой база)
    public class SaitamaLobbyAnim : MonoBehaviour
    {
        private const string State = "Armature|Lobby";
        private float volumeTimer;

        private void Update()
        {
            volumeTimer -= Time.unscaledDeltaTime;
            if (volumeTimer <= 0f)
            {
                volumeTimer = 0.5f;
                SaitamaMusic.SetVolume();
            }
        }

        private void OnDisable()
        {
            SaitamaMusic.Stop();
        }

        private void OnDestroy()
        {
            SaitamaMusic.Stop();
        }

        private void OnEnable()
        {
            SaitamaMusic.Play();
            Animator animator = GetComponent<Animator>();
            if (!animator || !animator.runtimeAnimatorController) return;
            // AlwaysAnimate keeps the pose updating even when the model's renderers are culled.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            int hash = Animator.StringToHash(State);
            if (animator.HasState(0, hash))
            {
                animator.Play(hash, 0, 0f);
            }
            else
                LimiterSystem.Log.LogWarning("Витрина: в контроллере нет состояния " + State);
        }
    }
}
