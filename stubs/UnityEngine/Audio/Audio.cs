// Stand-in for Unity's engine: AudioClip, AudioSource and AudioType. No sound is output: a source
// keeps its clip and settings, and every Play is noted in HostLoop.SoundsPlayed with the real time
// it started (as Unity's audio, which game time does not slow). Not Unity's code.
namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed partial class AudioClip : Object
    {
        private int samples, frequency;

        private AudioClip() { }

        /// <summary>Seconds of sound: samples per channel over the sample rate.</summary>
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>A clip of lengthSamples samples per channel at frequency Hz (how the audio loader makes its clips).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new System.ArgumentException("Length of created clip, channels and frequency must be larger than 0.");
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public partial class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip audioClip;
        [SerializeField] private float vol = 1f, blend;
        [SerializeField] private bool looped;
        private float startedAt;

        public AudioClip clip { get => audioClip; set => audioClip = value; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public bool loop { get => looped; set => looped = value; }

        public void Play()
        {
            if (!audioClip || !isActiveAndEnabled) return;
            startedAt = Time.unscaledTime;
            HostLoop.SoundsPlayed.Add(new HostLoop.SoundPlay { clip = audioClip, volume = vol, source = this, time = startedAt });
        }
    }
}
