/*
 * Plays a music file from the plugin's sounds folder through Windows MCI on the Windows player,
 * and otherwise through SaitamaAudio. The static isOpen and useUnity flags record which backend
 * Play opened, so SetVolume and Stop act on that backend. Play does nothing while music is open,
 * so Stop has to come first to restart it. Volume is recomputed from the mod's slider and the
 * game's master and music volumes on every call.
 */
using UnityEngine;

namespace SaitamaMod
{
    public static class SaitamaMusic
    {
        // MP3 через MCI — Unity не умеет MP3; alias позволяет выключить по имени
        private const string Alias = "saitama_select_music";
        /// <summary>
        /// True from a successful Play until Stop; SetVolume and Stop do nothing while it is false.
        /// </summary>
        private static bool isOpen;
        /// <summary>
        /// True when SaitamaAudio, not MCI, is playing the current music.
        /// </summary>
        private static bool useUnity;

        [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "mciSendString", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int mciSendString(string command, System.Text.StringBuilder returnValue,
            int returnLength, System.IntPtr callback);

        /// <summary>
        /// Limits the missing-file warning to one per session.
        /// </summary>
        private static bool warned;

        // итог = наш ползунок × громкость музыки в настройках RoR × общая
        private static float Gain()
        {
            float master = FxSystem.ReadGameVolume("volume_master");
            float music = FxSystem.ReadGameVolume("volume_music");
            return Mathf.Clamp01(SaitamaModelSystem.MusicVolume.Value * master * music);
        }

        public static void Play()
        {
            if (isOpen) return;
            if (SaitamaModelSystem.MusicEnabled == null || !SaitamaModelSystem.MusicEnabled.Value) return;

            try
            {
                string file = SaitamaModelSystem.MusicFile.Value;
                string dir = System.IO.Path.Combine(SaitamaModelSystem.PluginDir, "sounds");

                // MP3 или WAV — берём что есть рядом
                string path = null;
                // MP3 is preferred when both files exist.
                string[] tried = { ".mp3", ".wav" };
                foreach (string ext in tried)
                {
                    string p = System.IO.Path.Combine(dir, file + ext);
                    if (System.IO.File.Exists(p)) { path = p; break; }
                }
                if (path == null)
                {
                    if (!warned)
                    {
                        warned = true;
                        LimiterSystem.Log.LogWarning("Музыка: файл " + System.IO.Path.Combine(dir, file) + ".mp3/.wav не найден");
                    }

                    return;
                }

                // Starting at -1 sends non-Windows players and forced Unity audio straight to the
                // fallback.
                int err = -1;

                // ForceUnityAudio (если включён) пропускает MCI
                if (UnityEngine.Application.platform == RuntimePlatform.WindowsPlayer
                    && (FxSystem.ForceUnityAudio == null || !FxSystem.ForceUnityAudio.Value))
                {
                    // Opens as mpegvideo first and retries without a type; either success returns
                    // 0.
                    err = mciSendString("open \"" + path + "\" type mpegvideo alias " + Alias, null, 0,
                        System.IntPtr.Zero);
                    if (err != 0) err = mciSendString("open \"" + path + "\" alias " + Alias, null, 0,
                        System.IntPtr.Zero);
                }

                if (err != 0)
                {
                    // нет MCI — собственный плеер
                    if (SaitamaAudio.PlayMusic(path, Gain())) { isOpen = true; useUnity = true; }
                    return;
                }

                isOpen = true;
                useUnity = false;
                SetVolume();
                mciSendString("play " + Alias + " from 0", null, 0, System.IntPtr.Zero);
            }
            catch (System.Exception ex)
            {
                LimiterSystem.Log.LogWarning("Музыка не запустилась: " + ex.Message);
            }
        }

        public static void SetVolume()
        {
            if (!isOpen) return;
            if (useUnity)
            {
                SaitamaAudio.SetMusicVolume(Gain());
                return;
            }

            // MCI volume runs from 0 to 1000, so a gain of 0.5 becomes 500.
            int v = Mathf.RoundToInt(Gain() * 1000f);
            mciSendString("setaudio " + Alias + " volume to " + v, null, 0, System.IntPtr.Zero);
        }

        public static void Stop()
        {
            if (!isOpen) return;
            // Cleared before closing, so the state counts as stopped even if the MCI calls throw;
            // those exceptions are ignored.
            isOpen = false;
            if (useUnity) { SaitamaAudio.StopMusic(); useUnity = false; return; }
            try
            {
                mciSendString("stop " + Alias, null, 0, System.IntPtr.Zero);
                mciSendString("close " + Alias, null, 0, System.IntPtr.Zero);
            }
            catch (System.Exception)
            {
            }
        }
    }
}
