// Stand-in for the game's (RoR2) run: Run (the current run, its clock, stage count, difficulty
// coefficient and spawn random numbers, the run start and end events) and Xoroshiro128Plus, the
// game's random number generator. Not the game's code.
using System;
using UnityEngine;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        /// <summary>Difficulty scaling of the chosen difficulty (1 easy, 2 normal, 3 hard).</summary>
        internal float difficultyScaling = 2f;
        internal ulong seed;

        public Xoroshiro128Plus spawnRng { get; private set; }
        /// <summary>Seconds of game time since the run started.</summary>
        public float fixedTime { get; private set; }
        public int stageClearCount { get; internal set; }

        /// <summary>Grows with time and with every stage cleared.</summary>
        public float difficultyCoefficient { get; private set; } = 1f;

        private void Awake()
        {
            instance = this;
        }

        /// <summary>Starts the run's clock and random numbers, then tells everyone (GameHost.StartRun calls it).</summary>
        internal void Begin()
        {
            spawnRng = new Xoroshiro128Plus(seed);
            RecalculateDifficulty();
            onRunStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            RecalculateDifficulty();
        }

        internal void RecalculateDifficulty()
        {
            float minutes = fixedTime / 60f;
            difficultyCoefficient = (1f + 0.0506f * difficultyScaling * minutes) * Mathf.Pow(1.15f, stageClearCount);
        }

        private void OnDestroy()
        {
            if (instance != this) return;
            instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        internal static void ClearEvents()
        {
            onRunStartGlobal = null;
            onRunDestroyGlobal = null;
        }
    }

    /// <summary>The xoroshiro128+ generator, seeded through splitmix64.</summary>
    public partial class Xoroshiro128Plus
    {
        private ulong state0, state1;

        public Xoroshiro128Plus(ulong seed)
        {
            ulong x = seed;
            state0 = SplitMix(ref x);
            state1 = SplitMix(ref x);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong RotateLeft(ulong x, int k) => (x << k) | (x >> (64 - k));

        internal ulong Next()
        {
            ulong s0 = state0, s1 = state1;
            ulong result = s0 + s1;
            s1 ^= s0;
            state0 = RotateLeft(s0, 24) ^ s1 ^ (s1 << 16);
            state1 = RotateLeft(s1, 37);
            return result;
        }

        /// <summary>A float in [0, 1).</summary>
        internal float nextNormalizedFloat => (Next() >> 40) / 16777216f;

        internal float RangeFloat(float minInclusive, float maxExclusive)
            => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;
    }
}
