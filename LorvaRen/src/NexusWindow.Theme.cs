/*
 * Builds the startup splash overlay, loads and toggles the saved light/dark preference, applies
 * marketplace theme definitions, and rebuilds the quick access hub card in colors that match the
 * current theme. ShowBootSplashOverlay stacks its layers on rootContainer: optional background
 * image or video, a glow, the logo and title block, and a skip hint. It then starts the entrance
 * animations and connects a single dismiss closure to a click, a timer, and video end or failure.
 * The members share the bootSplashOverlay, dismissBootSplashAction, isDarkMode and
 * activeCustomTheme fields. LoadThemePreference reads saves/theme.cfg after the other settings
 * loaders, ToggleDarkTheme writes that file back, and both theme paths finish by reapplying
 * brushes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Shows the full-window boot splash and arranges for it to remove itself. isPreview lets
        /// the video play at the effects volume even when boot sound is off, and it skips the
        /// spoken greeting after dismissal. The splash ends on the first of: a click,
        /// dismissBootSplashAction, a timer tick, or the video ending, failing or refusing to play.
        /// </summary>
        private void ShowBootSplashOverlay(bool isPreview)
        {
            // Without the root grid there is nowhere to attach the overlay, so nothing is shown
            // and no sound or timer starts.
            if (rootContainer == null) return;
            // Removes any splash still on screen, so repeated calls, such as previews, never stack
            // overlays; a failed removal is ignored and the field is cleared anyway.
            if (bootSplashOverlay != null) { try { rootContainer.Children.Remove(bootSplashOverlay); } catch { } bootSplashOverlay = null; }

            Color accentGlow = GetAccentGlowColor();
            Color accentPrimary = GetAccentPrimaryColor();

            // The hand cursor shows the whole black surface is clickable. Z-index 200 keeps it
            // above root children with a lower z-index.
            Grid splash = new Grid { Background = Brushes.Black, Opacity = 1, Cursor = Cursors.Hand };
            Panel.SetZIndex(splash, 200);

            // Corner radius 270 is half of the 540 size, so the border draws as a circle. It
            // starts fully transparent and fades in later only if no custom media replaces it.
            Border glow = new Border
            {
                Width = 540,
                Height = 540,
                CornerRadius = new CornerRadius(270),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                Background = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5),
                    Center = new Point(0.5, 0.5),
                    RadiusX = 0.5,
                    RadiusY = 0.5,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(110, accentGlow.R, accentGlow.G, accentGlow.B), 0),
                        new GradientStop(Color.FromArgb(35, accentPrimary.R, accentPrimary.G, accentPrimary.B), 0.52),
                        new GradientStop(Color.FromArgb(0, 5, 7, 12), 1)
                    }
                }
            };
            splash.Children.Add(glow);

            // Kept in a variable so the ScaleX and ScaleY animations below can grow this same
            // transform from 0.86 to 1.0.
            ScaleTransform centerScale = new ScaleTransform(0.86, 0.86);
            StackPanel center = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = centerScale
            };

            string logoPath = Path.Combine(baseDir, "KairoBoxLogo.png");
            // Falls back to the second logo file when the first is absent; if neither exists, the
            // logo is omitted and only the text shows.
            if (!File.Exists(logoPath)) logoPath = Path.Combine(baseDir, "PlayBoxLogo.png");
            if (File.Exists(logoPath))
            {
                try
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the image no longer depends
                    // on the file after loading; Freeze makes the bitmap immutable.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(logoPath, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    Image logoImg = new Image
                    {
                        Source = bi,
                        Width = 128,
                        Height = 128,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 2)
                    };
                    RenderOptions.SetBitmapScalingMode(logoImg, BitmapScalingMode.HighQuality);
                    center.Children.Add(logoImg);
                }
                catch { }
            }

            center.Children.Add(new TextBlock
            {
                FontFamily = new FontFamily("BankGothic Md BT, Bahnschrift SemiBold, Segoe UI Black, Segoe UI"),
                Text = "KairoBox",
                Foreground = new LinearGradientBrush(Colors.White, Color.FromArgb(255, 205, 214, 228), new Point(0, 0), new Point(0, 1)),
                FontSize = 40,
                FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 2, Opacity = 0.85 }
            });

            // Width starts at 0 and is animated to 200 later. The brush runs from transparent to
            // accent over the first half, and Reflect mirrors it, so the line fades out at both
            // ends.
            Border underline = new Border
            {
                Height = 2,
                Width = 0,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(0, 14, 0, 14),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new LinearGradientBrush(
                    Color.FromArgb(0, accentGlow.R, accentGlow.G, accentGlow.B),
                    Color.FromArgb(255, accentGlow.R, accentGlow.G, accentGlow.B),
                    new Point(0, 0), new Point(0.5, 0))
                {
                    SpreadMethod = GradientSpreadMethod.Reflect
                }
            };
            center.Children.Add(underline);

            // A non-blank display name gives a trimmed greeting line; otherwise a fixed tagline is
            // shown.
            string userLine = !string.IsNullOrWhiteSpace(userDisplayName)
                ? Loc.L("Xoş gəldin, ", "Welcome back, ", "Hoş geldin, ", "С возвращением, ", "Bienvenido, ") + userDisplayName.Trim()
                : "60+ CONSOLES  •  NATIVE x64 ENGINE";
            StackPanel userRowPnl = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The avatar badge appears when there is a name or a positive avatar id, so an avatar
            // alone still shows with the tagline.
            if (!string.IsNullOrWhiteSpace(userDisplayName) || profileAvatarId > 0)
            {
                UIElement avBadge = BuildAvatarBadge(26);
                FrameworkElement fe = avBadge as FrameworkElement;
                if (fe != null) fe.Margin = new Thickness(0, 0, 10, 0);
                userRowPnl.Children.Add(avBadge);
            }

            userRowPnl.Children.Add(new TextBlock
            {
                FontFamily = FontDisplay,
                Text = userLine,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 184, 200, 224)),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            center.Children.Add(userRowPnl);
            splash.Children.Add(center);

            TextBlock hint = new TextBlock
            {
                Text = Loc.L("Keçmək üçün klikləyin", "Click to skip", "Geçmek için tıklayın", "Нажмите, чтобы пропустить", "Clic para omitir"),
                Foreground = new SolidColorBrush(Color.FromArgb(110, 180, 196, 220)),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 26)
            };
            splash.Children.Add(hint);

            // A custom video takes priority: the image is considered only when no usable video
            // path exists, so at most one of the two is shown.
            bool hasBootVideo = !string.IsNullOrWhiteSpace(customBootVideoPath) && File.Exists(customBootVideoPath);

            bool hasBootImage = !hasBootVideo
                              && !string.IsNullOrWhiteSpace(customBootImagePath)
                              && File.Exists(customBootImagePath);

            MediaElement bootVideoEl = null;
            // The image is inserted at index 0 so it sits behind the title block. It replaces the
            // glow, and it fades in over 480 ms.
            if (hasBootImage)
            {
                glow.Visibility = Visibility.Collapsed;
                try
                {
                    BitmapImage bimg = new BitmapImage();
                    bimg.BeginInit();
                    bimg.CacheOption = BitmapCacheOption.OnLoad;
                    bimg.UriSource = new Uri(customBootImagePath, UriKind.Absolute);
                    bimg.EndInit();
                    bimg.Freeze();
                    Image bootImgEl = new Image
                    {
                        Source = bimg,
                        Stretch = Stretch.UniformToFill,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Opacity = 0
                    };
                    RenderOptions.SetBitmapScalingMode(bootImgEl, BitmapScalingMode.HighQuality);
                    splash.Children.Insert(0, bootImgEl);
                    bootImgEl.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(480),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    });
                }
                catch { }
            }

            if (hasBootVideo)
            {
                glow.Visibility = Visibility.Collapsed;
                try
                {
                    // Playback is started manually below. Volume clamps sfxVolumePercent to 0..100
                    // and divides by 100, for example 40 gives 0.4 and 150 gives 1.0. Volume is 0
                    // when muted, or when boot sound is off outside a preview.
                    bootVideoEl = new MediaElement
                    {
                        Source = new Uri(customBootVideoPath, UriKind.Absolute),
                        LoadedBehavior = MediaState.Manual,
                        UnloadedBehavior = MediaState.Stop,
                        Stretch = Stretch.Uniform,
                        IsMuted = customBootVideoMuted,
                        Volume = (!customBootVideoMuted && (bootSoundEnabled || isPreview))
                                    ? Math.Max(0, Math.Min(100, sfxVolumePercent)) / 100.0
                                    : 0,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    RenderOptions.SetBitmapScalingMode(bootVideoEl, BitmapScalingMode.HighQuality);

                    Border videoHost = new Border
                    {
                        Background = Brushes.Black,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Child = bootVideoEl
                    };
                    // The effect has its own try, so a failure to create it leaves the video in
                    // place without the effect.
                    try { videoHost.Effect = new VideoFullRangeEffect(); } catch { }

                    // Index 0 places the video host beneath every other splash layer.
                    splash.Children.Insert(0, videoHost);
                }
                catch
                {
                    // Any failure building the video element falls back to the non-video path: the
                    // timer-based sound branch runs and the glow comes back.
                    bootVideoEl = null;
                    hasBootVideo = false;
                    glow.Visibility = Visibility.Visible;
                }
            }

            // Stored before the closures are created, so the completion handler can check whether
            // this splash is still the current one.
            bootSplashOverlay = splash;
            rootContainer.Children.Add(splash);

            // The closure captures dismissed and autoDoneTimer, so later triggers return at once
            // and whichever trigger fires first stops the pending timer.
            bool dismissed = false;
            DispatcherTimer autoDoneTimer = null;
            Action<bool> dismissSplash = delegate(bool userSkipped)
            {
                if (dismissed) return;
                dismissed = true;
                if (autoDoneTimer != null) autoDoneTimer.Stop();

                // The custom boot sound is cut only when the user skips and continue-on-skip is
                // off; automatic dismissal lets it finish.
                if (userSkipped && !customBootSoundContinueOnSkip)
                    ConsoleSfx.StopCustomBootSound();

                if (bootVideoEl != null)
                {
                    // Stopping and closing the video before the fade ends playback as soon as the
                    // splash starts fading.
                    try { bootVideoEl.Stop(); bootVideoEl.Close(); } catch { }
                }

                DoubleAnimation fade = new DoubleAnimation
                {
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(380),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                // Removal happens only after the 380 ms fade. The fields are cleared only if they
                // still point to this splash, so a newer overlay shown meanwhile keeps its own
                // references.
                fade.Completed += delegate
                {
                    try { rootContainer.Children.Remove(splash); } catch { }
                    if (bootSplashOverlay == splash) { bootSplashOverlay = null; dismissBootSplashAction = null; }
                    // The startup voice greeting follows a real boot splash but not a preview.
                    if (!isPreview) TrySpeakStartupVoiceGreeting(false);
                };
                splash.BeginAnimation(UIElement.OpacityProperty, fade);
            };
            // External callers get the user-skip path, so a skip triggered from outside the splash
            // obeys the same boot-sound rule as a click.
            dismissBootSplashAction = delegate { dismissSplash(true); };
            // Marking the event handled keeps the skip click from reaching elements under the
            // overlay.
            splash.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; dismissSplash(true); };

            // One easing instance is shared by all the entrance animations below.
            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            center.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(580),
                EasingFunction = ease
            });
            centerScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
            {
                From = 0.86,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(680),
                EasingFunction = ease
            });
            centerScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
            {
                From = 0.86,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(680),
                EasingFunction = ease
            });
            // The glow is animated only when it is still visible, that is, when no custom image or
            // video replaced it or the video setup failed.
            if (glow.Visibility == Visibility.Visible)
            {
                glow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
                {
                    From = 0,
                    To = 0.95,
                    Duration = TimeSpan.FromMilliseconds(850),
                    EasingFunction = ease
                });
            }
            // The underline waits 220 ms before it grows, so it stretches out after the title has
            // begun to fade in.
            underline.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation
            {
                From = 0,
                To = 200,
                Duration = TimeSpan.FromMilliseconds(720),
                BeginTime = TimeSpan.FromMilliseconds(220),
                EasingFunction = ease
            });

            // With a video, the timer is a safety net of at most 60 seconds. It starts from the
            // probed audio length of the video file, for example 12.3 s gives ceil(12300) plus 400
            // = 12700 ms. Probes of 0.2 s or less keep the 60000 ms default.
            if (hasBootVideo && bootVideoEl != null)
            {
                double customSoundDur = 0;
                int videoPlayMs = 60000;
                if (ConsoleSfx.ProbeAudioDurationSeconds(customBootVideoPath, out customSoundDur) && customSoundDur > 0.2)
                {
                    videoPlayMs = Math.Min(60000, (int)Math.Ceiling(customSoundDur * 1000.0) + 400);
                }

                autoDoneTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(videoPlayMs) };
                autoDoneTimer.Tick += delegate { dismissSplash(false); };
                autoDoneTimer.Start();

                // Once the media opens, its real length replaces the estimate, clamped to 1000 to
                // 60000 ms; a 0.3 s clip gives 300 plus 400 = 700, raised to 1000. The timer is
                // restarted, so the new interval counts from the moment the media opened.
                bootVideoEl.MediaOpened += delegate
                {
                    try
                    {
                        if (bootVideoEl.NaturalDuration.HasTimeSpan && autoDoneTimer != null)
                        {
                            int adjustedMs = Math.Min(60000, Math.Max(1000,
                                (int)Math.Ceiling(bootVideoEl.NaturalDuration.TimeSpan.TotalMilliseconds) + 400));
                            autoDoneTimer.Stop();
                            autoDoneTimer.Interval = TimeSpan.FromMilliseconds(adjustedMs);
                            autoDoneTimer.Start();
                        }
                    }
                    catch { }
                };
                // Normal end or a playback failure dismisses early without waiting for the timer;
                // the dismissed flag makes the later tick harmless.
                bootVideoEl.MediaEnded += delegate { dismissSplash(false); };
                bootVideoEl.MediaFailed += delegate { dismissSplash(false); };

                // If Play throws, the splash is dismissed immediately instead of showing a frozen
                // frame until the timer fires.
                try { bootVideoEl.Play(); } catch { dismissSplash(false); }
            }
            else
            {
                // Without a video the built-in boot sound plays and the splash lasts 1850 ms by
                // default.
                ConsoleSfx.PlayBoot(isPreview);
                int fallbackMs = 1850;
                if (bootSoundEnabled || isPreview)
                {
                    if (!string.IsNullOrWhiteSpace(customBootSoundPath) && File.Exists(customBootSoundPath))
                    {
                        // The user limit is clamped to 3..60 seconds. A custom sound only
                        // lengthens the splash when it is longer than 1.85 s; for example, 7.4 s
                        // with a 5 s limit gives min(5000, 7400) = 5000 ms.
                        int capSec = Math.Max(3, Math.Min(60, customBootSoundLimitSeconds));
                        double custSec = 0;
                        if (ConsoleSfx.ProbeAudioDurationSeconds(customBootSoundPath, out custSec) && custSec > 1.85)
                        {
                            fallbackMs = Math.Min(capSec * 1000, (int)Math.Round(custSec * 1000.0));
                        }
                    }
                }
                autoDoneTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(fallbackMs) };
                autoDoneTimer.Tick += delegate { dismissSplash(false); };
                autoDoneTimer.Start();
            }
        }

        /// <summary>
        /// Loads every startup preference in a fixed order, then lets theme.cfg settle dark versus
        /// light. When the file is missing or unreadable, isDarkMode keeps whatever value the
        /// earlier loaders left.
        /// </summary>
        private void LoadThemePreference()
        {
            // Core settings load first: loading personalization applies the power mode, which saves
            // core_settings.cfg, so the saved core settings must already be in place. The theme file
            // below then decides isDarkMode unless it is missing or unreadable.
            LoadCoreQualitySettings();
            LoadPersonalizationSettings();
            LoadHdLaunchMode();
            LoadLibrarySortMode();

            try
            {
                string path = Path.Combine(baseDir, "saves", "theme.cfg");
                if (File.Exists(path))
                {
                    string value = File.ReadAllText(path).Trim();
                    // Only the text DARK, in any letter case and ignoring surrounding whitespace,
                    // selects dark mode; any other content selects light.
                    isDarkMode = string.Equals(value, "DARK", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
        }

        /// <summary>
        /// Flips the mode, persists it as DARK or LIGHT in saves/theme.cfg for LoadThemePreference
        /// to read, and repaints. A failed write is ignored, so the change still applies for this
        /// session but may not survive a restart.
        /// </summary>
        private void ToggleDarkTheme()
        {
            isDarkMode = !isDarkMode;

            try
            {
                // Creates the saves folder if needed; CreateDirectory does nothing when the folder
                // already exists.
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                string path = Path.Combine(baseDir, "saves", "theme.cfg");
                File.WriteAllText(path, isDarkMode ? "DARK" : "LIGHT");
            }
            catch { }

            ApplyThemeBrushes();
            ApplyLanguageToUI();
        }

        /// <summary>
        /// A null theme returns to the default theme but leaves isDarkMode unchanged; any custom
        /// theme forces dark mode first. The field is set before the try, so it stays set even if
        /// brushes, saving or the toast throw.
        /// </summary>
        private void ApplyPlayBoxThemeDef(PlayBoxThemeDef theme)
        {
            activeCustomTheme = theme;
            if (theme != null) isDarkMode = true;
            try
            {
                ApplyThemeBrushes();
                SavePersonalizationSettings();
                ShowPs5Toast("Theme Marketplace", theme != null ? theme.Name : Loc.L("Standart Tema", "Default Theme", "Varsayılan Tema", "Стандартная тема", "Tema Predeterminado"), true);
            }
            catch { }
        }

        /// <summary>
        /// Replaces the hub card's whole content each time it runs, so calling it again after a
        /// theme change rebuilds the rows in the new colors. It does nothing while the card does
        /// not exist.
        /// </summary>
        private void RebuildShowcaseQuickHub()
        {
            if (showcaseQuickHubCard == null) return;

            // Both colors are nearly opaque, and the shadow is much stronger in dark mode, 0.52
            // against 0.12, so the card stays separated from the background.
            showcaseQuickHubCard.Background = new SolidColorBrush(isDarkMode
                ? Color.FromArgb(232, 9, 11, 15)
                : Color.FromArgb(245, 252, 253, 255));
            showcaseQuickHubCard.BorderThickness = new Thickness(0);
            showcaseQuickHubCard.BorderBrush = Brushes.Transparent;
            showcaseQuickHubCard.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 22,
                ShadowDepth = 5,
                Direction = 270,
                Opacity = isDarkMode ? 0.52 : 0.12
            };

            FontFamily cleanUiFont = new FontFamily("Segoe UI Variable Display, Segoe UI");
            // These colors are read into locals once, and the row closures capture them. Hover
            // effects keep the palette from this build until the hub is rebuilt.
            Color rowBg = isDarkMode ? Color.FromArgb(255, 16, 19, 26) : Color.FromArgb(255, 243, 245, 249);
            Color rowHoverBg = isDarkMode ? Color.FromArgb(255, 24, 29, 39) : Color.FromArgb(255, 233, 237, 244);
            Color rowLine = isDarkMode ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(24, 0, 0, 0);
            Color rowHoverLine = isDarkMode ? Color.FromArgb(44, 255, 255, 255) : Color.FromArgb(45, 0, 0, 0);
            Color iconNorm = isDarkMode ? Color.FromArgb(255, 156, 166, 184) : Color.FromArgb(255, 90, 100, 116);
            Color iconHov = isDarkMode ? Colors.White : Color.FromArgb(255, 20, 24, 32);
            Color textCol = isDarkMode ? Color.FromArgb(255, 234, 238, 246) : Color.FromArgb(255, 24, 28, 36);

            StackPanel hubPanel = new StackPanel();

            hubPanel.Children.Add(new TextBlock
            {
                FontFamily = cleanUiFont,
                Text = Loc.L("SÜRƏTLİ KEÇİD", "QUICK ACCESS", "HIZLI ERİŞİM", "БЫСТРЫЙ ДОСТУП", "ACCESO RÁPIDO"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(isDarkMode
                    ? Color.FromArgb(255, 128, 138, 154)
                    : Color.FromArgb(255, 100, 112, 128)),
                Margin = new Thickness(2, 0, 0, 9)
            });

            // Builds one clickable row. The chevron docks right and the icon docks left; because
            // LastChildFill is set, the label added last fills the space between them and trims
            // with an ellipsis.
            Func<string, string, Action, Border> addHubRow = new Func<string, string, Action, Border>(delegate(string iconGlyph, string labelTxt, Action onClick)
            {
                Border row = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(11, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 5),
                    Background = new SolidColorBrush(rowBg),
                    BorderBrush = new SolidColorBrush(rowLine),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand
                };

                DockPanel dp = new DockPanel { LastChildFill = true };

                TextBlock chev = new TextBlock
                {
                    FontFamily = FontFluent,
                    Text = "\uE76C",
                    FontSize = 9,
                    Foreground = new SolidColorBrush(iconNorm),
                    Opacity = 0.35,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                };
                DockPanel.SetDock(chev, Dock.Right);
                dp.Children.Add(chev);

                TextBlock ico = new TextBlock
                {
                    FontFamily = FontFluent,
                    Text = iconGlyph,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(iconNorm),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 9, 0)
                };
                DockPanel.SetDock(ico, Dock.Left);
                dp.Children.Add(ico);

                dp.Children.Add(new TextBlock
                {
                    FontFamily = cleanUiFont,
                    Text = labelTxt,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(textCol),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });

                row.Child = dp;
                // Hover swaps in the brighter background, border and icon colors and raises the
                // chevron from 0.35 to 0.78 opacity; leaving restores the same values.
                row.MouseEnter += delegate
                {
                    row.Background = new SolidColorBrush(rowHoverBg);
                    row.BorderBrush = new SolidColorBrush(rowHoverLine);
                    ico.Foreground = new SolidColorBrush(iconHov);
                    chev.Opacity = 0.78;
                };
                row.MouseLeave += delegate
                {
                    row.Background = new SolidColorBrush(rowBg);
                    row.BorderBrush = new SolidColorBrush(rowLine);
                    ico.Foreground = new SolidColorBrush(iconNorm);
                    chev.Opacity = 0.35;
                };
                // The action runs on mouse button release and the event is marked handled, so the
                // click does not also reach containers above the row.
                row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    e.Handled = true;
                    onClick();
                };
                return row;
            });

            // selectedGame is read when the row is clicked, not when the hub is built, so the
            // dialog opens for the game selected at that moment.
            hubPanel.Children.Add(addHubRow("\uE8F1", Loc.L("Oyun Muzeyi & Reytinq", "Gaming Museum & Rating", "Oyun Müzesi", "Музей игр", "Museo"), delegate { OpenGameMuseumEditorDialog(selectedGame); }));
            hubPanel.Children.Add(addHubRow("\uE7FC", Loc.L("Controller Studio", "Controller Studio", "Kontrolcü Stüdyosu", "Настройка геймпада", "Controller Studio"), delegate { OpenControllerStudioDialog(selectedGame); }));
            hubPanel.Children.Add(addHubRow("\uE9D9", Loc.L("Wrapped & Statistika", "Wrapped & Stats", "Wrapped & İstatistik", "Wrapped и статистика", "Wrapped y Estadísticas"), delegate { OpenStatsDashboardDialog(); }));
            
            // The last row's bottom margin is zeroed so the card has no extra 5-pixel gap beneath
            // the final entry.
            Border themeHubRow = addHubRow("\uE790", Loc.L("Temalar & Görünüş", "Themes & Shaders", "Temalar", "Темы и шейдеры", "Temas"), delegate { OpenThemeMarketplaceDialog(); });
            themeHubRow.Margin = new Thickness(0);
            hubPanel.Children.Add(themeHubRow);

            showcaseQuickHubCard.Child = hubPanel;
        }
    }
}
