/*
 * Holds the main window's lifecycle handlers plus small helpers the settings UI uses. Activation
 * refocuses the docked engine during gameplay, and a resize reflows the layout and then the engine
 * viewport. Loading starts the app lock, the splash or boot sound, and a delayed voice greeting.
 * Closing saves quick-resume state, unhooks rendering, closes the engine, syncs, saves stats,
 * stops timers and sounds, and disposes the host, in that order. The rest are GameEntry comparers
 * and predicates, builders for a toggle switch and an action chip, and get/set pairs that map
 * settings fields to the booleans or option indices the settings controls use.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Interop;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace LorvaRen
{
    public partial class NexusWindow
    {
        /// <summary>
        /// Static and shaped for UnhandledExceptionEventArgs. It only writes the exception object's
        /// text to the log and does nothing else.
        /// </summary>
        private static void OnUnhandledException(object s, System.UnhandledExceptionEventArgs ex) { PlayBoxLog.Error("UNHANDLED: " + ex.ExceptionObject); }
        /// <summary>
        /// The object parameter matches a timer or thread-pool callback signature. Every exception
        /// is swallowed, so a failed background sync never surfaces.
        /// </summary>
        private void RunCloudSyncSafely(object state) { try { this.RunCloudSync(false); } catch { } }
        private void OnWindowActivated(object s, EventArgs e)
        {
            // Focus moves to the engine only while a game is on screen and the hardware engine is
            // running; in any other state, activation leaves focus where it is.
            if (this.inGameplayView && this.IsHardwareEngineActive())
            {
                this.FocusDockedEngine();
            }
        }
        /// <summary>
        /// The layout is reflowed first, then the docked engine viewport is resized.
        /// </summary>
        private void OnWindowSizeChanged(object s, SizeChangedEventArgs e) { this.ApplyResponsiveLayout(); this.ResizeDockedEngineViewport(); }
        private void OnWindowClosed(object s, EventArgs e)
        {
            // Quick-resume state is saved before CloseDockedEngine below, while the engine is
            // still open.
            ConsoleSfx.StopCardPreviewMusic(); this.SaveQuickResumeForCurrentGame();
            // The per-frame Rendering handler is removed only if it was added, and the flag is
            // cleared so a repeated call does nothing.
            if (this.vsyncHooked) { CompositionTarget.Rendering -= this.OnVSyncRender; this.vsyncHooked = false; }
            this.CloseDockedEngine();
            // The final sync's errors are swallowed, so the stats save and the cleanup after it
            // still run.
            try { this.RunCloudSync(false); } catch { }
            LibraryHelper.SaveStats(this.baseDir, this.gameStats);
            if (this.frameGenTimer != null) this.frameGenTimer.Stop();
            // Each timer is null-checked because it may never have been created. The host is
            // disposed last, after the sound and presence calls.
            if (this.telemetryTimer != null) this.telemetryTimer.Stop(); if (this.autoTranslateTimer != null) this.autoTranslateTimer.Stop(); if (this.subtitleHideTimer != null) this.subtitleHideTimer.Stop(); if (this.padToastTimer != null) this.padToastTimer.Stop(); if (this.trophyBannerTimer != null) this.trophyBannerTimer.Stop(); ConsoleSfx.StopCustomBootSound(); ConsoleSfx.StopCustomUiSound(); DiscordRpc.Shutdown(); if (this.host != null) this.host.Dispose();
        }
        private void OnWindowLoaded(object ls, RoutedEventArgs le)
        {
            // The greeting cache is prewarmed only when the greeting is on and a display name
            // exists, because the name and current language are passed to the prewarm.
            if (this.bootVoiceGreetingEnabled && !String.IsNullOrWhiteSpace(this.userDisplayName))
            {
                ConsoleSfx.PrewarmVoiceGreetingCache(this.baseDir, this.userDisplayName, Loc.Current);
            }
            // A stored password hash raises the lock overlay before any splash or boot sound
            // starts.
            if (!String.IsNullOrWhiteSpace(this.appPasswordHash)) { this.ShowAppLockOverlay(); }
            // When the splash is enabled, the boot sound and greeting below are skipped here, and
            // the splash is shown with false.
            if (this.bootSplashEnabled) { this.ShowBootSplashOverlay(false); }
            else
            {
                if (this.bootSoundEnabled) { ConsoleSfx.PlayBoot(false); }
                // No greeting is scheduled while the app lock is active.
                if (!this.appLockActive)
                {
                    // A one-shot timer: its Tick stops it first, then speaks the greeting, so it
                    // fires once, 450 ms after load.
                    var greetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
                    greetTimer.Tick += (gs, ge) => { greetTimer.Stop(); this.TrySpeakStartupVoiceGreeting(false); };
                    greetTimer.Start();
                }
            }
            this.UpdateDiscordPresenceForCurrentState();
        }
        /// <summary>
        /// Removes every parenthesised part along with the whitespace before it, then collapses
        /// runs of whitespace. For example, "Game (USA) (Rev 1)" becomes "Game". If nothing is
        /// left, as with "(Beta)", the raw input comes back unchanged; null or empty input gives
        /// "".
        /// </summary>
        private static string StripParenthesizedText(string raw)
        {
            if (String.IsNullOrEmpty(raw)) { return ""; }
            var s = Regex.Replace(raw, @"\s*\([^)]*\)", "");
            s = Regex.Replace(s, @"\s{2,}", " ").Trim();
            return string.IsNullOrEmpty(s) ? raw : s;
        }
        private static void NoOp() { }
        /// <summary>
        /// b and a are swapped so a sort puts the longest playtime first; for example, 300 seconds
        /// sorts before 120.
        /// </summary>
        private static int CompareByPlaytimeDescending(GameEntry a, GameEntry b) { return b.PlaytimeSeconds.CompareTo(a.PlaytimeSeconds); }
        /// <summary>
        /// A LastPlayedUtc of 0 or less counts as never played.
        /// </summary>
        private static bool HasBeenPlayed(GameEntry g) { return g.LastPlayedUtc > 0; }
        /// <summary>
        /// Swapped in the same way, so the most recently played entry comes first.
        /// </summary>
        private static int CompareByLastPlayedDescending(GameEntry a, GameEntry b) { return b.LastPlayedUtc.CompareTo(a.LastPlayedUtc); }
        /// <summary>
        /// Builds a 44x22 switch whose thumb slides 22 units. The control stores no state of its
        /// own: every paint reads getVal, so the caller's field stays the only source of truth.
        /// </summary>
        private Border CreateToggleSwitch(Func<bool> getVal, Action<bool> onSet, Action onAfter)
        {
            var track = new Border { Width = 44, Height = 22, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            // The initial offset comes from the current value, so the switch first appears in the
            // right position without any motion.
            var tx = new TranslateTransform(getVal() ? 22 : 0, 0);
            var thumb = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(2.5), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0), RenderTransform = tx };
            track.Child = thumb;
            Action<bool> paintTog = (bool animate) =>
            {
                // The value is read again on each paint, so colours and position follow whatever
                // onSet and onAfter left behind.
                var d = getVal();
                track.Background = d ? new SolidColorBrush(NintendoRed) : new SolidColorBrush(Color.FromArgb(255, 14, 17, 24));
                track.BorderBrush = new SolidColorBrush(d ? NintendoRed : Color.FromArgb(255, 38, 44, 58));
                var target = d ? 22.0 : 0.0;
                // Only the first paint sets X directly; every later paint animates, and the
                // animation's end value is what remains on screen afterwards.
                if (animate)
                {
                    var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(140)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                    tx.BeginAnimation(TranslateTransform.XProperty, anim);
                }
                else { tx.X = target; }
            };
            paintTog(false);
            // On release the value is flipped through onSet, then onAfter runs if given, then the
            // switch repaints from getVal and plays a tick.
            track.MouseLeftButtonUp += (s, e) => { onSet(!getVal()); if (onAfter != null) { onAfter(); } paintTog(true); ConsoleSfx.PlayTick(this.host); };
            return track;
        }
        /// <summary>
        /// Clamps coreResScale - 1 to the range 0..3: a scale of 1 gives 0, 4 or more gives 3, and
        /// 0 or less gives 0. The setter adds the 1 back.
        /// </summary>
        private int GetResolutionScaleIndex() { return System.Math.Max(0, System.Math.Min(3, this.coreResScale - 1)); }
        private void SetResolutionScaleIndex(int idx) { this.coreResScale = idx + 1; }
        private bool GetPs1Enhanced() { return this.corePs1Enhanced; }
        private void SetPs1Enhanced(bool v) { this.corePs1Enhanced = v; }
        /// <summary>
        /// Booleans are exposed as indices 0 and 1 for two-option selectors. The setters treat only
        /// index 1 as true, so any other index means false.
        /// </summary>
        private int GetWidescreenIndex() { return this.coreWidescreen ? 1 : 0; }
        private void SetWidescreenIndex(int idx) { this.coreWidescreen = idx == 1; }
        private int GetGbaColorCorrectionIndex() { return this.coreGbaColorCorr ? 1 : 0; }
        private void SetGbaColorCorrectionIndex(int idx) { this.coreGbaColorCorr = idx == 1; }
        /// <summary>
        /// With no host, rumble reads as enabled and setting it has no effect.
        /// </summary>
        private bool GetRumbleEnabled() { return this.host == null || this.host.RumbleEnabled; }
        /// <summary>
        /// Turning rumble off also stops any rumble that is already running.
        /// </summary>
        private void SetRumbleEnabled(bool v) { if (this.host != null) { this.host.RumbleEnabled = v; if (!v) this.host.StopAllRumble(); } }
        /// <summary>
        /// Builds a chip with a glyph and a label. Its two gradient brushes are created once per
        /// chip and swapped on mouse enter and leave, while the border brush is recreated on each
        /// change. onClick may be null, in which case a click does nothing.
        /// </summary>
        private static Border CreateActionChip(string glyph, string txt, Action onClick)
        {
            Brush restBg = new LinearGradientBrush(Color.FromArgb(255, 30, 38, 56), Color.FromArgb(255, 20, 26, 40), new Point(0, 0), new Point(0, 1));
            Brush hovBg = new LinearGradientBrush(Color.FromArgb(255, 42, 54, 78), Color.FromArgb(255, 28, 36, 54), new Point(0, 0), new Point(0, 1));
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = glyph,
                FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromArgb(255, 165, 210, 255)),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = txt, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });
            var chip = new Border
            {
                Height = 30, Padding = new Thickness(11, 0, 11, 0), CornerRadius = new CornerRadius(7),
                Margin = new Thickness(10, 0, 0, 0), Background = restBg,
                BorderBrush = new SolidColorBrush(Color.FromArgb(62, 255, 255, 255)), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Child = content
            };
            chip.MouseEnter += (s, e) => { chip.Background = hovBg; chip.BorderBrush = new SolidColorBrush(Color.FromArgb(120, 165, 210, 255)); };
            chip.MouseLeave += (s, e) => { chip.Background = restBg; chip.BorderBrush = new SolidColorBrush(Color.FromArgb(62, 255, 255, 255)); };
            chip.MouseLeftButtonUp += (s, e) => { if (onClick != null) { onClick(); } };
            return chip;
        }
        private bool GetBootSplashEnabled() { return this.bootSplashEnabled; }
        private void SetBootSplashEnabled(bool v) { this.bootSplashEnabled = v; }
        private static void PreviewBootSound() { ConsoleSfx.PlayBoot(true); }
        private bool GetBootSoundEnabled() { return this.bootSoundEnabled; }
        private void SetBootSoundEnabled(bool v) { this.bootSoundEnabled = v; }
        /// <summary>
        /// Copies srcPath into saves/media_library/subFolder under baseDir, keeping the file name
        /// and overwriting any same-named file, and returns the destination path. The full paths
        /// are compared ignoring case, so a file already in the library is not copied onto itself.
        /// A source with no file-name part gets a name built from the current UTC ticks. Errors
        /// from the copy are not caught here.
        /// </summary>
        private string CopyToMediaLibrary(string srcPath, string subFolder)
        {
            string dir = Path.Combine(this.baseDir, "saves", "media_library", subFolder);
            Directory.CreateDirectory(dir);
            string name = Path.GetFileName(srcPath);
            if (String.IsNullOrWhiteSpace(name)) { name = "media_" + DateTime.UtcNow.Ticks; }
            string dest = Path.Combine(dir, name);
            if (!String.Equals(Path.GetFullPath(srcPath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(srcPath, dest, true);
            }
            return dest;
        }
        /// <summary>
        /// A custom boot sound is described only when its path is set and the file exists, giving
        /// for example "intro.mp3  •  Limit: 10s (Stop)" in English. Otherwise the built-in
        /// description is returned.
        /// </summary>
        private string GetBootSoundDescription()
        {
            if (!String.IsNullOrWhiteSpace(this.customBootSoundPath) && File.Exists(this.customBootSoundPath))
            {
                var mode = this.customBootSoundContinueAfterLimit ? StoreL("Davam etsin", "Continue", "Devam etsin", "Продолжить", "Continuar") : StoreL("Dayansın", "Stop", "Dursun", "Остановить", "Detener");
                return String.Format("{0}  •  {1}: {2}s ({3})", Path.GetFileName(this.customBootSoundPath), StoreL("Limit", "Limit", "Limit", "Лимит", "Límite"), this.customBootSoundLimitSeconds, mode);
            }
            return StoreL("Daxili PlayStation səsi aktivdir • Öz səsinizi seçə bilərsiniz (MP3/WAV)", "Built-in PlayStation chime • Pick your own MP3/WAV", "Dahili PlayStation sesi aktif • Kendi MP3/WAV sesinizi seçin", "Встроенный звук PlayStation • Выберите свой MP3/WAV", "Sonido PlayStation integrado • Elige tu MP3/WAV");
        }
        private static void StopBootSoundPreview() { ConsoleSfx.StopCustomBootSound(); }
        private int GetBootSoundContinueAfterLimitIndex() { return this.customBootSoundContinueAfterLimit ? 1 : 0; }
        private int GetBootSoundContinueOnSkipIndex() { return this.customBootSoundContinueOnSkip ? 1 : 0; }
        /// <summary>
        /// Unlike the plain boolean setters in this file, these index setters save the
        /// personalization settings immediately.
        /// </summary>
        private void SetBootSoundContinueOnSkipIndex(int idx) { this.customBootSoundContinueOnSkip = idx == 1; this.SavePersonalizationSettings(); }
        private string GetBootImageDescription()
        {
            if (!String.IsNullOrWhiteSpace(this.customBootImagePath) && File.Exists(this.customBootImagePath))
            {
                return Path.GetFileName(this.customBootImagePath) + "  •  " + StoreL("Aktivdir", "Active", "Aktif", "Активно", "Activo");
            }
            return StoreL("Daxili PS5 animasiyası aktivdir • Öz açılış şəklinizi seçə bilərsiniz (PNG/JPG/WEBP)", "Built-in PS5 splash • Pick your own startup image (PNG/JPG/WEBP)", "Dahili PS5 açılışı aktif • Kendi açılış görselinizi seçin (PNG/JPG/WEBP)", "Встроенная заставка • Выберите изображение запуска (PNG/JPG/WEBP)", "Intro integrada • Elige tu imagen de inicio (PNG/JPG/WEBP)");
        }
        private int GetBootVideoMutedIndex() { return this.customBootVideoMuted ? 1 : 0; }
        private void SetBootVideoMutedIndex(int idx) { this.customBootVideoMuted = idx == 1; this.SavePersonalizationSettings(); }
        private int GetBootSoundMutedIndex() { return this.customBootSoundMuted ? 1 : 0; }
        /// <summary>
        /// Muting also stops a custom boot sound that is already playing, before the settings are
        /// saved.
        /// </summary>
        private void SetBootSoundMutedIndex(int idx) { this.customBootSoundMuted = idx == 1; if (this.customBootSoundMuted) { ConsoleSfx.StopCustomBootSound(); } this.SavePersonalizationSettings(); }
        private bool GetMenuSfxEnabled() { return this.menuSfxEnabled; }
        private void SetMenuSfxEnabled(bool v) { this.menuSfxEnabled = v; }
        private string GetCustomClickSoundPath() { return this.customClickSoundPath; }
        private void SetCustomClickSoundPath(string v) { this.customClickSoundPath = v; }
        private void PreviewClickSound() { ConsoleSfx.PlayConfirm(this.host); }
        private string GetCustomTabSoundPath() { return this.customTabSoundPath; }
        private void SetCustomTabSoundPath(string v) { this.customTabSoundPath = v; }
        private void PreviewTabSound() { ConsoleSfx.PlayTab(this.host, 1); }
        /// <summary>
        /// Sorts sfxVolumePercent into four levels: up to 5 gives 0, 6–45 gives 1, 46–80 gives 2,
        /// and above 80 gives 3. For example, 50 gives 2, and any negative value gives 0.
        /// </summary>
        private int GetSfxVolumeIndex() { return this.sfxVolumePercent <= 5 ? 0 : (this.sfxVolumePercent <= 45 ? 1 : (this.sfxVolumePercent <= 80 ? 2 : 3)); }
        private int GetDarkModeIndex() { return this.isDarkMode ? 1 : 0; }
        /// <summary>
        /// Dark mode changes only through ToggleDarkTheme, and only when the chosen state differs
        /// from the current one, so selecting the current option does nothing.
        /// </summary>
        private void SetDarkModeIndex(int idx) { var wantDark = idx == 1; if (this.isDarkMode != wantDark) { this.ToggleDarkTheme(); } }
        private int GetBackdropOpacityLevel() { return this.backdropOpacityLevel; }
    }
}
