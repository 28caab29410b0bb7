// Stand-in for Unity's engine: Time, Input and the player loop. HostLoop is the one marked place of
// what a host needs and Unity's API lacks: advance frames, press and hold keys, reset the scene.
// Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static float scaledTime, unscaledNow, fixedNow, delta, unscaledDelta;
        internal static bool inFixedStep;
        private static float scale = 1f;

        public static float time => inFixedStep ? fixedNow : scaledTime;
        public static float fixedTime => fixedNow;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledTime => unscaledNow;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeScale
        {
            get => scale;
            set { if (value < 0f) throw new ArgumentException("Time.timeScale is out of range."); scale = value; }
        }
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public partial class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public static partial class GUI
    {
        internal static void StartRepaint() => OnStartRepaint();
        static partial void OnStartRepaint();
    }

    /// <summary>
    /// The host's part of the engine (no Unity API has it): the frame loop that calls the scripts,
    /// the keyboard, a clean slate for the next session, scene changes, and what the GUI drew, which
    /// clips played and which assets are loaded.
    /// </summary>
    public static partial class HostLoop
    {
        public static float FrameSeconds = 1f / 60f;
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<(Object target, float at)> destroyQueue = new List<(Object, float)>();
        private static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>(), pendingUp = new HashSet<KeyCode>(), taps = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;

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
    

        private static int sceneLoads;

        /// <summary>
        /// Leaves the current scene (every root not kept by DontDestroyOnLoad is destroyed) and makes
        /// the named one active, with a new handle.
        /// </summary>
        public static SceneManagement.Scene LoadScene(string name)
        {
            GameObject.UnloadScene();
            SceneManagement.SceneManager.active = new SceneManagement.Scene(name, ++sceneLoads);
            return SceneManagement.SceneManager.active;
        }

        /// <summary>Presses a key for one frame: down, held, then up on the next.</summary>
        public static void Press(KeyCode key) { pendingDown.Add(key); taps.Add(key); }
        /// <summary>Holds a key until Release.</summary>
        public static void Hold(KeyCode key) { if (!Input.held.Contains(key)) pendingDown.Add(key); }
        public static void Release(KeyCode key) { pendingUp.Add(key); }

        /// <summary>Runs frames until this many seconds of unscaled time have passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++) Step();
        }

        public static void Step() => Step(FrameSeconds);

        /// <summary>One frame of the player loop: fixed steps, Start, Update, LateUpdate, destroys, OnGUI.</summary>
        public static void Step(float realSeconds)
        {
            Input.down = new HashSet<KeyCode>(pendingDown);
            Input.up = new HashSet<KeyCode>(pendingUp);
            foreach (KeyCode k in pendingDown) Input.held.Add(k);
            foreach (KeyCode k in pendingUp) Input.held.Remove(k);
            pendingDown.Clear(); pendingUp.Clear();

            Time.frameCount++;
            Time.unscaledDelta = realSeconds;
            Time.unscaledNow += realSeconds;
            Time.delta = realSeconds * Time.timeScale;
            Time.scaledTime += Time.delta;

            fixedAccumulator += Time.delta;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    StartPending();
                    Broadcast("FixedUpdate");
                    Physics.Step();
                }
                finally { Time.inFixedStep = false; }
            }
            StartPending();
            Broadcast("Update");
            Broadcast("LateUpdate");
            RunDestroys();
            GUI.StartRepaint();
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
            Event.current = null;

            foreach (KeyCode k in taps) pendingUp.Add(k);
            taps.Clear();
        }

        /// <summary>Destroys every object and restarts the clocks and the keyboard.</summary>
        public static void Reset()
        {
            GameObject.DestroyAll();
            behaviours.Clear();
            destroyQueue.Clear();
            pendingDown.Clear(); pendingUp.Clear(); taps.Clear();
            Input.held.Clear(); Input.down.Clear(); Input.up.Clear();
            GuiDrawn.Clear(); SoundsPlayed.Clear(); loadedAssets.Clear();
            Time.scaledTime = Time.unscaledNow = Time.fixedNow = Time.delta = Time.unscaledDelta = 0f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            fixedAccumulator = 0f;
        }

        internal static void Track(Behaviour b) => behaviours.Add(b);

        internal static void ScheduleDestroy(Object target, float at)
        {
            if (at <= Time.time && !(target is GameObject) && !(target is Component)) { target.DestroyNow(); return; }
            destroyQueue.Add((target, at));
        }

        private static void RunDestroys()
        {
            foreach (var entry in destroyQueue.ToArray())
            {
                if (entry.at > Time.time) continue;
                destroyQueue.Remove(entry);
                if (entry.target) entry.target.DestroyNow();
            }
        }

        private static IEnumerable<Behaviour> Live()
        {
            behaviours.RemoveAll(b => !b);
            return behaviours.Where(b => b.isActiveAndEnabled && b.enabledCalled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray();
        }

        private static void StartPending()
        {
            foreach (Behaviour b in Live())
            {
                if (b.started || !b) continue;
                b.started = true;
                Call(b, "Start");
            }
        }

        private static void Broadcast(string method)
        {
            foreach (Behaviour b in Live())
                if (b && b.started && b.isActiveAndEnabled) Call(b, method);
        }

        /// <summary>Calls a parameterless message method (Awake, Update...) as Unity does: any visibility, logged on error.</summary>
        internal static void Call(Behaviour target, string method)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo Find(Type type, string method)
        {
            if (methods.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            methods[(type, method)] = found;
            return found;
        }
    }
}
