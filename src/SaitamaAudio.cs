/*
 * Loads audio files from disk into Unity clips, caching one entry per path, and plays them as
 * short non-positional one-shots or as a single music track. Load picks the audio type from the
 * file extension, reads the file through UnityWebRequest, waits for it, and caches the result even
 * when it is null. A missing or broken file is therefore read only once, and its warning is logged
 * at most once. musicObject and musicSource hold the current track, which PlayMusic replaces and
 * SetMusicVolume and StopMusic act on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    public static class SaitamaAudio
    {
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static GameObject musicObject;
        private static AudioSource musicSource;

        private static AudioType TypeFor(string path)
        {
            // Any extension other than .mp3 or .ogg, including none, is read as WAV.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".mp3") return AudioType.MPEG;
            if (ext == ".ogg") return AudioType.OGGVORBIS;
            return AudioType.WAV;
        }

        private static AudioClip Load(string path)
        {
            // A cached null is returned too, so a failed path is not read again.
            if (clips.TryGetValue(path, out AudioClip cached)) return cached;
            AudioClip clip = null;
            try
            {
                if (File.Exists(path))
                {
                    // The file path is turned into a URI for the request. A relative path makes
                    // the Uri constructor throw, which lands in the catch below.
                    using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(
                        new Uri(path).AbsoluteUri, TypeFor(path)))
                    {
                        UnityWebRequestAsyncOperation op = req.SendWebRequest();
                        // Waits for the request here, so the clip is ready when Load returns.
                        while (!op.isDone) { }
                        if (req.result == UnityWebRequest.Result.Success)
                            clip = DownloadHandlerAudioClip.GetContent(req);
                        else if (warned.Add(path))
                            LimiterSystem.Log.LogWarning(
                                "Звук не загрузился: " + path + " (" + req.error + ")");
                    }
                }
            }
            catch (Exception e)
            {
                if (warned.Add(path))
                    LimiterSystem.Log.LogWarning("Звук не загрузился: " + path + " (" + e.Message + ")");
            }
            // Stores null on failure as well as the clip on success.
            clips[path] = clip;
            return clip;
        }

        public static void PlayOneShot(string path, float gain)
        {
            AudioClip clip = Load(path);
            // A gain of zero or below plays nothing; a gain above 1 is clamped to full volume.
            if (!clip || gain <= 0f) return;
            GameObject go = new GameObject("SaitamaSound");
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.volume = Mathf.Clamp01(gain);
            src.clip = clip;
            src.Play();
            // The temporary object lives 0.5 s past the clip length.
            UnityEngine.Object.Destroy(go, clip.length + 0.5f);
        }

        public static bool PlayMusic(string path, float gain)
        {
            AudioClip clip = Load(path);
            if (!clip) return false;
            // Removes any current track first, so only one music object exists at a time.
            StopMusic();
            musicObject = new GameObject("SaitamaMusic");
            musicSource = musicObject.AddComponent<AudioSource>();
            musicSource.spatialBlend = 0f;
            musicSource.loop = false;           // длинный бой слушают один раз
            musicSource.clip = clip;
            musicSource.volume = Mathf.Clamp01(gain);
            musicSource.Play();
            return true;
        }

        public static void SetMusicVolume(float gain)
        {
            // Does nothing when no music is playing.
            if (musicSource) musicSource.volume = Mathf.Clamp01(gain);
        }

        public static void StopMusic()
        {
            if (musicObject) UnityEngine.Object.Destroy(musicObject);
            musicObject = null;
            musicSource = null;
        }
    }
}
