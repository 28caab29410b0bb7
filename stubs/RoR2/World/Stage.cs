// Stand-in for the game's (RoR2) stages: Stage (the stage being played, its begin event), SceneInfo
// and SceneDef (which scene this is and whether it is a stage or an intermission) and
// ClassicStageInfo (the stage's monster director settings). Not the game's code.
using System;
using UnityEngine;

namespace RoR2
{
    public enum SceneType { Stage = 1, Intermission = 3 }

    public partial class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;
    }

    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;

        public SceneDef sceneDef;
        /// <summary>Where players' bodies appear on this stage.</summary>
        internal Vector3 spawnPosition;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>The stage has started on the server (GameHost calls it once the stage is built).</summary>
        internal void BeginServer() => onServerStageBegin?.Invoke(this);

        internal static void ClearEvents() => onServerStageBegin = null;
    }
}
