// Stand-in for Unity's web requests (UnityWebRequest, UnityWebRequestMultimedia,
// DownloadHandlerAudioClip): here only local file:// addresses, and audio decoded from WAV into an
// AudioClip. Not Unity's code.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Requests here finish synchronously: SendWebRequest reads a local file, hands the bytes to
    /// the audio handler and sets result and error before returning an operation that is always
    /// done, unlike Unity, which downloads over time and also reaches network hosts.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        internal string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal DownloadHandlerAudioClip handler;

        internal UnityWebRequest(string url) { this.url = url; }

        /// <summary>Reads the file at once; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            byte[] data = null;
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("only local files can be reached");
                data = File.ReadAllBytes(uri.LocalPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            if (data != null)
            {
                string failure = handler.Receive(data);
                result = failure == null ? Result.Success : Result.DataProcessingError;
                error = failure;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri) { handler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public class DownloadHandlerAudioClip
    {
        private readonly string uri;
        private readonly AudioType type;
        private AudioClip clip;

        internal DownloadHandlerAudioClip(string uri, AudioType audioType)
        {
            this.uri = uri;
            type = audioType;
        }

        public static AudioClip GetContent(UnityWebRequest www) => www.handler?.clip;

        /// <summary>Decodes what arrived; returns the error text, or null when a clip was made.</summary>
        internal string Receive(byte[] data)
        {
            if (type != AudioType.WAV) return "Audio of type " + type + " cannot be decoded here";
            if (!Wav.TryRead(data, out int frames, out int channels, out int frequency, out string failure)) return failure;
            // Only the WAV header is read: the clip gets name, frame count, channels and frequency
            // but no sample data, unlike Unity's decoded clip.
            clip = AudioClip.Create(Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath), frames, channels, frequency, false);
            return null;
        }
    }

    /// <summary>RIFF WAVE reader: the format (PCM 8 to 32-bit, or 32-bit float) and the length of the data.</summary>
    internal static class Wav
    {
        public static bool TryRead(byte[] d, out int frames, out int channels, out int frequency, out string failure)
        {
            frames = 0; channels = 0; frequency = 0; failure = null;
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            {
                failure = "Not a WAV file";
                return false;
            }
            int format = 0, bits = 0, pos = 12;
            while (pos + 8 <= d.Length)
            {
                string id = Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > d.Length) size = d.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(d, body);
                    channels = BitConverter.ToInt16(d, body + 2);
                    frequency = BitConverter.ToInt32(d, body + 4);
                    bits = BitConverter.ToInt16(d, body + 14);
                }
                else if (id == "data")
                {
                    bool known = (format == 1 && bits >= 8 && bits <= 32 && bits % 8 == 0) || (format == 3 && bits == 32);
                    if (!known || channels <= 0 || frequency <= 0) break;
                    frames = size / (bits / 8 * channels);
                    if (frames == 0) { failure = "WAV has no samples"; return false; }
                    return true;
                }
                pos = body + size + (size & 1);
            }
            failure = "Unsupported or broken WAV data";
            return false;
        }
    }
}
