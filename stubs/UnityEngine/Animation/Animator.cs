// Stand-in for Unity's engine: Animator and RuntimeAnimatorController. The animator keeps its
// current state and the time in it, blends into the next state over a crossfade's fixed time,
// advances with the game's time times its speed, and keeps its parameters; bones are not posed.
// Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1 }
    public enum HumanBodyBones { Head = 10 }

    public partial class AnimatorControllerParameter
    {
        public string name { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        /// <summary>Time in the state over its length; the whole part counts the loops.</summary>
        public float normalizedTime { get; internal set; }
    }

    /// <summary>A controller with one layer: its states (name and clip length) and its bool parameters.</summary>
    public partial class RuntimeAnimatorController : Object
    {
        internal readonly List<(string name, int hash, float length)> states = new List<(string, int, float)>();
        internal readonly List<string> parameters = new List<string>();

        internal float LengthOf(int hash) => states.FirstOrDefault(s => s.hash == hash).length;
    }

    public partial class Animator : Behaviour
    {
        [Serializable]
        internal struct HumanBone
        {
            public HumanBodyBones bone;
            public string boneName;
        }

        [SerializeField] private RuntimeAnimatorController controller;
        [SerializeField] private HumanBone[] human = new HumanBone[0];
        [SerializeField] private bool rootMotion = true;
        [SerializeField] private AnimatorCullingMode culling = AnimatorCullingMode.AlwaysAnimate;
        [SerializeField] private float playbackSpeed = 1f;

        private int current, next;
        private float currentTime, nextTime, fadeElapsed, fadeLength;
        private bool started, fading;
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        private Action pending;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; started = false; fading = false; pending = null; bools.Clear(); }
        }
        public bool applyRootMotion { get => rootMotion; set => rootMotion = value; }
        public AnimatorCullingMode cullingMode { get => culling; set => culling = value; }
        public float speed { get => playbackSpeed; set => playbackSpeed = value; }
        public bool isHuman => human.Length > 0;
        internal void SetHuman(HumanBone[] bones) => human = bones;

        public AnimatorControllerParameter[] parameters
            => controller ? controller.parameters.Select(p => new AnimatorControllerParameter { name = p }).ToArray() : new AnimatorControllerParameter[0];

        /// <summary>The CRC-32 of the name, the same number for the same name every time.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && controller && controller.states.Any(s => s.hash == stateID);

        /// <summary>Jumps to a state at a point of it (0..1), on the animator's next update, as in Unity.</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (!HasState(layer, stateNameHash)) { Debug.LogWarning("Animator.Play: State could not be found"); return; }
            pending = () =>
            {
                current = stateNameHash;
                currentTime = float.IsInfinity(normalizedTime) ? 0f : normalizedTime * controller.LengthOf(stateNameHash);
                fading = false;
            };
        }

        /// <summary>Blends into a state over this many seconds, from its start; nothing if already there or on the way.</summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
            if (!HasState(layer, stateHashName)) { Debug.LogWarning("Animator.CrossFadeInFixedTime: State could not be found"); return; }
            pending = () =>
            {
                if (fading ? next == stateHashName : current == stateHashName) return;
                if (fading) { current = next; currentTime = nextTime; }
                next = stateHashName;
                nextTime = 0f;
                fadeElapsed = 0f;
                fadeLength = Mathf.Max(0f, fixedTransitionDuration);
                fading = true;
            };
        }

        public bool IsInTransition(int layerIndex) => fading;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(current, currentTime);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => fading ? Info(next, nextTime) : default;

        public void SetBool(string name, bool value)
        {
            if (controller && controller.parameters.Contains(name)) bools[name] = value;
            else Debug.LogWarning("Parameter '" + name + "' does not exist.");
        }

        /// <summary>The transform of a humanoid bone: the bone of the avatar's name under this animator.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            foreach (HumanBone b in human)
                if (b.bone == humanBoneId)
                    return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == b.boneName);
            return null;
        }

        private AnimatorStateInfo Info(int hash, float time)
        {
            float length = controller ? controller.LengthOf(hash) : 0f;
            return new AnimatorStateInfo { shortNameHash = hash, normalizedTime = length > 0f ? time / length : 0f };
        }

        /// <summary>The animation step of each frame: start in the default state, apply Play or CrossFade, move the clock on.</summary>
        private void Update()
        {
            if (!controller || controller.states.Count == 0) return;
            if (!started) { started = true; current = controller.states[0].hash; currentTime = 0f; }
            Action action = pending;
            pending = null;
            action?.Invoke();
            float dt = Time.deltaTime * playbackSpeed;
            currentTime += dt;
            if (!fading) return;
            nextTime += dt;
            fadeElapsed += dt;
            if (fadeElapsed < fadeLength) return;
            current = next;
            currentTime = nextTime;
            fading = false;
        }
    }
}
