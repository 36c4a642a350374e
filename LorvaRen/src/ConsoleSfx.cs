using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorvaRen
{
    public enum BootSoundChoice { None, BuiltIn, Custom }

    /// <summary>
    /// Console-style UI sounds, the custom boot, click and tab sounds, card preview music and the
    /// spoken start-up greeting. The window copies its settings into the static fields below
    /// (SyncPersonalizationToRuntime). Built-in sounds are synthesised here and played through
    /// the output device the host's audio engine uses; user files play through WPF's MediaPlayer
    /// and must be started on the UI thread.
    /// </summary>
    public static class ConsoleSfx
    {
        public static bool BootSoundEnabled = true;
        public static bool MenuSfxEnabled = true;
        public static int SfxVolumePercent = 65;
        // 0 female, 1 male, 2 the system's voice for the language.
        public static int VoiceGender = 0;
        public static string CustomBootSoundPath = "";
        public static int CustomBootLimitSeconds = 6;
        public static bool CustomBootContinueAfterLimit = false;
        public static bool CustomBootSoundMuted = false;
        public static string CustomClickSoundPath = "";
        public static string CustomTabSoundPath = "";
        public static bool CardMusicEnabled = true;

        private const int Rate = 44100;

        public static void PlayConfirm(LibretroHost host) { PlayUi(host, CustomClickSoundPath, "confirm"); }
        public static void PlayTick(LibretroHost host) { PlayUi(host, CustomClickSoundPath, "tick"); }
        public static void PlayBack(LibretroHost host) { PlayUi(host, null, "back"); }
        public static void PlayTab(LibretroHost host, int direction) { PlayUi(host, CustomTabSoundPath, direction < 0 ? "tab-" : "tab+"); }
        public static void PlayLaunch(LibretroHost host) { PlayUi(host, null, "launch"); }
        public static void PlayTrophy() { PlayUi(null, null, "trophy"); }

        private static void PlayUi(LibretroHost host, string customPath, string kind)
        {
            if (!MenuSfxEnabled) return;
            try
            {
                if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath))
                {
                    Media.PlayUi(customPath, Volume());
                    return;
                }
                // Built-in sounds follow the output device picked for the game's audio; -1 is the
                // default device.
                int dev = (host != null && host.AudioEngine != null) ? host.AudioEngine.ActiveDeviceId : -1;
                WaveOut.Play(RenderBuiltInWav(kind, SfxVolumePercent), dev);
            }
            catch { }
        }

        /// <summary>
        /// A preview plays even when the boot sound is turned off.
        /// </summary>
        public static void PlayBoot(bool isPreview)
        {
            int cutoffMs;
            BootSoundChoice choice = ResolveBootSound(isPreview, out cutoffMs);
            try
            {
                StopCustomBootSound();
                if (choice == BootSoundChoice.Custom) Media.PlayBoot(CustomBootSoundPath, Volume(), cutoffMs);
                else if (choice == BootSoundChoice.BuiltIn) WaveOut.Play(RenderBuiltInWav("boot", SfxVolumePercent), -1);
            }
            catch { }
        }

        /// <summary>
        /// Which boot sound plays. A custom sound only counts while its file exists; a muted one
        /// plays nothing rather than the built-in chime. cutoffMs is where a custom sound stops:
        /// the time limit, or 0 when it may continue after the limit.
        /// </summary>
        public static BootSoundChoice ResolveBootSound(bool isPreview, out int cutoffMs)
        {
            cutoffMs = CustomBootContinueAfterLimit ? 0 : CustomBootLimitSeconds * 1000;
            if (!BootSoundEnabled && !isPreview) return BootSoundChoice.None;
            if (string.IsNullOrWhiteSpace(CustomBootSoundPath) || !File.Exists(CustomBootSoundPath)) return BootSoundChoice.BuiltIn;
            return CustomBootSoundMuted ? BootSoundChoice.None : BootSoundChoice.Custom;
        }

        public static void StopCustomBootSound() { try { Media.StopBoot(); } catch { } }
        public static void StopCustomUiSound() { try { Media.StopUi(); } catch { } }

        /// <summary>
        /// Loops the game's preview track while its card is highlighted. The same track already
        /// playing keeps playing; no track, or card music turned off, stops it.
        /// </summary>
        public static void PlayCardPreviewMusic(string path)
        {
            try
            {
                if (!CardMusicEnabled || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { Media.StopMusic(); return; }
                Media.PlayMusic(path, Volume());
            }
            catch { }
        }

        public static void StopCardPreviewMusic() { try { Media.StopMusic(); } catch { } }

        /// <summary>
        /// Length of an audio or video file, read by opening it in a MediaPlayer (UI thread only).
        /// False when the file is missing, cannot be opened or reports no length.
        /// </summary>
        public static bool ProbeAudioDurationSeconds(string path, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try { return Media.Probe(path, out seconds); } catch { return false; }
        }

        private static double Volume() { return Math.Max(0, Math.Min(100, SfxVolumePercent)) / 100.0; }

        // ---- Built-in sounds ----

        // Each note: frequency (Hz), start (s), length (s), amplitude, FM ratio, FM depth,
        // attack (s). The FM partial gives the bell-like sounds their shimmer.
        private static readonly Dictionary<string, double[][]> Notes = new Dictionary<string, double[][]>
        {
            { "tick", new[] { new[] { 1760.0, 0, 0.03, 0.35, 0, 0, 0.002 } } },
            { "confirm", new[] { new[] { 1046.5, 0, 0.07, 0.45, 2, 0.3, 0.004 }, new[] { 1568.0, 0.045, 0.09, 0.4, 2, 0.3, 0.004 } } },
            { "back", new[] { new[] { 880.0, 0, 0.07, 0.4, 2, 0.3, 0.004 }, new[] { 587.33, 0.05, 0.1, 0.4, 2, 0.3, 0.004 } } },
            { "tab+", new[] { new[] { 1318.5, 0, 0.05, 0.35, 1, 0.2, 0.003 } } },
            { "tab-", new[] { new[] { 1174.7, 0, 0.05, 0.35, 1, 0.2, 0.003 } } },
            { "launch", new[] { new[] { 523.25, 0, 0.12, 0.3, 2, 0.5, 0.005 }, new[] { 659.25, 0.07, 0.12, 0.3, 2, 0.5, 0.005 }, new[] { 783.99, 0.14, 0.12, 0.3, 2, 0.5, 0.005 }, new[] { 1046.5, 0.21, 0.6, 0.35, 2, 0.8, 0.005 } } },
            { "trophy", new[] { new[] { 1568.0, 0, 1.0, 0.4, 3.5, 2, 0.003 }, new[] { 2093.0, 0.12, 1.0, 0.3, 3.5, 2, 0.003 } } },
            { "boot", new[] { new[] { 261.63, 0, 1.6, 0.2, 1, 0.8, 0.12 }, new[] { 392.0, 0.08, 1.55, 0.2, 1, 0.8, 0.12 }, new[] { 523.25, 0.16, 1.5, 0.2, 1, 0.8, 0.12 }, new[] { 659.25, 0.24, 1.45, 0.18, 1, 0.8, 0.12 } } }
        };

        /// <summary>
        /// One built-in sound (confirm, tick, back, tab+, tab-, launch, trophy, boot) as a 16-bit
        /// mono 44.1 kHz PCM WAV file in memory, scaled to volumePercent.
        /// </summary>
        public static byte[] RenderBuiltInWav(string kind, int volumePercent)
        {
            double[][] notes = Notes[kind];
            double gain = Math.Max(0, Math.Min(100, volumePercent)) / 100.0;
            double total = 0;
            foreach (double[] n in notes) total = Math.Max(total, n[1] + n[2]);
            int count = (int)(total * Rate) + Rate / 50;
            byte[] wav = new byte[44 + count * 2];
            for (int i = 0; i < count; i++)
            {
                double t = (double)i / Rate, s = 0;
                foreach (double[] n in notes)
                {
                    double nt = t - n[1];
                    if (nt < 0 || nt >= n[2]) continue;
                    // Linear attack, then an exponential decay to about -60 dB at the note's end.
                    double env = Math.Min(1.0, nt / n[6]) * Math.Exp(-6.9 * nt / n[2]);
                    double mod = n[5] * Math.Exp(-3 * nt / n[2]) * Math.Sin(2 * Math.PI * n[0] * n[4] * nt);
                    s += n[3] * env * Math.Sin(2 * Math.PI * n[0] * nt + mod);
                }
                short v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, s * gain * 32767));
                wav[44 + i * 2] = (byte)v;
                wav[45 + i * 2] = (byte)(v >> 8);
            }
            WriteWavHeader(wav, count * 2);
            return wav;
        }

        private static void WriteWavHeader(byte[] wav, int dataLen)
        {
            Action<int, string> tag = (o, s) => Encoding.ASCII.GetBytes(s, 0, 4, wav, o);
            Action<int, int> i32 = (o, v) => BitConverter.GetBytes(v).CopyTo(wav, o);
            Action<int, short> i16 = (o, v) => BitConverter.GetBytes(v).CopyTo(wav, o);
            tag(0, "RIFF"); i32(4, 36 + dataLen); tag(8, "WAVE");
            tag(12, "fmt "); i32(16, 16); i16(20, 1); i16(22, 1); i32(24, Rate); i32(28, Rate * 2); i16(32, 2); i16(34, 16);
            tag(36, "data"); i32(40, dataLen);
        }

        // ---- Voice greeting ----

        /// <summary>
        /// The user name as it can be spoken: letters, digits, apostrophes, hyphens and dots are
        /// kept, anything else (emoji, symbols, markup) becomes a space, runs of spaces collapse,
        /// and the result is at most 32 characters.
        /// </summary>
        public static string SanitizeSpokenUserName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                bool keep = char.IsLetterOrDigit(c) || c == '\'' || c == '-' || c == '.';
                if (keep) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
            }
            string s = sb.ToString().Trim(' ', '-', '.', '\'');
            if (s.Length > 32) s = s.Substring(0, 32).TrimEnd(' ', '-', '.', '\'');
            return s;
        }

        public static string GetGreetingDisplaySentence(string userName, AppLang lang)
        {
            string name = SanitizeSpokenUserName(userName);
            return string.Format(Pick(lang, "Xoş gəldin, {0}!", "Welcome back, {0}!", "Tekrar hoş geldin, {0}!", "С возвращением, {0}!", "¡Bienvenido de nuevo, {0}!"), name);
        }

        public static string GetVoicePersonaLabel(AppLang lang, int gender)
        {
            if (gender == 1) return Pick(lang, "🥇 Kişi səsi", "🥇 Male voice", "🥇 Erkek sesi", "🥇 Мужской голос", "🥇 Voz masculina");
            if (gender == 2) return Pick(lang, "🌐 Dilin səsi", "🌐 Language voice", "🌐 Dilin sesi", "🌐 Голос языка", "🌐 Voz del idioma");
            return Pick(lang, "💅 Qadın səsi", "💅 Female voice", "💅 Kadın sesi", "💅 Женский голос", "💅 Voz femenina");
        }

        private static string Pick(AppLang lang, string az, string en, string tr, string ru, string es)
        {
            if (lang == AppLang.EN) return en;
            if (lang == AppLang.TR) return tr;
            if (lang == AppLang.RU) return ru;
            if (lang == AppLang.ES) return es;
            return az;
        }

        /// <summary>
        /// Speaks the greeting into saves/voice_cache in the background, so the start-up greeting
        /// plays without waiting for speech synthesis.
        /// </summary>
        public static void PrewarmVoiceGreetingCache(string baseDir, string userName, AppLang lang)
        {
            if (string.IsNullOrWhiteSpace(SanitizeSpokenUserName(userName))) return;
            string sentence = GetGreetingDisplaySentence(userName, lang);
            int gender = VoiceGender;
            Task.Run(() => Voice.EnsureFile(GreetingCachePath(baseDir, sentence, gender, lang), sentence, gender, lang));
        }

        /// <summary>
        /// Plays the greeting from the cache, speaking it first if needed. A preview restarts a
        /// greeting that is still playing; the start-up greeting does not interrupt one.
        /// </summary>
        public static void PlayStartupVoiceGreeting(string baseDir, string userName, AppLang lang, bool forcePreview)
        {
            if (string.IsNullOrWhiteSpace(SanitizeSpokenUserName(userName))) return;
            string sentence = GetGreetingDisplaySentence(userName, lang);
            int gender = VoiceGender;
            string path = GreetingCachePath(baseDir, sentence, gender, lang);
            Dispatcher ui = Dispatcher.CurrentDispatcher;
            Task.Run(() => Voice.EnsureFile(path, sentence, gender, lang)).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result)
                    ui.BeginInvoke(new Action(() => { try { Media.PlayGreeting(path, Volume(), forcePreview); } catch { } }));
            });
        }

        // The file name carries a hash of language, voice and sentence, so a change of any of
        // them speaks a new file.
        private static string GreetingCachePath(string baseDir, string sentence, int gender, AppLang lang)
        {
            byte[] h;
            using (SHA1 sha = SHA1.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes((int)lang + "|" + gender + "|" + sentence));
            return Path.Combine(baseDir, "saves", "voice_cache", "greeting_" + BitConverter.ToString(h, 0, 8).Replace("-", "").ToLowerInvariant() + ".wav");
        }

        private static class Voice
        {
            private static readonly object Gate = new object();

            public static bool EnsureFile(string path, string sentence, int gender, AppLang lang)
            {
                lock (Gate)
                {
                    if (File.Exists(path)) return true;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        string tmp = path + ".tmp";
                        using (var synth = new System.Speech.Synthesis.SpeechSynthesizer())
                        {
                            SelectVoice(synth, gender, lang);
                            synth.SetOutputToWaveFile(tmp);
                            synth.Speak(sentence);
                            synth.SetOutputToNull();
                        }
                        File.Move(tmp, path);
                        return true;
                    }
                    catch { return false; }
                }
            }

            // Prefers an installed voice of the UI language with the chosen gender, then any voice
            // of that language, then one of that gender; otherwise the system default speaks.
            private static void SelectVoice(System.Speech.Synthesis.SpeechSynthesizer synth, int gender, AppLang lang)
            {
                string code = Pick(lang, "az", "en", "tr", "ru", "es");
                var want = gender == 1 ? System.Speech.Synthesis.VoiceGender.Male : System.Speech.Synthesis.VoiceGender.Female;
                System.Speech.Synthesis.VoiceInfo byLang = null, byGender = null;
                foreach (var iv in synth.GetInstalledVoices())
                {
                    if (!iv.Enabled) continue;
                    var vi = iv.VoiceInfo;
                    bool langOk = vi.Culture != null && vi.Culture.TwoLetterISOLanguageName == code;
                    bool genderOk = gender == 2 || vi.Gender == want;
                    if (langOk && genderOk) { synth.SelectVoice(vi.Name); return; }
                    if (langOk && byLang == null) byLang = vi;
                    if (genderOk && byGender == null) byGender = vi;
                }
                if (byLang != null) synth.SelectVoice(byLang.Name);
                else if (byGender != null) synth.SelectVoice(byGender.Name);
            }
        }

        // ---- Players ----

        private static class Media
        {
            private static MediaPlayer ui, boot, music, greeting;
            private static DispatcherTimer bootCutoff;
            private static string musicPath;
            private static bool greetingPlaying;

            public static void PlayUi(string path, double volume)
            {
                StopUi();
                ui = Open(path, volume);
                ui.Play();
            }

            public static void StopUi() { Close(ref ui); }

            public static void PlayBoot(string path, double volume, int cutoffMs)
            {
                boot = Open(path, volume);
                if (cutoffMs > 0)
                {
                    bootCutoff = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(cutoffMs) };
                    bootCutoff.Tick += delegate { StopBoot(); };
                    bootCutoff.Start();
                }
                boot.Play();
            }

            public static void StopBoot()
            {
                if (bootCutoff != null) { bootCutoff.Stop(); bootCutoff = null; }
                Close(ref boot);
            }

            public static void PlayMusic(string path, double volume)
            {
                if (music != null && string.Equals(musicPath, path, StringComparison.OrdinalIgnoreCase)) return;
                StopMusic();
                MediaPlayer mp = Open(path, volume);
                mp.MediaEnded += delegate { mp.Position = TimeSpan.Zero; mp.Play(); };
                music = mp;
                musicPath = path;
                mp.Play();
            }

            public static void StopMusic() { Close(ref music); musicPath = null; }

            public static void PlayGreeting(string path, double volume, bool restart)
            {
                if (greetingPlaying && !restart) return;
                Close(ref greeting);
                MediaPlayer mp = Open(path, volume);
                greetingPlaying = true;
                mp.MediaEnded += delegate { greetingPlaying = false; };
                mp.MediaFailed += delegate { greetingPlaying = false; };
                greeting = mp;
                mp.Play();
            }

            public static bool Probe(string path, out double seconds)
            {
                seconds = 0;
                MediaPlayer mp = new MediaPlayer { IsMuted = true };
                DispatcherFrame frame = new DispatcherFrame();
                DispatcherTimer timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                mp.MediaOpened += delegate { frame.Continue = false; };
                mp.MediaFailed += delegate { frame.Continue = false; };
                timeout.Tick += delegate { frame.Continue = false; };
                mp.Open(new Uri(path, UriKind.Absolute));
                timeout.Start();
                Dispatcher.PushFrame(frame);
                timeout.Stop();
                bool ok = mp.NaturalDuration.HasTimeSpan;
                if (ok) seconds = mp.NaturalDuration.TimeSpan.TotalSeconds;
                mp.Close();
                return ok;
            }

            private static MediaPlayer Open(string path, double volume)
            {
                MediaPlayer mp = new MediaPlayer { Volume = volume };
                mp.Open(new Uri(path, UriKind.Absolute));
                return mp;
            }

            private static void Close(ref MediaPlayer mp)
            {
                if (mp == null) return;
                mp.Stop();
                mp.Close();
                if (mp == greeting) greetingPlaying = false;
                mp = null;
            }
        }

        // Plays one in-memory PCM buffer on a waveOut device; a pool thread waits for it to
        // finish and frees it, so sounds may overlap.
        private static class WaveOut
        {
            public static void Play(byte[] wav, int deviceId)
            {
                int len = wav.Length - 44, hs = Marshal.SizeOf(typeof(Win32.WAVEHDR));
                IntPtr data = Marshal.AllocHGlobal(len), hdr = Marshal.AllocHGlobal(hs), hwo = IntPtr.Zero;
                try
                {
                    Marshal.Copy(wav, 44, data, len);
                    Win32.WAVEFORMATEX fmt = new Win32.WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Rate, nAvgBytesPerSec = Rate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
                    if (Win32.waveOutOpen(out hwo, deviceId, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) hwo = IntPtr.Zero;
                    if (hwo == IntPtr.Zero && deviceId != -1 && Win32.waveOutOpen(out hwo, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) hwo = IntPtr.Zero;
                    if (hwo == IntPtr.Zero) throw new IOException("No waveOut device");
                    Marshal.StructureToPtr(new Win32.WAVEHDR { lpData = data, dwBufferLength = (uint)len }, hdr, false);
                    Win32.waveOutPrepareHeader(hwo, hdr, hs);
                    Win32.waveOutWrite(hwo, hdr, hs);
                }
                catch
                {
                    if (hwo != IntPtr.Zero) Win32.waveOutClose(hwo);
                    Marshal.FreeHGlobal(hdr); Marshal.FreeHGlobal(data);
                    throw;
                }
                IntPtr h = hwo;
                int flagsOff = Marshal.OffsetOf(typeof(Win32.WAVEHDR), "dwFlags").ToInt32();
                int waitMs = len * 1000 / (Rate * 2) + 2000;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    for (int w = 0; w < waitMs && (Marshal.ReadInt32(hdr, flagsOff) & WHDR_DONE) == 0; w += 20) Thread.Sleep(20);
                    Win32.waveOutReset(h);
                    Win32.waveOutUnprepareHeader(h, hdr, hs);
                    Win32.waveOutClose(h);
                    Marshal.FreeHGlobal(hdr); Marshal.FreeHGlobal(data);
                });
            }

            private const int WHDR_DONE = 1;
        }
    }
}
