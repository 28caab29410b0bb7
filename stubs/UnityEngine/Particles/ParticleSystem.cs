// Stand-in for Unity's engine: ParticleSystem with the modules the mod sets, EmitParams,
// ParticleSystemRenderer, Gradient and AnimationCurve. Emitted particles really exist: they age,
// move under their velocity, gravity and velocity limit, and die; particleCount counts the live
// ones. Colour, size and rotation are kept as emitted (nothing is drawn). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Particles live in a list and are advanced lazily: particleCount and Emit first run Simulate,
    /// which steps the time since the last call in slices of at most 0.02 s, whereas Unity advances
    /// its particles every frame. The module structs are thin views that read and write the
    /// system's serialized fields, so a copied module still changes the system, as in Unity.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }

    public struct Keyframe
    {
        internal float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        internal Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        private readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>Hermite interpolation between the keys, held flat outside them.</summary>
        internal float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            Keyframe last = keys[keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (keys[i].time < time) i++;
            Keyframe a = keys[i - 1], b = keys[i];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                   + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        private GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        private enum MinMaxCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }

        [Serializable]
        public struct MinMaxCurve
        {
            private MinMaxCurveMode curveMode;
            private float constantMin, constantMax, multiplier;
            private AnimationCurve shape;

            public MinMaxCurve(float constant) : this() { curveMode = MinMaxCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                curveMode = MinMaxCurveMode.Curve; this.multiplier = multiplier; shape = curve;
            }
            public MinMaxCurve(float min, float max) : this() { curveMode = MinMaxCurveMode.TwoConstants; constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>A value at this point (0..1) of a particle's life, picking at random between two constants.</summary>
            internal float Sample(float lifeFraction)
            {
                switch (curveMode)
                {
                    case MinMaxCurveMode.Curve: return multiplier * (shape?.Evaluate(lifeFraction) ?? 0f);
                    // A new random value is drawn on every call, so a gravityModifier between two
                    // constants changes each step for the same particle, unlike Unity, which keeps
                    // one random value per particle.
                    case MinMaxCurveMode.TwoConstants: return Random.Range(constantMin, constantMax);
                    default: return constantMax;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            private Gradient gradient;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor, hasRotation;
            private Vector3 pos, vel;
            private float size, life, rot;
            private Color32 col;

            public Vector3 position { get => pos; set { pos = value; hasPosition = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVelocity = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
            public Color32 startColor { get => col; set { col = value; hasColor = true; } }
            public float rotation { get => rot; set { rot = value; hasRotation = true; } }
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            /// <summary>
            /// The simulation space is stored but never read: particles keep their emitted
            /// coordinates and never follow the transform, in either space.
            /// </summary>
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Mathf.Max(0, value); }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime_; set => s.colorOverLifetime_ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime_; set => s.sizeOverLifetime_ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limitEnabled; set => s.limitEnabled = value; }
            public MinMaxCurve limit { get => s.speedLimit; set => s.speedLimit = value; }
            public float dampen { get => s.dampen; set => s.dampen = Mathf.Clamp01(value); }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        private struct Particle
        {
            public Vector3 position, velocity;
            public float size, rotation, lifetime, age;
            public Color32 color;
        }

        // The settings, serialized so that a copied effect keeps them, as in Unity.
        [SerializeField] private bool loop = true, playOnAwake = true;
        [SerializeField] private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        [SerializeField] private int maxParticles = 1000;
        [SerializeField] private MinMaxCurve gravityModifier = 0f, startLifetime = 5f, startSize = 1f;
        [SerializeField] private bool emissionEnabled = true, shapeEnabled = true;
        [SerializeField] private bool colorEnabled, sizeEnabled, limitEnabled, rotationEnabled;
        [SerializeField] private MinMaxGradient colorOverLifetime_;
        [SerializeField] private MinMaxCurve sizeOverLifetime_ = 1f, speedLimit = 1f, rotationZ = 0f;
        [SerializeField] private float dampen;

        private readonly List<Particle> particles = new List<Particle>();
        private float simulatedUntil = float.NaN;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        /// <summary>The particles alive now.</summary>
        public int particleCount { get { Simulate(); return particles.Count; } }

        /// <summary>
        /// Starts the system's own emission in Unity. This stand-in has no emission over time
        /// (the mod turns it off and emits by hand), and Emit works playing or not, as in Unity.
        /// </summary>
        public void Play() { }

        /// <summary>Stops emitting and (StopEmittingAndClear) removes the live particles, of the children too.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                ps.particles.Clear();
        }

        /// <summary>Emits count particles now; the parameters set in emitParams override the main module's.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
            {
                // Unset parameters fall back to the origin and zero velocity, not to the shape
                // module and a start speed as in Unity; shapeEnabled is never read.
                var p = new Particle
                {
                    position = emitParams.hasPosition ? emitParams.position : Vector3.zero,
                    velocity = emitParams.hasVelocity ? emitParams.velocity : Vector3.zero,
                    size = emitParams.hasSize ? emitParams.startSize : startSize.Sample(0f),
                    lifetime = emitParams.hasLifetime ? emitParams.startLifetime : startLifetime.Sample(0f),
                    color = emitParams.hasColor ? emitParams.startColor : new Color32(255, 255, 255, 255),
                    rotation = emitParams.hasRotation ? emitParams.rotation : 0f,
                };
                if (p.lifetime > 0f) particles.Add(p);
            }
        }

        /// <summary>
        /// Brings the particles up to the current game time in steps of at most 0.02 s: they age,
        /// gravity and the velocity limit act, they move, and the expired ones are removed. Runs
        /// only while the object is active, as Unity's simulation does.
        /// </summary>
        private void Simulate()
        {
            float now = Time.time;
            if (float.IsNaN(simulatedUntil) || !gameObject.activeInHierarchy || particles.Count == 0) { simulatedUntil = now; return; }
            float remaining = now - simulatedUntil;
            simulatedUntil = now;
            while (remaining > 1e-6f)
            {
                float dt = Mathf.Min(0.02f, remaining);
                remaining -= dt;
                for (int i = particles.Count - 1; i >= 0; i--)
                {
                    Particle p = particles[i];
                    p.age += dt;
                    if (p.age >= p.lifetime) { particles.RemoveAt(i); continue; }
                    float life = p.age / p.lifetime;
                    p.velocity += Physics.gravity * gravityModifier.Sample(life) * dt;
                    if (limitEnabled)
                    {
                        float limit = speedLimit.Sample(life), speed = p.velocity.magnitude;
                        if (speed > limit) p.velocity = p.velocity.normalized * Mathf.Lerp(speed, limit, dampen);
                    }
                    p.position += p.velocity * dt;
                    particles[i] = p;
                }
            }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        [SerializeField] private ParticleSystemRenderMode mode = ParticleSystemRenderMode.Billboard;
        [SerializeField] private float length = 2f, velocity;

        public ParticleSystemRenderMode renderMode { get => mode; set => mode = value; }
        public float lengthScale { get => length; set => length = value; }
        public float velocityScale { get => velocity; set => velocity = value; }
    }
}
