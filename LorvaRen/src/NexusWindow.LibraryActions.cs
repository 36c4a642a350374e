/*
 * Applies the light, dark or custom colour theme, fetches missing cover art in the background,
 * adds scan folders, removes or favourites games, relabels the interface for the current language,
 * and fits the layout to the window size. All of these work on the shared game list `allGames`,
 * the current `selectedGame` and the shared theme brushes, and most end by rebuilding the nav tabs
 * and game shelf. `ApplyLanguageToUI` calls `ApplyResponsiveLayout` last. That call replaces
 * several labels it has just set with shorter width-dependent versions, so label text for those
 * buttons must be changed in both places.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using KairoBox;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Picks one target colour per theme slot: the dark palette when `isDarkMode` is set,
        /// otherwise the light fields. A custom theme then overrides most slots. The results are
        /// pushed into the shared brushes and into window resources.
        /// </summary>
        private void ApplyThemeBrushes()
        {
            var targetShell = isDarkMode ? Color.FromArgb(255, 0, 0, 0) : BgShell;
            var targetSurface = isDarkMode ? Color.FromArgb(255, 0, 0, 0) : BgSurface;
            var targetSurfaceAlt = isDarkMode ? Color.FromArgb(255, 18, 22, 30) : Color.FromArgb(255, 244, 246, 250);
            var targetLine = isDarkMode ? Color.FromArgb(255, 32, 39, 52) : LineSubtle;
            var targetInkPrimary = isDarkMode ? Color.FromArgb(255, 248, 250, 255) : InkPrimary;
            var targetInkSecondary = isDarkMode ? Color.FromArgb(255, 152, 166, 190) : InkSecondary;
            var targetTrack = isDarkMode ? Color.FromArgb(255, 16, 20, 28) : Color.FromArgb(255, 229, 233, 240);
            var targetAccent = isDarkMode ? GetAccentGlowColor() : GetAccentPrimaryColor();

            // A custom theme overrides the mode colours in the order shown. If one hex string
            // fails to parse, the empty catch keeps whatever was assigned before the failure. For
            // example, a bad `SurfaceAltHex` leaves custom shell and surface colours but the
            // mode's line, ink, track and accent colours.
            if (activeCustomTheme != null)
            {
                try
                {
                    targetShell = (Color)ColorConverter.ConvertFromString(activeCustomTheme.ShellHex);
                    targetSurface = (Color)ColorConverter.ConvertFromString(activeCustomTheme.SurfaceHex);
                    targetSurfaceAlt = (Color)ColorConverter.ConvertFromString(activeCustomTheme.SurfaceAltHex);
                    targetLine = (Color)ColorConverter.ConvertFromString(activeCustomTheme.LineHex);
                    // Custom themes get fixed light ink colours only when all four earlier hex
                    // strings parsed.
                    targetInkPrimary = Color.FromArgb(255, 245, 247, 250);
                    targetInkSecondary = Color.FromArgb(255, 160, 174, 198);
                    // The track colour reuses the custom alternate surface, because the custom
                    // theme has no track colour of its own.
                    targetTrack = targetSurfaceAlt;
                    targetAccent = (Color)ColorConverter.ConvertFromString(activeCustomTheme.AccentHex);
                }
                catch { }
            }
            
            // In dark mode the card gets a new translucent white diagonal gradient border. In
            // light mode it shares the line brush, which is recoloured below.
            if (showcaseCardRef != null) showcaseCardRef.BorderBrush = isDarkMode ? (Brush)new LinearGradientBrush(Color.FromArgb(88, 255, 255, 255), Color.FromArgb(22, 255, 255, 255), new Point(0,0), new Point(1,1)) : BrushLine;
            if (showcaseBackdropImage != null)
            {
                double themeBackdropOpacity = isDarkMode ? 0.24 : 0.11;
                // Level 0 hides the backdrop and level 2 uses the stronger opacity (0.42 dark,
                // 0.20 light). Any other level falls back to the theme default, so level 1 in dark
                // mode gives 0.24.
                showcaseBackdropImage.Opacity = backdropOpacityLevel == 0 ? 0 : (backdropOpacityLevel == 2 ? (isDarkMode ? 0.42 : 0.20) : themeBackdropOpacity);
            }
            if (showcaseGlassSheen != null) 
                showcaseGlassSheen.Opacity = isDarkMode ? 1.0 : 0.45;

            // The existing brush instances are recoloured rather than replaced, so elements
            // already holding these brushes repaint with the new colours.
            BrushShell.Color = targetShell;
            BrushSurface.Color = targetSurface;
            BrushSurfaceAlt.Color = targetSurfaceAlt;
            BrushLine.Color = targetLine;
            BrushInkPrimary.Color = targetInkPrimary;
            BrushInkSecondary.Color = targetInkSecondary;
            BrushTrack.Color = targetTrack;
            BrushAccent.Color = targetAccent;
            // Called after the brushes change, so the scrubber's appearance is updated with the
            // new colours.
            UpdateScrubberAppearance();

            if (monitorGlowEffect != null)
            {
                // The glow uses the primary accent even in dark mode or under a custom theme, not
                // the `targetAccent` computed above.
                monitorGlowEffect.Color = GetAccentPrimaryColor();
            }
            if (homeWallpaperImage != null && homeWallpaperImage.Visibility == Visibility.Visible)
            {
                // The percentage is clamped to the range 0.1–1.0, so 5 gives 0.1 and 150 gives
                // 1.0. It is applied only while the wallpaper is shown.
                homeWallpaperImage.Opacity = Math.Max(0.1, Math.Min(1.0, wallpaperOpacityPercent / 100.0));
            }

            // Update modern scrollbars
            RefreshProfileAvatarUI();
            RebuildShowcaseQuickHub();
            // The scrollbars are restyled after the brushes have their new colours.
            ApplyModernScrollBarStyle(this, false);

            // Publish theme brushes as window resources
            this.Resources["ThemeSurface"] = new SolidColorBrush(targetSurface);
            this.Resources["ThemeSurfaceAlt"] = new SolidColorBrush(targetSurfaceAlt);
            this.Resources["ThemeLine"] = new SolidColorBrush(targetLine);
            this.Resources["ThemeTrack"] = new SolidColorBrush(targetTrack);
            // The hover border depends only on dark or light mode; custom themes do not change it.
            this.Resources["ThemeHoverBorder"] = new SolidColorBrush(isDarkMode ? Color.FromArgb(255, 62, 74, 94) : Color.FromArgb(255, 190, 199, 214));

            // Update theme toggle button icon & tooltip
            if (btnHomeTheme != null) 
            {
                // The tooltip and glyph name the mode a click switches to, not the current mode.
                btnHomeTheme.ToolTip = isDarkMode ? Loc.T("Btn_ThemeLight") : Loc.T("Btn_ThemeDark");
                UpdateToolBtnLabel(btnHomeTheme, isDarkMode ? "\uE706" : "\uE708", "");
            }
        }

        /// <summary>
        /// Starts at most one scraping pass at a time. The flag is set here and cleared in the
        /// worker's `finally`, so a later call can start a new pass once the current one ends.
        /// </summary>
        private void StartBackgroundBoxartScraper()
        {
            if (boxartScrapeRunning) return;
            boxartScrapeRunning = true;
            System.Threading.ThreadPool.QueueUserWorkItem((obj) =>
            {
                try
                {
                    // Iterates over a copy, so the UI thread can add or remove games while the
                    // pass runs.
                    foreach (var game in new List<GameEntry>(allGames))
                    {
                        if (game.CoverBitmap != null) continue;
                        string cachePath = GetThumbPath(game);
                        // An existing cache file counts as done without downloading. Otherwise the
                        // download helper is asked to write to the cache path.
                        bool done = System.IO.File.Exists(cachePath) ||
                            LibraryHelper.TryDownloadBoxart(game.ConsoleTag, game.Title, game.FilePath, cachePath);
                        if (done && System.IO.File.Exists(cachePath))
                        {
                            // The game and path are copied into locals, so each queued UI callback
                            // keeps its own values.
                            var g = game;
                            string gp = cachePath;
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                try
                                {
                                    // The game may have been removed from the library between
                                    // queuing and running this callback, so such entries are
                                    // skipped.
                                    if (!allGames.Contains(g)) return;
                                    BitmapImage bmp = new BitmapImage();
                                    bmp.BeginInit();
                                    // `OnLoad` reads the whole file during `EndInit`, so the cache
                                    // file is not held open. `Freeze` makes the bitmap immutable
                                    // and usable across threads.
                                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                                    bmp.UriSource = new Uri(gp, UriKind.Absolute);
                                    bmp.EndInit();
                                    bmp.Freeze();
                                    g.CoverBitmap = bmp;
                                    // The selected game is matched by file path, so the showcase
                                    // cover and backdrop switch to the new art only when this game
                                    // is on display.
                                    if (selectedGame != null && selectedGame.FilePath == g.FilePath && showcaseStaticCoverImage != null)
                                    {
                                        showcaseStaticCoverImage.Source = bmp;
                                        if (showcaseBackdropImage != null) showcaseBackdropImage.Source = bmp;
                                    }
                                    RebuildGameShelf();
                                    // The footer message is not written during gameplay, so
                                    // in-game footer text is kept.
                                    if (txtFooterFps != null && !inGameplayView) txtFooterFps.Text = Loc.F("Msg_BoxartFound", g.Title);
                                }
                                catch { }
                            }));
                        }
                    }
                }
                catch { }
                finally { boxartScrapeRunning = false; }
            });
        }

        /// <summary>
        /// Lets the user pick a folder, registers it as a scan folder and rescans the library. The
        /// picker is owned by this window's handle. A cancelled pick or a folder that does not
        /// exist ends the method with nothing changed.
        /// </summary>
        private void OnScanFolderClick(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            string folder = LibraryHelper.ShowFolderPicker(hwnd, Loc.T("Dlg_PickFolder"));
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;

            int before = allGames.Count;
            LibraryHelper.AddScanFolder(baseDir, folder);
            // The filter is reset to ALL, so newly found games are not hidden by a console filter.
            selectedFilter = "ALL";

            // The rescan runs before the tabs and shelf are rebuilt, because both read `allGames`.
            ScanGamesAndLoadRealCovers();
            RebuildNavTabs();
            RebuildGameShelf();
            if (selectedGame != null) HighlightGameInMenu(selectedGame);
            else if (allGames.Count > 0) HighlightGameInMenu(allGames[0]);

            // Games that came in without covers get art from a new background pass.
            StartBackgroundBoxartScraper();
            // A rescan can shrink the list, so the count is clamped. For example, 40 games before
            // and 37 after reports 0 added.
            int added = Math.Max(0, allGames.Count - before);
            if (txtFooterFps != null) txtFooterFps.Text = Loc.F("Msg_ScanDone", added);
        }

        /// <summary>
        /// Removes the selected game after a Yes confirmation. The game is dropped from the
        /// in-memory list. If its path is listed in `external_games.txt`, that line is deleted;
        /// otherwise the path is appended to `hidden_games.txt`.
        /// </summary>
        private void RemoveSelectedGameFromLibrary()
        {
            if (selectedGame == null) return;
            GameEntry target = selectedGame;
            var confirm = MessageBox.Show(Loc.F("Msg_RemoveAsk", target.Title),
                "KairoBox", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // A game that is running is stopped before it leaves the library.
            if (runningGame != null && runningGame.FilePath == target.FilePath) StopRunningGameFromMenu();

            try
            {
                string savesDir = System.IO.Path.Combine(baseDir, "saves");
                // `CreateDirectory` does nothing if the folder already exists, so the file writes
                // below have a folder to write to.
                System.IO.Directory.CreateDirectory(savesDir);
                string externalFile = System.IO.Path.Combine(savesDir, "external_games.txt");
                string removedPsTitleId = LibraryHelper.ExtractPlayStationTitleId(target.FilePath);
                bool removedFromExternal = false;
                bool externalChanged = false;

                if (System.IO.File.Exists(externalFile))
                {
                    List<string> keep = new List<string>();
                    foreach (string raw in System.IO.File.ReadAllLines(externalFile))
                    {
                        string line = raw.Trim();
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        bool samePath = line.Equals(target.FilePath, StringComparison.OrdinalIgnoreCase);
                        // Lines with the same PlayStation title ID are also dropped, but they do
                        // not set `removedFromExternal`. If only a sibling disc matched, that line
                        // is deleted and the target path is still added to the hidden list.
                        bool samePsTitle = !string.IsNullOrEmpty(removedPsTitleId) &&
                            string.Equals(LibraryHelper.ExtractPlayStationTitleId(line), removedPsTitleId, StringComparison.OrdinalIgnoreCase);
                        if (samePath) { removedFromExternal = true; externalChanged = true; }
                        else if (samePsTitle) { externalChanged = true; }
                        else keep.Add(line);
                    }
                    // The file is rewritten only when a line was dropped. The kept lines are
                    // written trimmed, with blank lines removed.
                    if (externalChanged) System.IO.File.WriteAllLines(externalFile, keep.ToArray());
                }

                if (!removedFromExternal)
                {
                    string blFile = System.IO.Path.Combine(savesDir, "hidden_games.txt");
                    List<string> bl = System.IO.File.Exists(blFile)
                        ? new List<string>(System.IO.File.ReadAllLines(blFile)) : new List<string>();
                    // Duplicates are checked trimmed and case-insensitively, so removing the same
                    // path twice adds it only once.
                    if (!bl.Exists(x => x.Trim().Equals(target.FilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        bl.Add(target.FilePath);
                        System.IO.File.WriteAllLines(blFile, bl.ToArray());
                    }
                }
            }
            catch { }

            // File errors are swallowed above, so the game still leaves the in-memory list even if
            // the lists on disk were not updated.
            int idx = allGames.IndexOf(target);
            allGames.Remove(target);
            // The new selection is the game that now sits at the removed index, clamped to the
            // end. For example, removing index 4 of 5 games selects index 3; removing the only
            // game leaves no selection.
            selectedGame = allGames.Count > 0 ? allGames[Math.Max(0, Math.Min(idx, allGames.Count - 1))] : null;

            RebuildNavTabs();
            RebuildGameShelf();
            if (selectedGame != null) HighlightGameInMenu(selectedGame);
            if (txtFooterFps != null) txtFooterFps.Text = Loc.F("Msg_Removed", target.Title);
        }

        /// <summary>
        /// Flips the selected game's favourite flag and mirrors it into its stats record. A record
        /// is created on first use under the path-derived key, and the whole stats table is saved
        /// on each toggle.
        /// </summary>
        private void ToggleSelectedGameFavorite()
        {
            if (selectedGame == null) return;
            selectedGame.IsFavorite = !selectedGame.IsFavorite;
            string key = LibraryHelper.GetGameStatKey(selectedGame.FilePath);
            GameStatRecord rec;
            if (!gameStats.TryGetValue(key, out rec)) { rec = new GameStatRecord(); gameStats[key] = rec; }
            rec.IsFavorite = selectedGame.IsFavorite;
            LibraryHelper.SaveStats(baseDir, gameStats);
            // The highlight is redrawn, so the favourite marker reflects the new state.
            HighlightGameInMenu(selectedGame);
        }

        /// <summary>
        /// Re-applies the current language to game metadata, toolbar buttons, footer prompts and
        /// stage controls, then rebuilds the shelf and reapplies the responsive layout.
        /// </summary>
        private void ApplyLanguageToUI()
        {
            // Refresh localized game metadata from stored raw titles
            foreach (var game in allGames)
            {
                // Metadata is rebuilt from the stored raw title, not the currently localized one,
                // so switching languages does not translate an already translated title.
                Loc.LocalizeGameMetadata(game, GetGameRawTitleForMetadata(game.FilePath, game.ConsoleTag));
            }

            if (btnHomeLang != null) UpdateToolBtnLabel(btnHomeLang, "\uE774", Loc.ShortCode() + " ▾");
            if (btnHomeFsr != null) UpdateToolBtnLabel(btnHomeFsr, "\uE790", fsrSuperResEnabled ? Loc.F("Btn_FsrOn", superScaler.UpscalerShortName) : Loc.F("Btn_FsrOff", superScaler.UpscalerShortName));
            if (btnStageFsr != null) UpdateToolBtnLabel(btnStageFsr, "\uE945", GetStageGraphicsBadgeText());
            if (btnHomeCaptures != null) UpdateToolBtnLabel(btnHomeCaptures, "\uE8B7", Loc.T("Btn_Captures"));
            if (btnHomeStats != null) {
                RefreshProfileAvatarUI();
                // `Loc.L` takes one string per supported language, in the same order at every
                // call.
                btnHomeStats.ToolTip = Loc.L("KairoBox Statistika & Profil", "KairoBox Stats & Profile", "KairoBox İstatistik & Profil", "Статистика и профиль KairoBox", "Estadísticas y Perfil KairoBox");
            }
            RebuildShowcaseQuickHub();
            if (btnHomeStore != null) UpdateToolBtnLabel(btnHomeStore, "\uE719", Loc.T("Btn_Store"));
            if (btnHomeOpenRom != null) UpdateToolBtnLabel(btnHomeOpenRom, "\uE8E5", Loc.T("Btn_OpenGame"));
            if (btnHomeScanFolder != null) UpdateToolBtnLabel(btnHomeScanFolder, "\uE8B7", Loc.T("Btn_ScanFolder"));
            if (btnHomeSort != null) {
                UpdateToolBtnLabel(btnHomeSort, "\uE8CB", GetSortButtonLabel());
                btnHomeSort.ToolTip = Loc.L("Kitabxana sıralaması", "Library Sort Order", "Kütüphane Sıralaması", "Сортировка библиотеки", "Orden de Biblioteca");
            }
            if (btnHomeControls != null) btnHomeControls.ToolTip = Loc.T("Btn_Controls");
            if (btnHomeSettings != null) btnHomeSettings.ToolTip = Loc.L(
                "Ayarlar & Fərdiləşdirmə", "Settings & Personalization",
                "Ayarlar & Kişiselleştirme", "Настройки и персонализация", "Ajustes y Personalización");
            if (btnHomeImport != null) UpdateToolBtnLabel(btnHomeImport, "\uE896", Loc.L("İdxal", "Import", "İçe Aktar", "Импорт", "Importar"));
            if (btnHomeGuide != null) btnHomeGuide.ToolTip = Loc.L("İstifadə Qaydaları (F1)", "User Guide (F1)", "Kullanım Kılavuzu (F1)", "Руководство (F1)", "Guía de Uso (F1)");
            if (btnHomeRandom != null) btnHomeRandom.ToolTip = Loc.L("Təsadüfi Oyun Seç (Surprise Me)", "Pick Random Game (Surprise Me)", "Rastgele Oyun Seç (Sürpriz)", "Случайная игра", "Juego Aleatorio");
            if (btnHomeCollection != null) {
                UpdateToolBtnLabel(btnHomeCollection, "\uE8F1", GetCollectionButtonLabel());
                btnHomeCollection.ToolTip = Loc.L("Xüsusi Kolleksiyalar & Siyahılar", "Custom Collections & Playlists", "Özel Koleksiyonlar", "Коллекции игр", "Colecciones Personalizadas");
            }
            if (txtSearchHint != null) txtSearchHint.Text = Loc.T("Search_Hint");

            if (btnShowcaseLoadSaved != null) UpdateToolBtnLabel(btnShowcaseLoadSaved, "\uE8E5", Loc.T("Btn_StartSaved"));
            if (btnShowcaseStop != null) UpdateToolBtnLabel(btnShowcaseStop, "\uE71A", Loc.T("Btn_CloseGame"));
            if (lblShelfHeader != null) lblShelfHeader.Text = Loc.T("Shelf_Title");
            if (lblShelfSubHint != null) lblShelfSubHint.Text = Loc.T("Shelf_Hint");

            // Localize footer button prompts
            if (footerKeyPromptsPanel != null)
            {
                // The prompts are rebuilt from scratch, so the order of the `Add` calls matters.
                // `ApplyResponsiveLayout` hides children 3, 6 and 7 by index (Stage, Save and
                // Load).
                footerKeyPromptsPanel.Children.Clear();
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt(Loc.T("Btn_Play"), "Z", NintendoRed, () => LaunchOrResumeSelectedGame()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt("B", "X", SonyCobalt, () => HandleMenuBackOrStopAction()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt("START", "Enter", InkPrimary, () => LaunchOrResumeSelectedGame()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt(Loc.T("Key_Stage"), "Tab", InkPrimary, () => LaunchOrResumeSelectedGame()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt(Loc.T("Key_Shot"), "F12", SonyCobalt, () => TakeInstantScreenshot()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt(Loc.T("Key_Rec"), "F9", NintendoRed, () => StartOrToggleRecordingFromAnywhere()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt(Loc.T("Key_Save"), "F5", InkPrimary, () => SaveFromAnywhere()));
                footerKeyPromptsPanel.Children.Add(CreateSwitchKeyPrompt(Loc.T("Key_Load"), "F8", SonyCobalt, () => LoadFromAnywhere()));
            }

            if (btnStageBack != null) UpdateToolBtnLabel(btnStageBack, "\uE72B", Loc.T("Btn_Library"));
            if (btnStageShot != null) btnStageShot.ToolTip = Loc.T("Btn_ShotF12");
            // The REC label is reset only when no recording is active, so a label showing a
            // recording in progress is not overwritten.
            if (btnStageRec != null && (host == null || host.CaptureEngine == null || !host.CaptureEngine.IsRecording))
            {
                UpdateToolBtnLabel(btnStageRec, "\uE7C8", "REC");
            }
            if (btnStageFolder != null) btnStageFolder.ToolTip = Loc.T("Btn_Folder");
            // The pause glyph and tooltip are taken from the host's live paused state, with a (P)
            // shortcut hint. Without a host the button shows the pause state.
            if (btnStagePause != null) { bool isPausedNow = host != null && host.IsPaused; UpdateToolBtnLabel(btnStagePause, isPausedNow ? "\uE768" : "\uE769", ""); btnStagePause.ToolTip = (isPausedNow ? Loc.T("Btn_Resume") : Loc.T("Btn_Pause")) + " (P)"; }
            if (btnStageRewind != null) btnStageRewind.ToolTip = Loc.T("Btn_Rewind");
            if (btnStageCheats != null) { UpdateToolBtnLabel(btnStageCheats, "\uE945", Loc.T("Btn_Cheats")); btnStageCheats.ToolTip = Loc.T("Dlg_CheatsTitle"); }
            if (btnStageControls != null) btnStageControls.ToolTip = Loc.T("Btn_Controls");
            if (btnStageReset != null) btnStageReset.ToolTip = Loc.T("Btn_Reset");
            // The slot button shows the active slot number, such as "S2 ▾".
            if (btnStageSlot != null) { UpdateToolBtnLabel(btnStageSlot, "", "S" + activeSlot + " ▾"); btnStageSlot.ToolTip = Loc.F("Btn_Slot", activeSlot); }
            if (btnStageSave != null) UpdateToolBtnLabel(btnStageSave, "\uE74E", Loc.T("Btn_Save"));
            if (btnStageLoad != null) UpdateToolBtnLabel(btnStageLoad, "\uE8E5", Loc.T("Btn_Load"));
            SyncAudioButtonsUI();

            RebuildNavTabs();
            RebuildGameShelf();
            if (selectedGame != null) HighlightGameInMenu(selectedGame);
            // Runs last, so the width-dependent labels replace the full ones set above on the
            // captures, FSR, store and open buttons.
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Shows, hides, shortens or resizes toolbar items, footer items, showcase text and the
        /// shelf row by window size.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            // An actual size of 100 or less is treated as not yet measured, so the declared
            // `Width`/`Height` is used instead.
            double w = this.ActualWidth > 100 ? this.ActualWidth : this.Width;
            double h = this.ActualHeight > 100 ? this.ActualHeight : this.Height;

            // Below 1840 px the toolbar uses short labels, and below 1220 px some buttons drop
            // their text. For example, at 1300 px the power and FSR buttons show short labels and
            // the clock (shown from 1420 px up) is collapsed.
            bool compactTopBar = w < 1840;
            bool darTopBar = w < 1220;

            if (txtClock != null)
                txtClock.Visibility = w < 1420 ? Visibility.Collapsed : Visibility.Visible;
            // The battery badge is only ever collapsed here; this method never makes it visible
            // again.
            if (batteryStatusBadge != null && w < 1500)
                batteryStatusBadge.Visibility = Visibility.Collapsed;
            if (txtBrandWordmark != null)
                txtBrandWordmark.Visibility = w < 1080 ? Visibility.Collapsed : Visibility.Visible;
            if (brandBoxPanel != null)
                brandBoxPanel.Margin = w < 1480 ? new Thickness(12, 0, 10, 0) : new Thickness(18, 0, 14, 0);

            if (btnHomeCaptures != null)
                UpdateToolBtnLabel(btnHomeCaptures, "\uE8B7", compactTopBar ? "" : Loc.T("Btn_Captures"));
            if (btnHomeStats != null)
                RefreshProfileAvatarUI();

            if (btnHomePowerMode != null)
            {
                // Mode 0 is Eco, 2 is Perf and 3 is Turbo; any other value shows Std.
                string shortLbl = emulatorPowerMode == 0 ? Loc.L("Eko", "Eco", "Eko", "Тихий", "Eco") :
                                  (emulatorPowerMode == 2 ? Loc.L("Perf", "Perf", "Perf", "Произв.", "Rend.") :
                                  (emulatorPowerMode == 3 ? "Turbo" : Loc.L("Std", "Std", "Std", "Станд.", "Est.")));
                UpdateToolBtnLabel(btnHomePowerMode, "\uE945", darTopBar ? "" : (compactTopBar ? shortLbl : GetPowerModeLabel(emulatorPowerMode)));
            }
            if (btnHomeFsr != null)
            {
                string fullFsr = fsrSuperResEnabled ? Loc.F("Btn_FsrOn", superScaler.UpscalerShortName) : Loc.F("Btn_FsrOff", superScaler.UpscalerShortName);
                // The short name drops the NVIDIA/AMD vendor prefix and anything from the first
                // slash onward, so "AMD X/Y" becomes "X".
                string shortName = superScaler.UpscalerShortName.Replace("NVIDIA ", "").Replace("AMD ", "");
                int slashIdx = shortName.IndexOf('/');
                if (slashIdx > 0) shortName = shortName.Substring(0, slashIdx);
                string shortFsr = fsrSuperResEnabled ? shortName : "SR Off";
                UpdateToolBtnLabel(btnHomeFsr, "\uE790", darTopBar ? "" : (compactTopBar ? shortFsr : fullFsr));
            }

            if (btnHomeStore != null)
                UpdateToolBtnLabel(btnHomeStore, "\uE719", w < 1100 ? "" : Loc.T("Btn_Store"));
            if (btnHomeOpenRom != null)
            {
                // In compact Russian layout a shorter fixed word replaces the localized open
                // label.
                string openTxt = w < 1100 ? "" : (compactTopBar && Loc.Current == KairoBox.AppLang.RU ? "Открыть" : Loc.T("Btn_OpenGame"));
                UpdateToolBtnLabel(btnHomeOpenRom, "\uE8E5", openTxt);
            }
            if (host != null && host.AudioEngine != null && btnHomeMute != null)
            {
                // A volume of zero is shown as muted even when the mute flag is off.
                bool isMuted = host.AudioEngine.Muted || host.AudioEngine.VolumePercent <= 0;
                int val = isMuted ? 0 : host.AudioEngine.VolumePercent;
                string tgl = isMuted ? Loc.T("Audio_MutedKey") : Loc.F("Audio_Vol", val);
                btnHomeMute.ToolTip = tgl;
                UpdateToolBtnLabel(btnHomeMute, isMuted ? "\uE74F" : "\uE767", compactTopBar ? "" : tgl);
            }

            if (txtFooterFps != null)
            {
                // The footer text width steps from 190 to 280 to 440 px at the 960 and 1200 px
                // breakpoints.
                txtFooterFps.MaxWidth = w < 960 ? 190 : (w < 1200 ? 280 : 440);
            }
            // The index-based hiding needs all eight prompts built by `ApplyLanguageToUI`.
            if (footerKeyPromptsPanel != null && footerKeyPromptsPanel.Children.Count >= 8)
            {
                var promptVis = w < 1080 ? Visibility.Collapsed : Visibility.Visible;
                footerKeyPromptsPanel.Children[3].Visibility = promptVis;
                footerKeyPromptsPanel.Children[6].Visibility = promptVis;
                footerKeyPromptsPanel.Children[7].Visibility = promptVis;
            }

            // The showcase compacts when the window is under 720 px tall or under 1020 px wide.
            bool compactShowcase = h < 720 || w < 1020;
            if (showcaseCardRef != null)
            {
                showcaseCardRef.Margin = compactShowcase ? new Thickness(16, 10, 16, 10) : new Thickness(28, 22, 28, 18);
                showcaseCardRef.Padding = compactShowcase ? new Thickness(20, 14, 18, 14) : new Thickness(32, 26, 26, 26);
            }
            if (txtShowcaseTitle != null)
            {
                txtShowcaseTitle.FontSize = compactShowcase ? 26 : 38;
                txtShowcaseTitle.Margin = compactShowcase ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 0, 10);
            }
            if (txtShowcaseDesc != null)
            {
                // The description is hidden entirely below 630 px height.
                txtShowcaseDesc.Visibility = h < 630 ? Visibility.Collapsed : Visibility.Visible;
                txtShowcaseDesc.MaxHeight = compactShowcase ? 44 : 68;
                txtShowcaseDesc.Margin = compactShowcase ? new Thickness(0, 0, 0, 12) : new Thickness(0, 0, 0, 22);
            }
            // The shelf row height is set only in shelf mode. Card size 0 gives 218 and size 2
            // gives 286; any other size gives 222 below 690 px height and 252 otherwise.
            if (launcherView != null && launcherView.RowDefinitions.Count >= 4 && !IsEffectiveGridMode)
            {
                double shelfH = cardSizeMode == 0 ? 218 : (cardSizeMode == 2 ? 286 : (h < 690 ? 222 : 252));
                launcherView.RowDefinitions[2].Height = new GridLength(shelfH);
            }

            if (txtStageTitle != null)
            {
                // The stage title width halves below 1060 px.
                txtStageTitle.MaxWidth = w < 1060 ? 105 : 210;
            }
        }
    }
}
