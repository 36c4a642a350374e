/*
 * Drives the launcher's showcase panel and the step from picking a game to playing it.
 * HighlightGameInMenu fills the showcase from a GameEntry and sets selectedGame, which
 * LaunchOrResumeSelectedGame then reads and dispatches by ConsoleTag to an Android dialog, an
 * external PC process, the PS3/PS2 launchers, a docked engine, or the in-process host that loads a
 * core and ROM. Save states live under baseDir\saves, keyed by the stems GetSaveStemCandidates
 * derives. UpdateHeroActivityCards turns those states into clickable cards, and a click goes
 * through LaunchGameAtStatePath: highlight, launch, then load the state. Quick resume writes an
 * .auto.state, a PNG thumbnail and a quick_resume.cfg pointer of the form "path|ticks";
 * FindQuickResumeStartupGame reads that pointer back. The stop and exit paths save quick resume
 * before they unload or pause, because saving needs a running host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Threading;
namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Builds a 40x40 round button from a code-built template. The border is named "bd" so the
        /// hover trigger's setters can target it. Its resting colours come from
        /// SetResourceReference on ThemeSurface and ThemeLine, so they follow theme resource
        /// changes, but the hover brushes are fixed colours created once per call. The trigger only
        /// reaches the border, so the icon's white-on-hover colour is switched in
        /// MouseEnter/MouseLeave handlers instead.
        /// </summary>
        private Button CreateConsoleRoundNavBtn(string fluentGlyph) { Button b = new Button { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Focusable = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0) }; ControlTemplate ct = new ControlTemplate(typeof(Button)); FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border)); bd.Name = "bd"; bd.SetResourceReference(Border.BackgroundProperty, "ThemeSurface"); bd.SetResourceReference(Border.BorderBrushProperty, "ThemeLine"); bd.SetValue(Border.BorderThicknessProperty, new Thickness(1.5)); bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(20)); FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter)); cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center); cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center); bd.AppendChild(cp); ct.VisualTree = bd; Trigger hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true }; hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(ConsoleDark), "bd")); hover.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(SwitchFocus), "bd")); ct.Triggers.Add(hover); TextBlock icon = new TextBlock { FontFamily = FontFluent, Text = fluentGlyph, Foreground = BrushInkPrimary, FontSize = 14 }; b.MouseEnter += (s, e) => { icon.Foreground = Brushes.White; }; b.MouseLeave += (s, e) => { icon.Foreground = BrushInkPrimary; }; b.Template = ct; b.Content = icon; return b; }

        /// <summary>
        /// Shows the game in the showcase, sets selectedGame and updates play/stop state, activity
        /// cards, preview music and the shelf. Many other methods call it as a general refresh
        /// after they change state.
        /// </summary>
        private void HighlightGameInMenu(GameEntry game)
        {
            if (game == null) return;
            // RebuildGameShelf at the end rebuilds the shelf, so the horizontal offset is captured
            // first and restored afterwards to keep the view from jumping.
            double savedScrollX = shelfScroller != null ? shelfScroller.HorizontalOffset : 0;
            selectedGame = game;
            showcaseConsoleBadge.Background = new SolidColorBrush(game.BrandColor);
            txtShowcaseConsole.Text = game.ConsoleTag;
            // Removes each parenthesised or bracketed group and the whitespace before it, matching
            // lazily so groups are removed one at a time. For example, "Game (USA) [!]" becomes
            // "Game". The loop then collapses any double spaces that remain.
            string cleanTitle = Regex.Replace(game.Title ?? "", @"\s*[\(\[].*?[\)\]]", "").Trim();
            while (cleanTitle.Contains("  ")) cleanTitle = cleanTitle.Replace("  ", " ");
            // A title made only of tags, such as "(Demo)", strips to empty, so the raw title is
            // shown instead.
            txtShowcaseTitle.Text = string.IsNullOrEmpty(cleanTitle) ? game.Title : cleanTitle;
            string pTime = LibraryHelper.FormatPlaytime(game.PlaytimeSeconds);
            // Optional segments carry their own separator. For example, with DiscCount 2 and a
            // playtime present, the result is "Name  •  Size  •  2 Disc  •  <time>"; one disc or
            // no playtime simply omits that segment.
            string discLabel = game.DiscCount > 1 ? "  •  " + game.DiscCount + " Disc" : "";
            string playtimeLabel = string.IsNullOrEmpty(pTime) ? "" : "  •  " + pTime;
            txtShowcaseMeta.Text = game.ConsoleFullName + "  •  " + game.SizeText + discLabel + playtimeLabel;
            txtShowcaseDesc.Text = game.Description;
            showcaseStaticCoverImage.Source = game.CoverBitmap;
            if (showcaseBackdropImage != null) showcaseBackdropImage.Source = game.CoverBitmap;
            // The radial glow fades the brand colour from alpha 76 to 22 to 0 in dark mode, and
            // from 36 to 10 to 0 in light mode, centred right of middle at (0.76, 0.45).
            if (showcaseAmbientGlow != null) { Color bc = game.BrandColor; byte aInner = isDarkMode ? (byte)76 : (byte)36, aMid = isDarkMode ? (byte)22 : (byte)10; var rg = new RadialGradientBrush { GradientOrigin = new Point(0.76, 0.45), Center = new Point(0.76, 0.45), RadiusX = 0.65, RadiusY = 0.85 }; rg.GradientStops.Add(new GradientStop(Color.FromArgb(aInner, bc.R, bc.G, bc.B), 0)); rg.GradientStops.Add(new GradientStop(Color.FromArgb(aMid, bc.R, bc.G, bc.B), 0.55)); rg.GradientStops.Add(new GradientStop(Color.FromArgb(0, bc.R, bc.G, bc.B), 1.0)); showcaseAmbientGlow.Background = rg; }
            if (monitorGlowEffect != null) { monitorGlowEffect.Color = game.BrandColor; monitorGlowEffect.Opacity = isDarkMode ? 0.5 : 0.22; }
            if (showcaseFallbackBox != null)
            {
                // The text fallback box appears only when there is no cover bitmap, and it reuses
                // the cleaned title set above.
                bool hasCover = (game.CoverBitmap != null);
                showcaseFallbackBox.Visibility = hasCover ? Visibility.Collapsed : Visibility.Visible;
                if (!hasCover)
                {
                    txtFallbackTag.Text = game.ConsoleFullName.ToUpperInvariant();
                    txtFallbackTitle.Text = txtShowcaseTitle.Text;
                }
            }
            if (btnShowcaseFav != null) UpdateToolBtnLabel(btnShowcaseFav, game.IsFavorite ? "\uE735" : "\uE734", game.IsFavorite ? Loc.T("Btn_FavOn") : Loc.T("Btn_FavAdd"));
            {
                // The game counts as running only if runningGame has the same FilePath and the
                // host still reports a game running; that choice switches the play label to resume
                // and shows the stop button.
                bool runningThis = runningGame != null && runningGame.FilePath == game.FilePath && host.IsGameRunning;
                UpdateToolBtnLabel(btnShowcasePlay, "\uE768", runningThis ? Loc.T("Btn_ResumeGame") : Loc.T("Btn_Play"));
                btnShowcaseStop.Visibility = runningThis ? Visibility.Visible : Visibility.Collapsed;
                string readyState = Loc.L("Hazır", "Ready", "Hazır", "Готово", "Listo");
                // The footer shows the suspended message for the running game; otherwise it shows
                // "ready", prefixed with the pad label when a hardware gamepad is connected and
                // has a name.
                txtFooterFps.Text = runningThis ? Loc.F("Status_Suspended", game.Title) : ((host != null && host.HardwareGamepadConnected && !string.IsNullOrEmpty(host.ConnectedPadLabel)) ? (host.ConnectedPadLabel + "  •  " + readyState) : readyState);
                UpdateHeroActivityCards(game);
                // Preview music plays only in the launcher view, only when enabled, and not while
                // the boot splash overlay exists.
                if (!inGameplayView && cardPreviewMusicEnabled && bootSplashOverlay == null)
                {
                    string prevMusicPath = LibraryHelper.FindGamePreviewAudio(baseDir, game.FilePath);
                    ConsoleSfx.PlayCardPreviewMusic(prevMusicPath);
                }
                RebuildGameShelf();
                if (shelfScroller != null) shelfScroller.ScrollToHorizontalOffset(savedScrollX);
            }
        }

        // --- QUICK RESUME (LOAD ON BOOT) ---
        private string[] GetSaveStemCandidates(GameEntry game)
        {
            // Returns the names a save state for this game may be stored under, with an empty
            // array for a null game or path. The first entry is always the file name with its
            // extension.
            if (game == null || string.IsNullOrEmpty(game.FilePath)) return new string[0];
            var stems = new List<string>();
            string fileName = Path.GetFileName(game.FilePath);
            if (!string.IsNullOrEmpty(fileName)) stems.Add(fileName);
            string bareStem = Path.GetFileNameWithoutExtension(game.FilePath) ?? "";
            // For a .zip game, save states may carry the name of the file inside the archive. The
            // saves folder is searched for "<stem>*.state", and each name is cut at ".slot" or
            // ".auto." to recover that stem. For example, "game.zip" plus "game.bin.slot1.state"
            // adds "game.bin". A cut at position 0 is ignored, duplicates are skipped, and I/O
            // errors leave just the file name.
            if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(bareStem))
            {
                try
                {
                    string savesDir = Path.Combine(baseDir, "saves");
                    if (Directory.Exists(savesDir))
                    {
                        foreach (string sp in Directory.GetFiles(savesDir, bareStem + "*.state"))
                        {
                            string n = Path.GetFileName(sp) ?? "";
                            int cut = n.IndexOf(".slot", StringComparison.OrdinalIgnoreCase);
                            if (cut < 0) cut = n.IndexOf(".auto.", StringComparison.OrdinalIgnoreCase);
                            if (cut > 0)
                            {
                                string diskStem = n.Substring(0, cut);
                                if (!stems.Contains(diskStem)) stems.Add(diskStem);
                            }
                        }
                    }
                }
                catch { }
            }
            // The order matters to callers: they take the first stem that has a matching state
            // file.
            return stems.ToArray();
        }

        /// <summary>
        /// Returns the game named in the quick-resume pointer, or null when quick resume is off,
        /// the pointer is missing or empty, no library game matches, or none of its stems has an
        /// .auto.state. Any exception also yields null.
        /// </summary>
        private GameEntry FindQuickResumeStartupGame()
        {
            if (!quickResumeEnabled) return null;
            try
            {
                string savesDir = Path.Combine(baseDir, "saves");
                string pointerFile = Path.Combine(savesDir, "quick_resume.cfg");
                if (!File.Exists(pointerFile)) return null;
                // The pointer holds "path|ticks"; only the path before the first '|' is used here.
                string pointerData = File.ReadAllText(pointerFile, Encoding.UTF8).Trim();
                string[] parts = pointerData.Split('|');
                if (parts.Length < 1 || string.IsNullOrEmpty(parts[0])) return null;
                string savedFilePath = parts[0];
                foreach (GameEntry g in allGames)
                {
                    // Paths are compared case-insensitively, so a pointer written with different
                    // casing still matches.
                    if (!string.Equals(g.FilePath, savedFilePath, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (string stem in GetSaveStemCandidates(g))
                        if (File.Exists(Path.Combine(savesDir, stem + ".auto.state"))) return g;
                }
            }
            catch { }
            return null;
        }

        private void SaveQuickResumeForCurrentGame()
        {
            // Quick resume is saved only when it is enabled and the host is running a loaded ROM,
            // because the file names below are built from host.LoadedRomName.
            if (!quickResumeEnabled || host == null || !host.IsGameRunning || runningGame == null || string.IsNullOrEmpty(host.LoadedRomName)) return;
            try
            {
                string savesDir = Path.Combine(baseDir, "saves");
                Directory.CreateDirectory(savesDir);
                string autoPath = Path.Combine(savesDir, host.LoadedRomName + ".auto.state");
                // The thumbnail and the pointer are written only after the state file itself was
                // saved.
                if (host.SaveStateToFile(autoPath))
                {
                    try
                    {
                        // Monitor.Enter with ref gotLock lets the finally block release the lock
                        // only if it was actually acquired. The frame size and FrontPixels are
                        // read while FrameLock is held.
                        bool gotLock = false;
                        object bmpLock = host.FrameLock;
                        try
                        {
                            System.Threading.Monitor.Enter(bmpLock, ref gotLock);
                            if (host.FrameWidth > 0 && host.FrameHeight > 0)
                            {
                                string thumbPath = Path.Combine(savesDir, host.LoadedRomName + ".auto.png");
                                WriteableBitmap wb = new WriteableBitmap(host.FrameWidth, host.FrameHeight, 96, 96, PixelFormats.Bgra32, null);
                                // The stride is width × 4 because Bgra32 uses four bytes per
                                // pixel. For example, a 320-pixel-wide frame gives 1280 bytes per
                                // row.
                                wb.WritePixels(new Int32Rect(0, 0, host.FrameWidth, host.FrameHeight), host.FrontPixels, host.FrameWidth * 4, 0);
                                using (FileStream fs = new FileStream(thumbPath, FileMode.Create, FileAccess.Write))
                                {
                                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                                    encoder.Frames.Add(BitmapFrame.Create(wb));
                                    encoder.Save(fs);
                                }
                            }
                        }
                        finally { if (gotLock) System.Threading.Monitor.Exit(bmpLock); }
                    }
                    catch { }
                    // The pointer is written even if the thumbnail failed, since that failure is
                    // caught separately. It records the library path, not the ROM name, so
                    // FindQuickResumeStartupGame can match it against allGames.
                    File.WriteAllText(Path.Combine(savesDir, "quick_resume.cfg"), runningGame.FilePath + "|" + DateTime.UtcNow.Ticks, Encoding.UTF8);

                }
            }
            catch { }
        }

        /// <summary>
        /// Highlighting sets selectedGame, which the launch reads. The state is loaded only if the
        /// launch left the host running and the file exists, and the caption is shown only when the
        /// load succeeds.
        /// </summary>
        private void LaunchGameAtStatePath(GameEntry game, string statePath, string labelText)
        {
            if (game == null) return;
            HighlightGameInMenu(game);
            LaunchOrResumeSelectedGame();
            if (host != null && host.IsGameRunning && !string.IsNullOrEmpty(statePath) && File.Exists(statePath)) { if (host.LoadStateFromFile(statePath)) NotifyStage(labelText); }
        }

        /// <summary>
        /// Rebuilds the save-state cards for the game; the panel is hidden when there are none.
        /// </summary>
        private void UpdateHeroActivityCards(GameEntry game)
        {
            if (showcaseActivityPanel == null) return;
            showcaseActivityPanel.Children.Clear();
            // PC and Android games have no host save states, so the panel is hidden for them.
            if (game == null || game.ConsoleTag == "PC" || game.ConsoleTag == "ANDROID") { showcaseActivityPanel.Visibility = Visibility.Collapsed; return; }
            string savesDir = Path.Combine(baseDir, "saves");
            string[] gameStemCandidates = GetSaveStemCandidates(game);
            var findings = new List<Tuple<string, string, string, bool>>(); // (cap, statePath, thumbPath, isQuickResume)
            // At most one quick-resume card is added, taken from the first stem that has an
            // .auto.state.
            if (quickResumeEnabled)
            {
                foreach (string stem in gameStemCandidates)
                {
                    string autoPath = Path.Combine(savesDir, stem + ".auto.state");
                    if (File.Exists(autoPath))
                    {
                        string autoThumb = Path.Combine(savesDir, stem + ".auto.png");
                        string timeStr = File.GetLastWriteTime(autoPath).ToString("HH:mm");
                        findings.Add(Tuple.Create("Quick Resume • " + timeStr, autoPath, File.Exists(autoThumb) ? autoThumb : null, true));
                        break;
                    }
                }
            }
            // Slots 1 to 6 are checked in order, one card per slot from the first stem that has
            // it, until four cards exist in total. For example, quick resume plus slots 1, 2, 3
            // and 5 yields quick resume and slots 1 to 3.
            for (int i = 1; i <= 6 && findings.Count < 4; i++)
            {
                foreach (string stem in gameStemCandidates)
                {
                    string statePath = Path.Combine(savesDir, stem + ".slot" + i + ".state");
                    if (File.Exists(statePath))
                    {
                        string thumbPath = Path.Combine(savesDir, stem + ".slot" + i + ".png");
                        string timeStr = File.GetLastWriteTime(statePath).ToString("HH:mm");
                        findings.Add(Tuple.Create("Slot " + i + " • " + timeStr, statePath, File.Exists(thumbPath) ? thumbPath : null, false));
                        break;
                    }
                }
            }
            if (findings.Count == 0) { showcaseActivityPanel.Visibility = Visibility.Collapsed; return; }
            Color accGlow = GetAccentGlowColor();
            foreach (Tuple<string, string, string, bool> find in findings)
            {
                // Per-iteration copies give each click handler its own game, state path and
                // caption, rather than the loop's last values.
                string capLbl = find.Item1, capState = find.Item2;
                bool isQr = find.Item4;
                GameEntry capGame = game;
                Border card = new Border { Height = 34, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 8, 4), Padding = new Thickness(10, 0, 12, 0), Cursor = Cursors.Hand, Background = BrushSurfaceAlt, BorderBrush = BrushLine, BorderThickness = new Thickness(1) };
                StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                sp.Children.Add(new TextBlock { FontFamily = FontFluent, Text = isQr ? "\uE768" : "\uE74E", FontSize = 11, Foreground = isQr ? BrushAccent : BrushInkSecondary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
                // The caption is split at the bullet: "Slot 2 • 14:05" shows "Slot 2" bold and
                // "14:05" beside it. Quick-resume cards show a localized label instead of the
                // first part.
                sp.Children.Add(new TextBlock { FontFamily = FontBody, Text = isQr ? Loc.L("Qaldığın Yerdən", "Quick Resume", "Kaldığın Yerden", "Быстрый старт", "Reanudar") : capLbl.Split(new char[] { '•' })[0].Trim(), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = BrushInkPrimary, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                sp.Children.Add(new TextBlock { FontFamily = FontBody, Text = capLbl.Contains("•") ? capLbl.Substring(capLbl.IndexOf('•') + 1).Trim() : "", FontSize = 11, Foreground = BrushInkSecondary, VerticalAlignment = VerticalAlignment.Center });
                card.Child = sp;
                card.MouseEnter += (s, e) => { card.BorderBrush = new SolidColorBrush(accGlow); };
                // After a hover, a quick-resume card keeps a translucent accent border, while a
                // slot card returns to a line colour chosen by theme. Before the first hover, both
                // use BrushLine.
                card.MouseLeave += (s, e) => { card.BorderBrush = new SolidColorBrush(isQr ? Color.FromArgb(180, accGlow.R, accGlow.G, accGlow.B) : (isDarkMode ? Color.FromArgb(255, 42, 54, 74) : LineSubtle)); };
                // A click plays the confirm sound, then launches the game and loads that card's
                // state, using the caption as the stage notice.
                card.MouseLeftButtonUp += (s, e) => { ConsoleSfx.PlayConfirm(host); LaunchGameAtStatePath(capGame, capState, capLbl); };
                showcaseActivityPanel.Children.Add(card);
            }
            showcaseActivityPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies a chosen audio file to saves\bgm as "&lt;stat-key stem&gt;&lt;extension&gt;",
        /// overwriting any earlier choice, then refreshes the showcase so its preview audio is
        /// looked up again. Errors appear in a message box.
        /// </summary>
        private void SetCustomCardBgmForGame(GameEntry game)
        {
            if (game == null) return;
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog { Title = game.Title + " — Card BGM (MP3 / WAV / M4A)", Filter = "Audio (*.mp3;*.wav;*.m4a;*.wma)|*.mp3;*.wav;*.m4a;*.wma" };
            if (ofd.ShowDialog(this) != true || !File.Exists(ofd.FileName)) return;
            try
            {
                string bgmDir = Path.Combine(baseDir, "saves", "bgm");
                Directory.CreateDirectory(bgmDir);
                string audioStem = Path.GetFileNameWithoutExtension(LibraryHelper.GetGameStatKey(game.FilePath));
                string bgmExt = Path.GetExtension(ofd.FileName).ToLowerInvariant();
                // An empty extension falls back to ".mp3"; other extensions are lower-cased so the
                // destination name is consistent.
                if (string.IsNullOrEmpty(bgmExt)) bgmExt = ".mp3";
                string bgmDest = Path.Combine(bgmDir, audioStem + bgmExt);
                // Preview music is stopped before the copy overwrites the destination file.
                ConsoleSfx.StopCardPreviewMusic();
                File.Copy(ofd.FileName, bgmDest, true);
                HighlightGameInMenu(game);
                ShowPs5Toast(game.Title, Loc.L("Kart musiqisi təyin edildi", "Card music set", "Kart müziği ayarlandı", "Музыка карточки задана", "Música asignada"), true);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
        }

        /// <summary>
        /// The per-ROM cheats, then the game's database cheats (none without a game), as the one
        /// list host.ApplyCheats takes; the launch and the cheat dialog both apply it.
        /// </summary>
        private List<KeyValuePair<bool, string>> MergeCheats(List<CheatItem> romCheats, GameEntry game)
        {
            List<KeyValuePair<bool, string>> all = new List<KeyValuePair<bool, string>>();
            foreach (CheatItem ci in romCheats) all.Add(new KeyValuePair<bool, string>(ci.Enabled, ci.Code));
            if (game != null) foreach (CheatEntry ce in CheatEngine.LoadCheats(baseDir, game.FilePath)) all.Add(new KeyValuePair<bool, string>(ce.Enabled, ce.Code));
            return all;
        }

        /// <summary>
        /// Launches selectedGame, or resumes it if the host is already running that same file.
        /// </summary>
        private void LaunchOrResumeSelectedGame()
        {
            if (selectedGame == null) return;
            ConsoleSfx.StopCardPreviewMusic();
            PlayBoxLog.Info("LAUNCH [" + selectedGame.ConsoleTag + "] " + selectedGame.Title + " -> " + selectedGame.FilePath);
            try
            {
                string launchProfileStat = LibraryHelper.GetGameStatKey(selectedGame.FilePath);
                ControllerProfileDef launchProfile = ControllerStudioEngine.ResolveProfile(controllerProfiles, launchProfileStat, selectedGame.ConsoleTag);
                // A profile counts only when one was saved for the game, its console or GLOBAL;
                // otherwise the swap and rumble settings stand.
                if (host != null && controllerProfiles.ContainsValue(launchProfile))
                {
                    host.SwapNintendoFaceButtons = launchProfile.SwapAB;
                    host.RumbleEnabled = launchProfile.Rumble;
                    if (!launchProfile.Rumble) host.StopAllRumble();
                }
                // Each extension is called in its own try, so one that throws does not stop the
                // others.
                foreach (IPlayBoxExtension ext in loadedExtensions)
                {
                    try { ext.OnGameLaunch(selectedGame.Title, selectedGame.ConsoleTag); }
                    catch { }
                }
            }
            catch { }
            // Dispatch order matters: Android, PC, PS3, PS2 and the docked-engine consoles each
            // return before the host path below is reached.
            if (selectedGame.ConsoleTag == "ANDROID") { OpenAndroidEngineDialog(selectedGame.FilePath); return; }
            if (selectedGame.ConsoleTag == "PC")
            {
                try
                {
                    ConsoleSfx.PlayLaunch(host);
                    string exeDir = Path.GetDirectoryName(selectedGame.FilePath);
                    // The working directory is the executable's folder when that exists, or else
                    // baseDir.
                    Process.Start(new ProcessStartInfo(selectedGame.FilePath) { UseShellExecute = true, WorkingDirectory = Directory.Exists(exeDir) ? exeDir : baseDir });
                    string statKey = LibraryHelper.GetGameStatKey(selectedGame.FilePath);
                    // A stats record is created on first launch; here the last-played time is also
                    // saved to disk right away.
                    if (!gameStats.TryGetValue(statKey, out GameStatRecord pcStat)) { pcStat = new GameStatRecord(); gameStats[statKey] = pcStat; }
                    pcStat.LastPlayedUtcTicks = DateTime.UtcNow.Ticks; selectedGame.LastPlayedUtc = pcStat.LastPlayedUtcTicks;
                    LibraryHelper.SaveStats(baseDir, gameStats);
                    ShowPs5Toast(selectedGame.Title, "Windows PC • Launched", true);
                }
                catch (Exception pcEx) { MessageBox.Show(Loc.L("PC oyunu açıla bilmədi: ", "Failed to launch PC game: ", "PC oyunu açılamadı: ", "Не удалось запустить PC-игру: ", "Error al iniciar juego de PC: ") + pcEx.Message, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Exclamation); }
                return;
            }

            if (selectedGame.ConsoleTag == "PS3")
            {
                LaunchPs3GameSeamless(selectedGame);
                return;
            }

            if (selectedGame.ConsoleTag == "PS2")
            {
                LaunchPs2GameSeamless(selectedGame);
                return;
            }

            if (selectedGame.ConsoleTag == "PS4" || selectedGame.ConsoleTag == "SWITCH" || selectedGame.ConsoleTag == "PSVITA" || selectedGame.ConsoleTag == "XBOX" || selectedGame.ConsoleTag == "GC" || selectedGame.ConsoleTag == "WII" || selectedGame.ConsoleTag == "3DS" || selectedGame.ConsoleTag == "WIIU" || selectedGame.ConsoleTag == "X360")
            {
                LaunchModernDockedEngine(selectedGame);
                return;
            }
            // Any docked engine is closed before the in-process host takes over.
            CloseDockedEngine();

            // The core and ROM are loaded only for a different game or a stopped host; otherwise
            // the code falls through and just unpauses the running game.
            if (runningGame == null || runningGame.FilePath != selectedGame.FilePath || !host.IsGameRunning)
            {
                // The outgoing game's quick resume is saved before LoadCoreAndRom replaces it.
                SaveQuickResumeForCurrentGame();
                string coreDll = GetCoreDll(selectedGame.ConsoleTag, selectedGame.FilePath);
                // A missing core is fetched on a thread-pool thread. The game is captured in
                // pendingGame because selectedGame may change in the meantime. On success, the UI
                // thread restores it and calls this method again, which now finds the core file;
                // on failure, a message names the core.
                if (!File.Exists(coreDll))
                {
                    GameEntry pendingGame = selectedGame;
                    ShowPs5Toast("KairoBox Core", Path.GetFileNameWithoutExtension(coreDll) + " " + Loc.L("endirilir...", "downloading...", "indiriliyor...", "загружается...", "descargando..."), true);
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(delegate
                    {
                        bool downloaded = LibraryHelper.EnsureCoreAvailable(coreDll);
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (downloaded && File.Exists(coreDll))
                            {
                                selectedGame = pendingGame;
                                LaunchOrResumeSelectedGame();
                            }
                            else
                            {
                                MessageBox.Show(Loc.L("Mühərrik faylı endirilə bilmədi: ", "Failed to download core: ", "Çekirdek indirilemedi: ", "Не удалось скачать ядро: ", "No se pudo descargar el núcleo: ") + Path.GetFileName(coreDll), "KairoBox", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                        }));
                    }));
                    return;
                }
                string errText;
                bool loadOk = host.LoadCoreAndRom(coreDll, selectedGame.FilePath, out errText);
                if (!loadOk) { MessageBox.Show(errText, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Exclamation); return; }
                runningGame = selectedGame;
                // The frame bitmap and the last rendered sequence are reset, so frames from the
                // new core are not compared with the old game's.
                writeableBmp = null;
                lastRenderedSeq = -1;
                string romDir = baseDir; string romFull = selectedGame.FilePath;
                // The callback may arrive off the UI thread, so it marshals to the Dispatcher. A
                // positive GameId shows the trophy popup: for example, 12 of 40 unlocked with
                // points reads "12/40 Trophies  •  85/400 pts", and "all" is set only when the
                // total is above 0 and all are unlocked. Otherwise only the summary text is shown.
                Action<RaSessionInfo> raCb = delegate(RaSessionInfo info)
                {
                    if (info != null && !string.IsNullOrEmpty(info.SummaryText))
                    {
                        this.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            if (info.GameId > 0)
                            {
                                bool all = info.TotalCount > 0 && info.UnlockedCount >= info.TotalCount;
                                string gn = !string.IsNullOrEmpty(info.GameTitle) ? info.GameTitle : selectedGame.Title;
                                string sub = info.UnlockedCount + "/" + info.TotalCount + " " + Loc.L("Kubok", "Trophies", "Kupa", "Трофеи", "Trofeos") + (info.TotalPoints > 0 ? "  •  " + info.EarnedPoints + "/" + info.TotalPoints + " pts" : "");
                                ShowPs5TrophyPopup(gn, sub, info.EarnedPoints, all);
                            }
                            else NotifyStage(info.SummaryText);
                        }));
                    }
                };
                RetroAchievementsClient.QueryGameAsync(romDir, romFull, raCb);
                // Cheats are keyed by the host's loaded ROM name, merged with the database cheats,
                // and applied only when the list is not empty.
                List<KeyValuePair<bool, string>> allCheats = MergeCheats(LibraryHelper.LoadCheats(baseDir, host.LoadedRomName), selectedGame);
                if (allCheats.Count > 0) host.ApplyCheats(allCheats);
                ApplySavedGameProfile(selectedGame.FilePath);
            }
            // Last-played is updated on both fresh launches and resumes; for host games it is kept
            // in memory here and not saved to disk.
            if (runningGame != null)
            {
                string statKey = LibraryHelper.GetGameStatKey(runningGame.FilePath);
                if (!gameStats.TryGetValue(statKey, out GameStatRecord stat)) { stat = new GameStatRecord(); gameStats[statKey] = stat; }
                stat.LastPlayedUtcTicks = DateTime.UtcNow.Ticks; runningGame.LastPlayedUtc = stat.LastPlayedUtcTicks;
            }
            // From here on the code shared by launch and resume unpauses the host, enters the
            // gameplay view and starts the frame-generation timer when that option is on.
            host.IsPaused = false; ConsoleSfx.PlayLaunch(host); UpdateToolBtnLabel(btnStagePause, "\uE769", ""); hdExplicitBezelEnabled = false; inGameplayView = true; if (frameGen2xEnabled) frameGenTimer.Start(); SyncVSyncHook();
            launcherView.Visibility = Visibility.Collapsed; gameplayView.Visibility = Visibility.Visible; UpdateConsoleBezelOverlay(); UpdateDiscordPresenceForCurrentState();
            txtStageTitle.Text = runningGame.Title; txtStageTitle.ToolTip = runningGame.Title;
            NotifyStage(Loc.T("Msg_StageHint"));
        }

        /// <summary>
        /// Quick resume must be saved before the unload, because saving needs the host still
        /// running. The showcase is then refreshed so the play button and footer return to the
        /// not-running state.
        /// </summary>
        private void StopRunningGameFromMenu()
        {
            SaveQuickResumeForCurrentGame();
            CloseDockedEngine();
            if (host != null) host.StopAndUnloadGame();
            runningGame = null; writeableBmp = null; sharedGameImage.Source = null;
            UpdateConsoleBezelOverlay(); UpdateDiscordPresenceForCurrentState();
            if (selectedGame != null) HighlightGameInMenu(selectedGame);
        }

        private void ExitGameplayToLauncher()
        {
            // Borderless fullscreen is left first, so the launcher is shown in a normal window.
            if (isBorderlessFullscreen) ToggleBorderlessFullscreen();
            // A hardware engine is closed and forgotten, whereas a host game is only paused below
            // so Play can resume it.
            if (IsHardwareEngineActive()) { CloseDockedEngine(); runningGame = null; }
            if (host != null && host.IsGameRunning)
            {
                // Any recording is stopped and quick resume is saved before the pause, so the
                // saved state and thumbnail match the frame at exit.
                if (host.CaptureEngine != null && host.CaptureEngine.IsRecording) ToggleVideoRecording();
                SaveQuickResumeForCurrentGame();
                host.IsPaused = true;
            }
            inGameplayView = false; UpdateStageBarForHardwareMode(false); SyncVSyncHook(); UpdateConsoleBezelOverlay(); UpdateDiscordPresenceForCurrentState();
            if (subtitleOverlayBorder != null) subtitleOverlayBorder.Visibility = Visibility.Collapsed;
            // Only Stop depends on the timer check; the watch flag and the last hash are reset
            // every time.
            if (autoTranslateTimer != null) autoTranslateTimer.Stop(); autoTranslateWatch = false; lastAutoTransHash = 0;
            gameplayView.Visibility = Visibility.Collapsed; launcherView.Visibility = Visibility.Visible;
            if (selectedGame != null) HighlightGameInMenu(selectedGame);
        }

    }
}
