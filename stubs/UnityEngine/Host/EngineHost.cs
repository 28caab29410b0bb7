// Stand-in for Unity's engine: the host's side of the rendering, GUI, audio and asset stand-ins.
// EngineHost is the one marked place of what a host or test needs and Unity's API lacks. Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The host's part of the engine's outputs (no Unity API has it): what the GUI drew in this
    /// frame's repaint pass, which clips audio sources played, and the assets a host declares loaded
    /// (found by Resources.FindObjectsOfTypeAll).
    /// </summary>
    public static class EngineHost
    {
        public struct GuiDraw
        {
            public Rect rect;
            /// <summary>The texture of a DrawTexture, null for a Label.</summary>
            public Texture texture;
            /// <summary>The text of a Label, null for a DrawTexture.</summary>
            public string text;
            public GUIStyle style;
            public ScaleMode scaleMode;
            public Color color;
            public Matrix4x4 matrix;
            public int depth;
        }

        public struct SoundPlay
        {
            public AudioClip clip;
            public float volume;
            public AudioSource source;
            /// <summary>Time.unscaledTime when it started.</summary>
            public float time;
        }

        /// <summary>Everything GUI.DrawTexture and GUI.Label drew since the current repaint pass began.</summary>
        public static readonly List<GuiDraw> GuiDrawn = new List<GuiDraw>();

        /// <summary>Every AudioSource.Play with a clip, oldest first; a host clears it when it likes.</summary>
        public static readonly List<SoundPlay> SoundsPlayed = new List<SoundPlay>();

        internal static readonly List<Object> loadedAssets = new List<Object>();

        /// <summary>Declares an asset loaded in memory (a spawn card, a material...), as the game's loading would.</summary>
        public static void RegisterAsset(Object asset)
        {
            if (asset && !loadedAssets.Contains(asset)) loadedAssets.Add(asset);
        }
    }
}
