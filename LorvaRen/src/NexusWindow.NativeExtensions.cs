/*
 * Backs the launcher window's personalization features: per-game boxart replacement and
 * re-download, accent colors, the clock format, the battery badge, the home wallpaper, the switch
 * between shelf and grid layouts, and the profile avatar. The boxart paths re-encode or download
 * into the file from GetThumbPath, then load it into GameEntry.CoverBitmap, refresh the showcase
 * images if that game is selected, and rebuild the shelf. The accent helpers read the shared
 * accentPreset and customAccentHex fields and feed the tool-button borders and the avatar badge.
 * The avatar flow copies the picked image, sets profileAvatarId, saves settings, and then rebuilds
 * the header button through BuildAvatarBadge.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;

namespace LorvaRen
{
    public partial class NexusWindow
    {
        /// <summary>
        /// Lets the user pick an image for one game and store it as that game's cached thumbnail.
        /// Any format the dialog accepts is always written back as PNG, so later loads from the
        /// thumbnail path see a single format.
        /// </summary>
        private void SetCustomBoxartForGame(GameEntry game)
        {
            if (game == null) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = game.Title + " — Boxart",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All Files (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                Directory.CreateDirectory(thumbsDir);
                string safePath = GetThumbPath(game);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole file during EndInit and does not keep the source file
                // open. Freeze makes the bitmap read-only so the encoder and several UI elements
                // can share it.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(dlg.FileName, UriKind.Absolute);
                bmp.EndInit();
                bmp.Freeze();

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                // FileMode.Create truncates an existing thumbnail, so a previous cover is fully
                // replaced rather than partly overwritten.
                using (FileStream fs = new FileStream(safePath, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(fs);
                }

                game.CoverBitmap = bmp;
                // Games are matched by FilePath, not by reference. The open showcase updates even
                // when it holds a different GameEntry instance for the same file.
                if (selectedGame != null && selectedGame.FilePath == game.FilePath && showcaseStaticCoverImage != null)
                {
                    showcaseStaticCoverImage.Source = bmp;
                    if (showcaseBackdropImage != null) showcaseBackdropImage.Source = bmp;
                }
                RebuildGameShelf();
                ShowPs5Toast(game.Title, Loc.L("Xüsusi qapaq şəkli yeniləndi", "Custom boxart applied", "Özel kapak görseli uygulandı", "Обложка обновлена", "Carátula actualizada"), true);
            }
            catch (Exception ex)
            {
                // Any failure, whether a bad image, an unwritable thumbs folder or a decode error,
                // is reported in a warning box, and the game keeps its previous cover.
                MessageBox.Show(ex.Message, "KairoBox", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Discards the cached thumbnail and downloads a new one on a thread-pool thread. The
        /// result is applied later on the UI thread, so the method returns before the search
        /// finishes.
        /// </summary>
        private void RescrapeBoxartForGame(GameEntry game)
        {
            if (game == null) return;
            string path = GetThumbPath(game);
            try
            {
                // The old file is deleted first so that the File.Exists check after the download
                // can only see a freshly written file. A failed delete is ignored and the download
                // still runs.
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }

            if (txtFooterFps != null)
            {
                txtFooterFps.Text = Loc.L("Qapaq axtarılır: ", "Searching boxart: ", "Kapak aranıyor: ", "Поиск обложки: ", "Buscando carátula: ") + game.Title;
            }

            // LibraryHelper.TryDownloadBoxart does network and file work that would freeze the
            // window on the UI thread. The game's fields are read from the worker thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool ok = LibraryHelper.TryDownloadBoxart(game.ConsoleTag, game.Title, game.FilePath, path);
                // WPF elements and the window's fields can only be touched from the thread that
                // owns them, so every UI change goes back through the Dispatcher.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Both conditions must hold: a true result without a file on disk still takes
                    // the "not found" branch.
                    if (ok && File.Exists(path))
                    {
                        try
                        {
                            var b = new BitmapImage();
                            b.BeginInit();
                            b.CacheOption = BitmapCacheOption.OnLoad;
                            b.UriSource = new Uri(path, UriKind.Absolute);
                            b.EndInit();
                            b.Freeze();
                            game.CoverBitmap = b;
                            if (selectedGame != null && selectedGame.FilePath == game.FilePath && showcaseStaticCoverImage != null)
                            {
                                showcaseStaticCoverImage.Source = b;
                                if (showcaseBackdropImage != null) showcaseBackdropImage.Source = b;
                            }
                            RebuildGameShelf();
                            ShowPs5Toast(game.Title, Loc.F("Msg_BoxartFound", game.Title), true);
                        }
                        catch { }
                    }
                    else
                    {
                        ShowPs5Toast(game.Title, Loc.L("Online qapaq tapılmadı — sağ kliklə öz şəklinizi seçə bilərsiniz", "Online cover not found — right-click to pick a custom image", "Online kapak bulunamadı — sağ tıkla özel görsel seçebilirsiniz", "Обложка не найдена — выберите свою через ПКМ", "Sin carátula online — clic derecho para elegir imagen"), false);
                    }
                }));
            });
        }

        /// <summary>
        /// Accepts exactly six hex digits, with or without a leading '#'. For example, "#1A2B3C"
        /// gives R=26, G=43, B=60 with full alpha. Three-digit or eight-digit forms, and non-hex
        /// characters, return false and leave color as Transparent.
        /// </summary>
        private static bool TryParseHexColor(string hex, out Color color)
        {
            color = Colors.Transparent;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            string trimmed = hex.Trim();
            if (trimmed.StartsWith("#")) trimmed = trimmed.Substring(1);
            if (trimmed.Length != 6) return false;
            byte r, g, b;
            if (byte.TryParse(trimmed.Substring(0, 2), NumberStyles.HexNumber, null, out r) &&
                byte.TryParse(trimmed.Substring(2, 2), NumberStyles.HexNumber, null, out g) &&
                byte.TryParse(trimmed.Substring(4, 2), NumberStyles.HexNumber, null, out b))
            {
                color = Color.FromArgb(255, r, g, b);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A CUSTOM preset with an unparseable hex string falls through the switch to the default,
        /// so it shows SonyCobalt rather than failing. Unknown preset names also get SonyCobalt.
        /// </summary>
        private Color GetAccentPrimaryColor()
        {
            if (accentPreset == "CUSTOM")
            {
                Color custom;
                if (TryParseHexColor(customAccentHex, out custom)) return custom;
            }
            switch (accentPreset)
            {
                case "CRIMSON": return Color.FromArgb(255, 230, 32, 60);
                case "EMERALD": return Color.FromArgb(255, 16, 168, 112);
                case "VIOLET": return Color.FromArgb(255, 132, 76, 245);
                case "AMBER": return Color.FromArgb(255, 224, 136, 16);
                default: return SonyCobalt;
            }
        }

        /// <summary>
        /// The glow color is a lighter partner of the primary color. For custom colors each channel
        /// gets +48, clamped at 255. For example, #C81E3C (200,30,60) becomes (248,78,108), and a
        /// red of 230 becomes 255, not 278. The clamp keeps the byte cast from wrapping around.
        /// </summary>
        private Color GetAccentGlowColor()
        {
            if (accentPreset == "CUSTOM")
            {
                Color custom;
                if (TryParseHexColor(customAccentHex, out custom))
                    return Color.FromArgb(255, (byte)Math.Min(255, custom.R + 48), (byte)Math.Min(255, custom.G + 48), (byte)Math.Min(255, custom.B + 48));
            }
            switch (accentPreset)
            {
                case "CRIMSON": return Color.FromArgb(255, 255, 86, 108);
                case "EMERALD": return Color.FromArgb(255, 46, 232, 164);
                case "VIOLET": return Color.FromArgb(255, 184, 136, 255);
                case "AMBER": return Color.FromArgb(255, 255, 196, 62);
                default: return Color.FromArgb(255, 96, 196, 255);
            }
        }

        /// <summary>
        /// In 24-hour mode the current culture formats the time. The 12-hour form uses the
        /// invariant culture so the AM/PM marker stays "AM"/"PM"; for example, 14:05 becomes "2:05
        /// PM".
        /// </summary>
        private string FormatHomeClock(DateTime dt)
        {
            if (!clockUse12Hour) return dt.ToString("HH:mm");
            return dt.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows the battery badge only when Windows reports a real battery with a known level.
        /// Every other case collapses the badge, including a disabled setting, an API failure or an
        /// exception.
        /// </summary>
        private void UpdateBatteryIndicator()
        {
            if (batteryStatusBadge == null || txtBatteryIcon == null || txtBatteryPct == null) return;
            // The check time is stamped before the visibility test, so a disabled indicator still
            // counts as checked.
            lastBatteryCheckUtc = DateTime.UtcNow;
            if (!showBatteryIndicator)
            {
                batteryStatusBadge.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                SYSTEM_POWER_STATUS sps;
                // In the Win32 power-status flags, bit 128 marks no system battery. The <= 100
                // test drops the 255 value used when the level is unknown.
                if (GetSystemPowerStatus(out sps) && (sps.BatteryFlag & 128) == 0 && sps.BatteryLifePercent <= 100)
                {
                    // Charging is reported if the machine is on AC power or the charging flag (bit
                    // 8) is set. So a full battery on AC still shows the charging look.
                    bool isCharging = sps.ACLineStatus == 1 || (sps.BatteryFlag & 8) != 0;
                    int pct = sps.BatteryLifePercent;
                    txtBatteryPct.Text = pct + "%";
                    // The icon and the color use different thresholds. At 20% the icon is in the
                    // third of its four tiers, yet the color is already red (<= 20). At 45% the
                    // icon stays in that tier and the color is amber.
                    txtBatteryIcon.Text = isCharging ? "\uEBB5" : (pct >= 80 ? "\uEBA7" : (pct >= 50 ? "\uEBA4" : (pct >= 20 ? "\uEBA2" : "\uEBA0")));
                    Color batteryColor = isCharging ? Color.FromArgb(255, 86, 224, 152) :
                        (pct <= 20 ? Color.FromArgb(255, 255, 96, 110) :
                        (pct <= 45 ? Color.FromArgb(255, 255, 196, 68) : Color.FromArgb(255, 152, 170, 196)));
                    txtBatteryIcon.Foreground = new SolidColorBrush(batteryColor);
                    // The percentage is joined into each language string before Loc.L picks one,
                    // so every variant carries the same number.
                    batteryStatusBadge.ToolTip = isCharging ? (Loc.L("Batareya: " + pct + "% (Şarj olunur)", "Battery: " + pct + "% (Charging)", "Pil: %" + pct + " (Şarj oluyor)", "Батарея: " + pct + "% (Зарядка)", "Batería: " + pct + "% (Cargando)")) : (Loc.L("Batareya: " + pct + "%", "Battery: " + pct + "%", "Pil: %" + pct, "Батарея: " + pct + "%", "Batería: " + pct + "%"));
                    batteryStatusBadge.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch { }
            batteryStatusBadge.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Loads the chosen wallpaper into the home background image, or hides it when no path is
        /// set, the file is gone or decoding fails.
        /// </summary>
        private void ApplyCustomWallpaper()
        {
            if (homeWallpaperImage == null) return;
            try
            {
                if (!string.IsNullOrWhiteSpace(customWallpaperPath) && File.Exists(customWallpaperPath))
                {
                    // The bytes are read into memory first, so the image file is not held open
                    // after loading and can be replaced or deleted later.
                    byte[] bytes = File.ReadAllBytes(customWallpaperPath);
                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(bytes))
                    {
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // Setting only the width decodes at 1280 pixels wide and scales the height
                        // to keep the aspect ratio, which limits memory for large photos.
                        bmp.DecodePixelWidth = 1280;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                    }
                    bmp.Freeze();

                    homeWallpaperImage.Source = bmp;
                    // Fit mode 1 stretches to fill, 2 fills with cropping, and any other value,
                    // including 0, fits the whole image inside.
                    homeWallpaperImage.Stretch = wallpaperFitMode == 1 ? Stretch.Fill : (wallpaperFitMode == 2 ? Stretch.UniformToFill : Stretch.Uniform);
                    // The percentage is clamped to the range 10–100%. A stored 5 becomes 0.10 and
                    // 150 becomes 1.0, so the wallpaper never goes fully invisible.
                    homeWallpaperImage.Opacity = Math.Max(0.10, Math.Min(1.0, wallpaperOpacityPercent / 100.0));
                    homeWallpaperImage.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch { }
            homeWallpaperImage.Source = null;
            homeWallpaperImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reconciles the home layout with three states: zen (hero card hidden), grid, and
        /// horizontal shelf row. It sets grid row heights, the scroller's direction and content,
        /// the navigation chrome, and the toggle buttons' look. It returns early without changes
        /// until the shelf controls exist.
        /// </summary>
        private void ApplyLibraryLayoutMode()
        {
            if (shelfScroller == null || shelfRowPanel == null || shelfGridPanel == null) return;
            bool zen = zenModeHideHero;
            bool gridMode = IsEffectiveGridMode;
            if (showcaseCardRef != null) showcaseCardRef.Visibility = zen ? Visibility.Collapsed : Visibility.Visible;
            if (shelfAreaRef != null)
                shelfAreaRef.Margin = zen ? new Thickness(28, 16, 28, 12) : new Thickness(28, 0, 28, 12);

            if (launcherShowcaseRow != null && launcherShelfRow != null)
            {
                if (zen)
                {
                    // In zen mode the showcase row gets zero height and the shelf takes all the
                    // space. This branch is chosen before grid mode, so zen with grid on still
                    // uses these row heights, while the grid settings further down still apply.
                    launcherShowcaseRow.Height = new GridLength(0);
                    launcherShelfRow.Height = new GridLength(1, GridUnitType.Star);
                    if (showcaseCardRef != null) showcaseCardRef.MaxHeight = double.PositiveInfinity;
                }
                else if (gridMode)
                {
                    launcherShowcaseRow.Height = GridLength.Auto;
                    launcherShelfRow.Height = new GridLength(1, GridUnitType.Star);
                    // In grid mode the showcase is limited to 350 pixels so the grid below keeps
                    // most of the height.
                    if (showcaseCardRef != null) showcaseCardRef.MaxHeight = 350;
                }
                else
                {
                    // In row mode the shelf height follows cardSizeMode: 0 gives 218, 2 gives 286,
                    // and any other value gives 252. The showcase fills the rest.
                    double shelfH = cardSizeMode == 0 ? 218 : (cardSizeMode == 2 ? 286 : 252);
                    launcherShowcaseRow.Height = new GridLength(1, GridUnitType.Star);
                    launcherShelfRow.Height = new GridLength(shelfH);
                    if (showcaseCardRef != null) showcaseCardRef.MaxHeight = double.PositiveInfinity;
                }
            }

            if (gridMode)
            {
                if (shelfLeftCol != null) shelfLeftCol.Width = new GridLength(0);
                if (shelfRightCol != null) shelfRightCol.Width = new GridLength(0);
                if (shelfScrubberRow != null) shelfScrubberRow.Height = new GridLength(0);
                shelfGridPanel.VerticalAlignment = VerticalAlignment.Top;
                shelfGridPanel.Margin = new Thickness(6, zen ? 10 : 4, 6, 12);
                shelfScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                shelfScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                shelfScroller.PanningMode = PanningMode.VerticalOnly;
                // The bookshelf panel replaces the plain grid only when bookshelf mode is on and
                // its panel has been built. Otherwise the grid panel is used.
                shelfScroller.Content = (bookshelfMode && shelfBookshelfPanel != null) ? (object)shelfBookshelfPanel : shelfGridPanel;
                if (shelfCirclePrev != null) shelfCirclePrev.Visibility = Visibility.Collapsed;
                if (shelfCircleNext != null) shelfCircleNext.Visibility = Visibility.Collapsed;
                if (scrubberRail != null) scrubberRail.Visibility = Visibility.Collapsed;
                if (lblShelfSubHint != null) lblShelfSubHint.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (shelfLeftCol != null) shelfLeftCol.Width = new GridLength(48);
                if (shelfRightCol != null) shelfRightCol.Width = new GridLength(48);
                if (shelfScrubberRow != null) shelfScrubberRow.Height = new GridLength(18);
                shelfScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                shelfScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                shelfScroller.PanningMode = PanningMode.HorizontalOnly;
                // Swapping the scroller's Content moves the shelf between panels. The panels are
                // kept, so each keeps its children between switches.
                shelfScroller.Content = shelfRowPanel;
                if (shelfCirclePrev != null) shelfCirclePrev.Visibility = Visibility.Visible;
                if (shelfCircleNext != null) shelfCircleNext.Visibility = Visibility.Visible;
                if (lblShelfSubHint != null) lblShelfSubHint.Visibility = Visibility.Visible;
                // The scrubber thumb position depends on the row layout just restored, so it is
                // recalculated after the switch.
                UpdateConsoleScrubberThumb();
            }

            if (btnHomeViewMode != null)
            {
                UpdateToolBtnLabel(btnHomeViewMode, gridMode ? "\uE8FD" : "\uF0E2", "");
                // An active toggle gets a new accent-glow brush each time, so a changed accent
                // shows on the next layout pass. Inactive toggles use the shared BrushLine.
                btnHomeViewMode.BorderBrush = gridMode ? new SolidColorBrush(GetAccentGlowColor()) : BrushLine;
            }
            if (btnHomeZen != null)
            {
                UpdateToolBtnLabel(btnHomeZen, zenModeHideHero ? "\uE73F" : "\uE740", "");
                btnHomeZen.BorderBrush = zenModeHideHero ? new SolidColorBrush(GetAccentGlowColor()) : BrushLine;
            }
        }

        /// <summary>
        /// Returns true only when an image was copied and the profile was switched to it.
        /// Cancelling, a missing file or any copy or save error returns false and changes nothing
        /// already saved.
        /// </summary>
        private bool PickCustomProfileAvatar()
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Loc.L("Profil Şəkli Seçin", "Select Profile Photo", "Profil Fotoğrafı Seçin", "Выберите фото профиля", "Seleccionar Foto de Perfil"),
                    Filter = "Image Files (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
                };
                if (dlg.ShowDialog() == true && File.Exists(dlg.FileName))
                {
                    string savesDir = Path.Combine(baseDir, "saves");
                    Directory.CreateDirectory(savesDir);
                    string ext = Path.GetExtension(dlg.FileName);
                    if (string.IsNullOrEmpty(ext)) ext = ".png";
                    // The copy always goes to saves/profile_avatar plus the lowercase source
                    // extension, overwriting an earlier copy with that extension. A file with no
                    // extension is named .png.
                    string dest = Path.Combine(savesDir, "profile_avatar" + ext.ToLowerInvariant());
                    File.Copy(dlg.FileName, dest, true);
                    customAvatarPath = dest;
                    // Avatar id 99 is the marker BuildAvatarBadge checks to use customAvatarPath
                    // instead of a built-in glyph.
                    profileAvatarId = 99;
                    SavePersonalizationSettings();
                    RefreshProfileAvatarUI();
                    ConsoleSfx.PlayConfirm(host);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Resets the avatar to id 0. With a display name this shows the name's initial, without
        /// one the fallback glyph. The copied image file stays on disk.
        /// </summary>
        private void ClearCustomProfileAvatar()
        {
            customAvatarPath = "";
            profileAvatarId = 0;
            SavePersonalizationSettings();
            RefreshProfileAvatarUI();
            ConsoleSfx.PlayTick(host);
        }

        /// <summary>
        /// Builds a round badge of the given size. Order of preference: the custom image (id 99
        /// with a readable file), then the name's initial (id 0 with a name), then a built-in
        /// glyph. A failure at any earlier step leaves the accent gradient background and moves on
        /// to the next.
        /// </summary>
        private System.Windows.UIElement BuildAvatarBadge(double size)
        {
            var primary = GetAccentPrimaryColor();
            var glow = GetAccentGlowColor();
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                BorderBrush = new SolidColorBrush(Color.FromArgb(165, glow.R, glow.G, glow.B)),
                BorderThickness = new Thickness(size >= 40 ? 2 : 1.2),
                Background = new LinearGradientBrush(glow, primary, new Point(0, 0), new Point(1, 1)),
                VerticalAlignment = VerticalAlignment.Center
            };

            if (profileAvatarId == 99 && !string.IsNullOrWhiteSpace(customAvatarPath) && File.Exists(customAvatarPath))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(customAvatarPath);
                    var bmp = new BitmapImage();
                    using (var ms = new MemoryStream(bytes))
                    {
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // The decode width is twice the badge size with a floor of 128. A 20-pixel
                        // badge decodes at 128 and a 96-pixel badge at 192, so the image stays
                        // sharp on high-DPI displays.
                        bmp.DecodePixelWidth = (int)Math.Max(128, size * 2);
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                    }
                    bmp.Freeze();
                    var ib = new ImageBrush(bmp)
                    {
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    RenderOptions.SetBitmapScalingMode(ib, BitmapScalingMode.HighQuality);
                    border.Background = ib;
                    return border;
                }
                catch { }
            }

            // Trim() is applied before Substring, so leading spaces don't produce a blank initial.
            // The IsNullOrWhiteSpace check guarantees at least one character remains.
            if (profileAvatarId == 0 && !string.IsNullOrWhiteSpace(userDisplayName))
            {
                border.Child = new TextBlock
                {
                    FontFamily = FontDisplay,
                    Text = userDisplayName.Trim().Substring(0, 1).ToUpperInvariant(),
                    Foreground = Brushes.White,
                    FontSize = Math.Max(10, size * 0.48),
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                return border;
            }

            // Ids outside 1 to BuiltInAvatarGlyphs.Length − 1 use entry 1. This covers id 0
            // without a name, and id 99 when its image is missing, unless the table happens to be
            // long enough to hold it.
            int safeIdx = (profileAvatarId >= 1 && profileAvatarId < BuiltInAvatarGlyphs.Length) ? profileAvatarId : 1;
            border.Child = new TextBlock
            {
                FontFamily = FontFluent,
                Text = BuiltInAvatarGlyphs[safeIdx],
                Foreground = Brushes.White,
                FontSize = Math.Max(10, size * 0.52),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return border;
        }

        /// <summary>
        /// Rebuilds the header profile button from scratch. It always shows a 20-pixel avatar and
        /// adds the name only on wide windows.
        /// </summary>
        private void RefreshProfileAvatarUI()
        {
            if (btnHomeStats == null) return;
            // Before the first layout pass ActualWidth can be 0, so the requested Width is used
            // until the measured width is over 100.
            double w = ActualWidth > 100 ? ActualWidth : Width;
            bool wide = w >= 1480;
            string name = !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName.Trim() : Loc.L("Profil", "Profile", "Profil", "Профиль", "Perfil");
            // Names are cut to 10 characters, for example "Alexandria_X" becomes "Alexandri" plus
            // "a", i.e. "Alexandria", so the button width stays bounded.
            if (name.Length > 10) name = name.Substring(0, 10);
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var avatar = BuildAvatarBadge(20);
            if (avatar is FrameworkElement fe) fe.Margin = wide ? new Thickness(0, 0, 6, 0) : new Thickness(0);
            sp.Children.Add(avatar);
            if (wide)
            {
                sp.Children.Add(new TextBlock
                {
                    FontFamily = FontBody,
                    Text = name,
                    Foreground = BrushInkPrimary,
                    FontSize = 12,
                    FontWeight = FontWeights.Medium,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            btnHomeStats.Content = sp;
        }

        /// <summary>
        /// Resolves a stored file path that may point to another machine or an old install
        /// location. If the path no longer exists, a file with the same name in the app's saves
        /// folder is used. For example, a missing "…\old\saves\profile_avatar.png" resolves to
        /// baseDir\saves\profile_avatar.png when that file exists.
        /// </summary>
        private string ResolvePortableSavePath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) return "";
            if (File.Exists(rawPath)) return rawPath;
            try
            {
                string fileName = Path.GetFileName(rawPath);
                string portableInSaves = Path.Combine(baseDir, "saves", fileName);
                if (File.Exists(portableInSaves)) return portableInSaves;
            }
            catch { }
            // When neither location exists the original path is returned unchanged, so callers
            // still need their own File.Exists check.
            return rawPath;
        }
    }
}
