/*
 * Reads and writes the window's personalization settings as KEY=VALUE lines in
 * saves/personalization.cfg, and keeps the user's game collections as tab-separated lines in
 * saves/collections.cfg. Loading and saving settings both end in SyncPersonalizationToRuntime,
 * which pushes the in-memory fields into ConsoleSfx, DiscordRpc, the host, its capture engine and
 * the clock. Collections live in the shared userCollections dictionary: the dropdown menu reads
 * it, the creation dialog adds to it and writes it back, and choosing an entry sets
 * activeCollectionFilter before the game shelf is rebuilt. The replay action checks the running
 * game and the capture engine, then saves a clip asynchronously and reports the result on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Linq;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Each line is split at its first '=' and the trimmed key is matched exactly, with case
        /// counting. Unknown keys are ignored, and keys that are absent leave their fields at
        /// whatever value they already held. Boolean keys use two rules: with v != "0" any value
        /// except "0" turns the flag on, so "yes" counts as true. With v == "1" only "1" turns it
        /// on.
        /// </summary>
        private void LoadPersonalizationSettings()
        {
            // An exception while reading is swallowed. Values parsed before the failure are kept,
            // and the range checks, path resolution and runtime sync below the try still run.
            try
            {
                string personFile = System.IO.Path.Combine(baseDir, "saves", "personalization.cfg");
                if (System.IO.File.Exists(personFile))
                {
                    foreach (string line in System.IO.File.ReadAllLines(personFile, System.Text.Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // eq > 0 skips lines that have no '=' and lines that begin with '='. Only
                        // the first '=' splits, so "LOCK_HASH=ab=c" yields the value "ab=c".
                        if (eq > 0)
                        {
                            string k = line.Substring(0, eq).Trim();
                            string v = line.Substring(eq + 1).Trim();
                            // SFX_VOL, BACKDROP, CARD_SIZE, WALLPAPER_FIT, WALLPAPER_OPACITY and
                            // AVATAR_ID parse straight into their fields. A failed int.TryParse
                            // writes 0 there, so "SFX_VOL=abc" leaves the volume at 0.
                            if (k == "BOOT_SPLASH") bootSplashEnabled = (v != "0");
                            else if (k == "BOOT_SOUND") bootSoundEnabled = (v != "0");
                            else if (k == "MENU_SFX") menuSfxEnabled = (v != "0");
                            else if (k == "SFX_VOL") int.TryParse(v, out sfxVolumePercent);
                            else if (k == "ACCENT") accentPreset = v.ToUpperInvariant();
                            else if (k == "CUSTOM_HEX") customAccentHex = v;
                            else if (k == "USER_NAME") userDisplayName = v;
                            else if (k == "BOOT_VOICE_GREETING") bootVoiceGreetingEnabled = (v != "0");
                            else if (k == "BOOT_VOICE_GENDER")
                            {
                                // Parsing into a local means a bad value leaves bootVoiceGender
                                // unchanged. A valid value is clamped to 0..2, so 5 becomes 2 and
                                // -1 becomes 0.
                                int bvg;
                                if (int.TryParse(v, out bvg)) bootVoiceGender = Math.Max(0, Math.Min(2, bvg));
                            }
                            else if (k == "LOCK_HASH") appPasswordHash = v;
                            else if (k == "BACKDROP") int.TryParse(v, out backdropOpacityLevel);
                            else if (k == "BEZEL") consoleBezelEnabled = (v != "0");
                            else if (k == "DISCORD_RPC") discordRpcEnabled = (v != "0");
                            else if (k == "REPLAY15") instantReplayEnabled = (v != "0");
                            else if (k == "GRID_MODE") libraryGridMode = (v == "1");
                            else if (k == "BOOKSHELF_MODE") bookshelfMode = (v == "1");
                            else if (k == "CARD_SIZE") int.TryParse(v, out cardSizeMode);
                            else if (k == "SWAP_AB") swapNintendoFaceButtons = (v == "1");
                            else if (k == "WASD_PROFILE") wasdKeyProfile = (v == "1");
                            else if (k == "WALLPAPER") customWallpaperPath = v;
                            else if (k == "WALLPAPER_FIT") int.TryParse(v, out wallpaperFitMode);
                            else if (k == "WALLPAPER_OPACITY") int.TryParse(v, out wallpaperOpacityPercent);
                            else if (k == "CUSTOM_BOOT_SOUND") customBootSoundPath = v;
                            else if (k == "BOOT_SOUND_LIMIT")
                            {
                                // Clamped to 3..60 seconds, so 1 becomes 3 and 90 becomes 60.
                                // Unparseable text keeps the current limit.
                                int bsl;
                                if (int.TryParse(v, out bsl)) customBootSoundLimitSeconds = Math.Max(3, Math.Min(60, bsl));
                            }
                            else if (k == "BOOT_SOUND_CONTINUE") customBootSoundContinueAfterLimit = (v == "1");
                            else if (k == "BOOT_SOUND_SKIP_CONTINUE") customBootSoundContinueOnSkip = (v == "1");
                            else if (k == "BOOT_VIDEO_MUTED") customBootVideoMuted = (v == "1");
                            else if (k == "BOOT_SOUND_MUTED") customBootSoundMuted = (v == "1");
                            else if (k == "CUSTOM_BOOT_VIDEO") customBootVideoPath = v;
                            else if (k == "CUSTOM_BOOT_IMAGE") customBootImagePath = v;
                            else if (k == "CUSTOM_CLICK_SFX") customClickSoundPath = v;
                            else if (k == "CUSTOM_TAB_SFX") customTabSoundPath = v;
                            else if (k == "AVATAR_ID") int.TryParse(v, out profileAvatarId);
                            else if (k == "AVATAR_PATH") customAvatarPath = v;
                            else if (k == "CLOCK_12H") clockUse12Hour = (v == "1");
                            else if (k == "SHOW_BATTERY") showBatteryIndicator = (v != "0");
                            else if (k == "STARTUP_TAB") startupFilterMode = v.ToUpperInvariant();
                            else if (k == "ZEN_MODE") zenModeHideHero = (v == "1");
                            else if (k == "QUICK_RESUME") quickResumeEnabled = (v != "0");
                            else if (k == "CARD_BGM") cardPreviewMusicEnabled = (v != "0");
                            else if (k == "GAMEPAD_HOTKEYS") gamepadHotkeysEnabled = (v != "0");
                            else if (k == "POWER_MODE")
                            {
                                // Power mode is clamped to 0..3, so 7 becomes 3. An invalid number
                                // leaves emulatorPowerMode untouched.
                                int pm;
                                if (int.TryParse(v, out pm)) emulatorPowerMode = Math.Max(0, Math.Min(3, pm));
                            }
                            else if (k == "CRT_ALPHA")
                            {
                                // Scanline alpha is clamped to 20..180, so 255 becomes 180 and 5
                                // becomes 20.
                                int ca;
                                if (int.TryParse(v, out ca)) crtScanlineAlpha = Math.Max(20, Math.Min(180, ca));
                            }
                            else if (k == "THEME_ID")
                            {
                                // An empty THEME_ID leaves activeCustomTheme as it was. A
                                // non-empty id that matches no theme sets it to null.
                                if (!string.IsNullOrEmpty(v))
                                {
                                    // Lookup built-ins + community themes
                                    List<PlayBoxThemeDef> allAvail = new List<PlayBoxThemeDef>();
                                    // Built-in themes go in first and Find returns the first
                                    // match, ignoring case. A built-in therefore wins over a
                                    // community theme that has the same id.
                                    allAvail.AddRange(ThemeMarketplaceEngine.GetBuiltInThemes());
                                    allAvail.AddRange(ThemeMarketplaceEngine.LoadCommunityThemes(baseDir));
                                    activeCustomTheme = allAvail.Find(t => string.Equals(t.Id, v, StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // These range checks run after parsing, even when the file is missing or unreadable. A
            // value out of range goes back to a default, for example SFX_VOL=150 becomes 65 and
            // CARD_SIZE=3 becomes 1.
            if (sfxVolumePercent < 0 || sfxVolumePercent > 100) sfxVolumePercent = 65;
            if (backdropOpacityLevel < 0 || backdropOpacityLevel > 2) backdropOpacityLevel = 1;
            if (cardSizeMode < 0 || cardSizeMode > 2) cardSizeMode = 1;
            if (wallpaperFitMode < 0 || wallpaperFitMode > 2) wallpaperFitMode = 0;
            // A failed parse writes 0 here, which is below the minimum of 10, so bad wallpaper
            // opacity text ends up at 100.
            if (wallpaperOpacityPercent < 10 || wallpaperOpacityPercent > 100) wallpaperOpacityPercent = 100;
            // STARTUP_TAB was upper-cased when parsed, so "favorites" passes as FAVORITES. Any
            // value other than the three names becomes ALL.
            if (startupFilterMode != "ALL" && startupFilterMode != "FAVORITES" && startupFilterMode != "RECENT") startupFilterMode = "ALL";

            // Every stored file path, whether loaded or kept from before, goes through
            // ResolvePortableSavePath before it is used.
            customWallpaperPath = ResolvePortableSavePath(customWallpaperPath);
            customAvatarPath = ResolvePortableSavePath(customAvatarPath);
            customBootSoundPath = ResolvePortableSavePath(customBootSoundPath);
            customBootVideoPath = ResolvePortableSavePath(customBootVideoPath);
            customBootImagePath = ResolvePortableSavePath(customBootImagePath);
            customClickSoundPath = ResolvePortableSavePath(customClickSoundPath);
            customTabSoundPath = ResolvePortableSavePath(customTabSoundPath);

            // Pushes the values just loaded into the sound, presence, host and clock objects.
            SyncPersonalizationToRuntime();
        }

        /// <summary>
        /// Rewrites the whole file from the current fields in a fixed order; the loader looks up
        /// keys, so order does not matter to it. CR and LF are stripped from free-text values so
        /// each setting stays on one line for the loader's line-based split. USER_NAME also loses
        /// every '='. Null strings are written as empty values, and THEME_ID is empty when no theme
        /// is active.
        /// </summary>
        private void SavePersonalizationSettings()
        {
            try
            {
                // Makes sure the saves folder exists before writing. This does nothing if the
                // folder is already there.
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(baseDir, "saves"));
                string[] lines = new string[]
                {
                    "BOOT_SPLASH=" + (bootSplashEnabled ? "1" : "0"),
                    "BOOT_SOUND=" + (bootSoundEnabled ? "1" : "0"),
                    "MENU_SFX=" + (menuSfxEnabled ? "1" : "0"),
                    "SFX_VOL=" + sfxVolumePercent,
                    "ACCENT=" + accentPreset,
                    "CUSTOM_HEX=" + (customAccentHex ?? "").Trim(),
                    "USER_NAME=" + (userDisplayName ?? "").Replace("\r", "").Replace("\n", "").Replace("=", ""),
                    "BOOT_VOICE_GREETING=" + (bootVoiceGreetingEnabled ? "1" : "0"),
                    "BOOT_VOICE_GENDER=" + bootVoiceGender,
                    "LOCK_HASH=" + (appPasswordHash ?? "").Replace("\r", "").Replace("\n", ""),
                    "BACKDROP=" + backdropOpacityLevel,
                    "BEZEL=" + (consoleBezelEnabled ? "1" : "0"),
                    "DISCORD_RPC=" + (discordRpcEnabled ? "1" : "0"),
                    "REPLAY15=" + (instantReplayEnabled ? "1" : "0"),
                    "GRID_MODE=" + (libraryGridMode ? "1" : "0"),
                    "BOOKSHELF_MODE=" + (bookshelfMode ? "1" : "0"),
                    "CARD_SIZE=" + cardSizeMode,
                    "SWAP_AB=" + (swapNintendoFaceButtons ? "1" : "0"),
                    "WASD_PROFILE=" + (wasdKeyProfile ? "1" : "0"),
                    "WALLPAPER=" + (customWallpaperPath ?? "").Replace("\r", "").Replace("\n", ""),
                    "WALLPAPER_FIT=" + wallpaperFitMode,
                    "WALLPAPER_OPACITY=" + wallpaperOpacityPercent,
                    "CUSTOM_BOOT_SOUND=" + (customBootSoundPath ?? "").Replace("\r", "").Replace("\n", ""),
                    "BOOT_SOUND_LIMIT=" + customBootSoundLimitSeconds,
                    "BOOT_SOUND_CONTINUE=" + (customBootSoundContinueAfterLimit ? "1" : "0"),
                    "BOOT_SOUND_SKIP_CONTINUE=" + (customBootSoundContinueOnSkip ? "1" : "0"),
                    "BOOT_VIDEO_MUTED=" + (customBootVideoMuted ? "1" : "0"),
                    "BOOT_SOUND_MUTED=" + (customBootSoundMuted ? "1" : "0"),
                    "CUSTOM_BOOT_VIDEO=" + (customBootVideoPath ?? "").Replace("\r", "").Replace("\n", ""),
                    "CUSTOM_BOOT_IMAGE=" + (customBootImagePath ?? "").Replace("\r", "").Replace("\n", ""),
                    "CUSTOM_CLICK_SFX=" + (customClickSoundPath ?? "").Replace("\r", "").Replace("\n", ""),
                    "CUSTOM_TAB_SFX=" + (customTabSoundPath ?? "").Replace("\r", "").Replace("\n", ""),
                    "AVATAR_ID=" + profileAvatarId,
                    "AVATAR_PATH=" + (customAvatarPath ?? "").Replace("\r", "").Replace("\n", ""),
                    "CLOCK_12H=" + (clockUse12Hour ? "1" : "0"),
                    "SHOW_BATTERY=" + (showBatteryIndicator ? "1" : "0"),
                    "STARTUP_TAB=" + startupFilterMode,
                    "ZEN_MODE=" + (zenModeHideHero ? "1" : "0"),
                    "QUICK_RESUME=" + (quickResumeEnabled ? "1" : "0"),
                    "CARD_BGM=" + (cardPreviewMusicEnabled ? "1" : "0"),
                    "GAMEPAD_HOTKEYS=" + (gamepadHotkeysEnabled ? "1" : "0"),
                    "POWER_MODE=" + emulatorPowerMode,
                    "CRT_ALPHA=" + crtScanlineAlpha,
                    "THEME_ID=" + (activeCustomTheme != null ? activeCustomTheme.Id : "")
                };
                // Overwrites personalization.cfg as UTF-8. If anything throws, the catch below
                // discards the error and the old file may remain.
                System.IO.File.WriteAllLines(System.IO.Path.Combine(baseDir, "saves", "personalization.cfg"), lines, System.Text.Encoding.UTF8);
            }
            catch { }
            // The sync runs even if the write failed, so the runtime always follows the in-memory
            // values rather than the file.
            SyncPersonalizationToRuntime();
        }

        /// <summary>
        /// Copies the current fields into the static ConsoleSfx and DiscordRpc settings, the host
        /// and the clock. It is called at the end of both loading and saving.
        /// </summary>
        private void SyncPersonalizationToRuntime()
        {
            ConsoleSfx.BootSoundEnabled = bootSoundEnabled;
            ConsoleSfx.MenuSfxEnabled = menuSfxEnabled;
            ConsoleSfx.SfxVolumePercent = sfxVolumePercent;
            ConsoleSfx.VoiceGender = bootVoiceGender;
            ConsoleSfx.CustomBootSoundPath = customBootSoundPath;
            // The limit is clamped to 3..60 here as in the loader, so ConsoleSfx receives a value
            // in range whatever the field holds.
            ConsoleSfx.CustomBootLimitSeconds = Math.Max(3, Math.Min(60, customBootSoundLimitSeconds));
            ConsoleSfx.CustomBootContinueAfterLimit = customBootSoundContinueAfterLimit;
            ConsoleSfx.CustomBootSoundMuted = customBootSoundMuted;
            ConsoleSfx.CustomClickSoundPath = customClickSoundPath;
            ConsoleSfx.CustomTabSoundPath = customTabSoundPath;
            ConsoleSfx.CardMusicEnabled = cardPreviewMusicEnabled;
            // Turning card preview music off also stops any preview that is playing now, not just
            // future ones.
            if (!cardPreviewMusicEnabled) ConsoleSfx.StopCardPreviewMusic();
            DiscordRpc.Enabled = discordRpcEnabled;

            // Host settings are applied only when a host exists. The replay flag also needs a
            // capture engine, otherwise it is skipped.
            if (host != null)
            {
                host.SwapNintendoFaceButtons = swapNintendoFaceButtons;
                if (host.CaptureEngine != null)
                    host.CaptureEngine.InstantReplayEnabled = instantReplayEnabled;
            }

            // Redraws the clock text at once with the current time through FormatHomeClock, if the
            // clock control exists.
            if (txtClock != null)
                txtClock.Text = FormatHomeClock(DateTime.Now);

            // The emulator power mode is applied on every sync, with the false argument as given
            // here.
            ApplyEmulatorPowerMode(false);
        }

        /// <summary>
        /// Rebuilds userCollections from scratch. The four default collections are added first as
        /// empty sets that ignore case, so they exist even if the file is missing or unreadable.
        /// Each file line is "collection&lt;TAB&gt;gameKey". A name not seen before creates a new
        /// collection, and lines naming a default collection add to its seeded set.
        /// </summary>
        private void LoadCollections()
        {
            userCollections.Clear();
            string[] defaults = new string[] { "Bitirdiklərim", "2P Co-op", "RPG", "Klassiklər" };
            foreach (string d in defaults)
            {
                userCollections[d] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                string cfgFile = System.IO.Path.Combine(baseDir, "saves", "collections.cfg");
                if (System.IO.File.Exists(cfgFile))
                {
                    foreach (string line in System.IO.File.ReadAllLines(cfgFile, System.Text.Encoding.UTF8))
                    {
                        // Blank lines and lines whose collection name trims to empty are skipped.
                        // Any fields after the second tab-separated one are ignored.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        string[] parts = line.Split('\t');
                        string col = parts[0].Trim();
                        if (string.IsNullOrEmpty(col)) continue;

                        HashSet<string> set;
                        if (!userCollections.TryGetValue(col, out set))
                        {
                            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            userCollections[col] = set;
                        }
                        // A line like "RPG\t" with nothing after the tab creates or keeps the
                        // collection but adds no game. This is how SaveCollections records empty
                        // collections.
                        if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[1]))
                        {
                            set.Add(parts[1].Trim());
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes one line per collection and game pair, for example "RPG\tkey1" and "RPG\tkey2".
        /// An empty collection becomes a single "name\t" line so that LoadCollections recreates it.
        /// Errors are swallowed and the previous file may remain.
        /// </summary>
        private void SaveCollections()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(baseDir, "saves"));
                List<string> lines = new List<string>();
                foreach (var kvp in userCollections)
                {
                    if (kvp.Value.Count == 0)
                    {
                        lines.Add(kvp.Key + "\t");
                    }
                    else
                    {
                        foreach (string key in kvp.Value)
                        {
                            lines.Add(kvp.Key + "\t" + key);
                        }
                    }
                }
                System.IO.File.WriteAllLines(System.IO.Path.Combine(baseDir, "saves", "collections.cfg"), lines.ToArray(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Shows the active collection name with a down-arrow when a filter is set; otherwise it
        /// shows the localized "Collections" caption.
        /// </summary>
        private string GetCollectionButtonLabel()
        {
            if (!string.IsNullOrEmpty(activeCollectionFilter))
                return activeCollectionFilter + " ▾";
            return Loc.L("Kolleksiyalar ▾", "Collections ▾", "Koleksiyonlar ▾", "Коллекции ▾", "Colecciones ▾");
        }

        /// <summary>
        /// Builds a fresh context menu on every click: an "All Games" entry, one
        /// checked-or-unchecked entry per collection showing its game count, and a create entry.
        /// Selecting a collection sets activeCollectionFilter, refreshes the toolbar label and
        /// rebuilds the shelf.
        /// </summary>
        private void OnCollectionMenuClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = CreateOledContextMenu();

            MenuItem allItem = new MenuItem
            {
                Header = Loc.L("Bütün Oyunlar", "All Games", "Tüm Oyunlar", "Все игры", "Todos los Juegos"),
                FontFamily = FontDisplay,
                FontSize = 13,
                IsChecked = string.IsNullOrEmpty(activeCollectionFilter)
            };
            // An empty filter means no collection is active. The button label falls back to the
            // default caption and the shelf shows all games again.
            allItem.Click += (s, ev) =>
            {
                activeCollectionFilter = "";
                if (btnHomeCollection != null) UpdateToolBtnLabel(btnHomeCollection, "\uE8F1", GetCollectionButtonLabel());
                RebuildGameShelf();
            };
            menu.Items.Add(allItem);
            menu.Items.Add(new Separator());

            // Entries follow the dictionary's enumeration order. The check mark compares names
            // ignoring case.
            foreach (var kvp in userCollections)
            {
                // capCol is a new local in each iteration, so every Click handler keeps its own
                // collection name.
                string capCol = kvp.Key;
                MenuItem item = new MenuItem
                {
                    Header = capCol + "  (" + kvp.Value.Count + ")",
                    FontFamily = FontDisplay,
                    FontSize = 13,
                    IsChecked = string.Equals(activeCollectionFilter, capCol, StringComparison.OrdinalIgnoreCase)
                };
                item.Click += (s, ev) =>
                {
                    activeCollectionFilter = capCol;
                    if (btnHomeCollection != null) UpdateToolBtnLabel(btnHomeCollection, "\uE8F1", GetCollectionButtonLabel());
                    RebuildGameShelf();
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());
            MenuItem createItem = new MenuItem
            {
                Header = Loc.L("+ Yeni Kolleksiya Yarat...", "+ Create New Collection...", "+ Yeni Koleksiyon...", "+ Новая коллекция...", "+ Nueva Colección..."),
                FontFamily = FontDisplay,
                FontSize = 13
            };
            // selectedGame is read when the item is clicked, not when the menu is built. It may be
            // null, in which case an empty collection is created.
            createItem.Click += (s, ev) => PromptNewCollectionForGame(selectedGame);
            menu.Items.Add(createItem);

            // The menu opens directly below the collection button.
            menu.PlacementTarget = btnHomeCollection;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows a borderless modal dialog, owned by this window, that asks for a collection name.
        /// Committing creates the collection if needed, adds the game's stat key when a game is
        /// given, saves, rebuilds the shelf and closes the dialog.
        /// </summary>
        private void PromptNewCollectionForGame(GameEntry game)
        {
            Window dlg = new Window
            {
                Title = Loc.L("Yeni Kolleksiya", "New Collection", "Yeni Koleksiyon", "Новая коллекция", "Nueva Colección"),
                Width = 380, Height = 170,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromArgb(255, 11, 15, 24)),
                Foreground = Brushes.White,
                FontFamily = FontBody
            };

            Border outerBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 52, 68, 96)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18)
            };
            StackPanel sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                FontFamily = FontDisplay,
                Text = Loc.L("Yeni Kolleksiya Adı:", "New Collection Name:", "Yeni Koleksiyon Adı:", "Название коллекции:", "Nombre de Colección:"),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            });

            TextBox tb = new TextBox
            {
                Height = 32,
                Background = new SolidColorBrush(Color.FromArgb(255, 20, 26, 40)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 62, 78, 108)),
                Padding = new Thickness(8, 4, 8, 4),
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            sp.Children.Add(tb);

            StackPanel btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // Tabs become spaces because a tab separates fields in collections.cfg. An empty name
            // returns without closing, so the dialog stays open. An existing name is reused and
            // the game is added to it.
            Action commit = () =>
            {
                string name = (tb.Text ?? "").Trim().Replace("\t", " ");
                if (string.IsNullOrEmpty(name)) return;
                if (!userCollections.ContainsKey(name))
                    userCollections[name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (game != null)
                    userCollections[name].Add(LibraryHelper.GetGameStatKey(game.FilePath));
                SaveCollections();
                RebuildGameShelf();
                ConsoleSfx.PlayConfirm(host);
                dlg.Close();
            };

            Border cancelBtn = new Border
            {
                Height = 30, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(Color.FromArgb(255, 28, 34, 48)),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = Loc.L("Ləğv et", "Cancel", "İptal", "Отмена", "Cancelar"), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 }
            };
            cancelBtn.MouseLeftButtonUp += (s, e) => dlg.Close();

            Border ok = new Border
            {
                Height = 30, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(GetAccentPrimaryColor()),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = Loc.L("Yarat", "Create", "Oluştur", "Создать", "Crear"), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 }
            };
            ok.MouseLeftButtonUp += (s, e) => commit();
            // Enter commits exactly as the Create button does, and Escape closes the dialog
            // without saving.
            tb.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { commit(); return; }
                if (e.Key == Key.Escape) dlg.Close();
            };

            btnRow.Children.Add(cancelBtn);
            btnRow.Children.Add(ok);
            sp.Children.Add(btnRow);
            outerBorder.Child = sp;
            dlg.Content = outerBorder;
            // Focus is given to the text box only after the window has loaded, so typing can start
            // at once.
            dlg.Loaded += (s, e) => tb.Focus();
            // ShowDialog blocks until the dialog closes, whether by commit, Cancel or Escape.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Shows a failure toast and returns early when there is no host, no capture engine or no
        /// running game, or when instant replay is turned off. Otherwise it asks the capture engine
        /// to save the buffered clip and reports the outcome.
        /// </summary>
        private void SaveInstantReplayClip()
        {
            if (host == null || host.CaptureEngine == null || !host.IsGameRunning)
            {
                ShowPs5Toast("PS5 Share (15s)", Loc.L("Aktiv retro oyun işləmir", "No active retro game running", "Aktif retro oyun yok", "Нет активной ретро-игры", "Sin juego retro activo"), false);
                return;
            }
            if (!instantReplayEnabled)
            {
                ShowPs5Toast("PS5 Share (15s)", Loc.L("Ayarlardan 'Son 15 Saniyə Klipi' aktiv edin", "Enable '15s Instant Replay' in Settings", "Ayarlardan Son 15sn Klip'i açın", "Включите 'Повтор 15 сек' в настройках", "Activa Clip 15s en Ajustes"), false);
                return;
            }
            // The running game's title names the clip. "RenlaFen" is used when runningGame is
            // null.
            string gTitle = (runningGame != null) ? runningGame.Title : "RenlaFen";
            host.CaptureEngine.SaveInstantReplayAsync(gTitle, delegate(bool ok, string path)
            {
                // The completion callback's thread is not assumed. BeginInvoke queues the sound,
                // stage message and toast on the window's dispatcher.
                this.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (ok)
                    {
                        ConsoleSfx.PlayConfirm(host);
                        string fname = System.IO.Path.GetFileName(path);
                        NotifyStage(Loc.L("PS5 Share: Son 15 saniyə saxlandı! → ", "PS5 Share: Last 15s saved! → ", "PS5 Share: Son 15sn kaydedildi! → ", "PS5 Share: Последние 15 сек сохранены! → ", "PS5 Share: ¡Últimos 15s guardados! → ") + fname);
                        ShowPs5Toast("PS5 Share • 15s Clip", fname, true);
                    }
                    else
                    {
                        // A failed save is reported as too few buffered frames, the only failure
                        // message this code gives.
                        ShowPs5Toast("PS5 Share (15s)", Loc.L("Hələ kifayət qədər kadr yığılmayıb (bir neçə saniyə oynayın)", "Not enough frames buffered yet (play a few seconds)", "Henüz yeterli kare birikmedi", "Недостаточно кадров в буфере", "Aún no hay suficientes fotogramas"), false);
                    }
                }));
            });
        }
    }
}
