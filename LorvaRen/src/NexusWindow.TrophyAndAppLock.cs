/*
 * Builds transient overlays on the window's root container and holds a few state-driven helpers: a
 * sliding trophy banner that fades out after a delay, the console bezel or HD overlay refresh,
 * Discord presence, a random game pick, and a password lock screen. The trophy banner is tracked
 * through trophyBannerBorder and trophyBannerTimer so that a new banner replaces the one showing.
 * SetAppPassword stores a "salt:hash" string in appPasswordHash, and VerifyAppPassword splits that
 * string and recomputes the hash through ComputePasswordHash. While the lock overlay is up it sets
 * appLockActive, which keeps the startup voice greeting from playing; a correct password clears
 * the flag and then asks for the greeting again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Shows one banner at a time, with an icon, two text lines and an optional points badge.
        /// It slides in from the right over 360 ms, then fades to transparent over 340 ms once 4.2
        /// s have passed, and is removed when the fade ends.
        /// </summary>
        private void ShowPs5TrophyPopup(string trophyTitle, string subtitle, int points, bool isPlatinum)
        {
            // With no container there is nowhere to attach the banner, so the method returns
            // before the trophy sound plays.
            if (rootContainer == null) return;
            ConsoleSfx.PlayTrophy();

            // A banner still on screen from an earlier call is removed at once, without its fade,
            // so banners never stack.
            if (trophyBannerBorder != null)
            {
                try { rootContainer.Children.Remove(trophyBannerBorder); } catch { }
                trophyBannerBorder = null;
            }

            // isPlatinum picks between two gradient colour pairs. The first colour of the pair
            // also tints the border, the heading and the points badge.
            Color accentColor = isPlatinum ? Color.FromArgb(255, 196, 232, 255) : Color.FromArgb(255, 255, 218, 96);
            Color accentEnd = isPlatinum ? Color.FromArgb(255, 86, 168, 245) : Color.FromArgb(255, 214, 138, 18);

            // The banner starts 380 px right of its resting place, and the animation at the end of
            // the method moves X back to 0.
            TranslateTransform slideTransform = new TranslateTransform(380, 0);

            Border banner = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 74, 24, 0),
                MinWidth = 310,
                MaxWidth = 410,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 16, 11),
                Background = new LinearGradientBrush(
                    Color.FromArgb(245, 16, 21, 34),
                    Color.FromArgb(248, 10, 13, 22),
                    new Point(0, 0), new Point(1, 1)
                ),
                BorderBrush = new SolidColorBrush(Color.FromArgb(150, accentColor.R, accentColor.G, accentColor.B)),
                BorderThickness = new Thickness(1.2),
                IsHitTestVisible = false,
                RenderTransform = slideTransform,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 4, Opacity = 0.65 }
            };
            // Z-index 190 is below the lock overlay's 195, so the lock screen covers any banner
            // showing.
            Panel.SetZIndex(banner, 190);

            Grid grid = new Grid();
            // The icon and points columns size to their content. The star column gives the text
            // whatever width is left, and that is what lets the ellipsis trimming take effect
            // inside the MaxWidth.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border iconBadge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Margin = new Thickness(0, 0, 12, 0),
                Background = new LinearGradientBrush(accentColor, accentEnd, new Point(0, 0), new Point(1, 1)),
                Child = new TextBlock
                {
                    FontFamily = FontFluent,
                    Text = "\uE735",
                    FontSize = 18,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 18, 22, 32)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBadge, 0);
            grid.Children.Add(iconBadge);

            StackPanel textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textPanel.Children.Add(new TextBlock
            {
                FontFamily = FontDisplay,
                Text = Loc.L("KUBOK QAZANILDI", "TROPHY UNLOCKED", "KUPA KAZANILDI", "ТРОФЕЙ ПОЛУЧЕН", "TROFEO DESBLOQUEADO"),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(accentColor)
            });
            textPanel.Children.Add(new TextBlock
            {
                FontFamily = FontDisplay,
                Text = trophyTitle ?? "Achievement",
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // When the subtitle is null or empty the panel holds just the heading and the title.
            if (!string.IsNullOrEmpty(subtitle))
            {
                textPanel.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 168, 182, 206)),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            // With zero or negative points no badge is added, and the Auto-width third column
            // collapses to nothing.
            if (points > 0)
            {
                Border pointsBadge = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromArgb(45, accentColor.R, accentColor.G, accentColor.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(120, accentColor.R, accentColor.G, accentColor.B)),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = "+" + points,
                        FontFamily = FontDisplay,
                        FontSize = 11.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(accentColor)
                    }
                };
                Grid.SetColumn(pointsBadge, 2);
                grid.Children.Add(pointsBadge);
            }

            banner.Child = grid;
            // The banner is recorded before it is added, so the next call can find it and remove
            // it.
            trophyBannerBorder = banner;
            rootContainer.Children.Add(banner);

            CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            slideTransform.BeginAnimation(TranslateTransform.XProperty, 
                new DoubleAnimation(380, 0, TimeSpan.FromMilliseconds(360)) { EasingFunction = ease });

            // Stopping the old timer keeps an earlier banner's countdown from firing after it has
            // been replaced.
            if (trophyBannerTimer != null) trophyBannerTimer.Stop();
            trophyBannerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4200) };
            // The handler captures the local banner rather than the field, so it always fades the
            // banner it was made for.
            trophyBannerTimer.Tick += (s, e) => {
                trophyBannerTimer.Stop();
                // With only a target value given, the fade runs from the current opacity down to
                // 0.
                DoubleAnimation outAnim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(340));
                outAnim.Completed += (fs, fe) => {
                    try { rootContainer.Children.Remove(banner); } catch { }
                    // The field is cleared only if it still points at this banner, so a newer
                    // banner stays tracked.
                    if (trophyBannerBorder == banner) trophyBannerBorder = null;
                };
                banner.BeginAnimation(UIElement.OpacityProperty, outAnim);
            };
            trophyBannerTimer.Start();
        }

        /// <summary>
        /// There are two modes. While the hardware engine is active, the bezel is hidden and the HD
        /// effects overlay and its HUD sub-line are refreshed instead. Otherwise the bezel is shown
        /// when it is enabled, gameplay view is on and a game is running.
        /// </summary>
        private void UpdateConsoleBezelOverlay()
        {
            if (IsHardwareEngineActive())
            {
                if (consoleBezelOverlay != null) consoleBezelOverlay.Visibility = Visibility.Collapsed;
                UpdateHdFxOverlay();
                if (txtHdHudSub != null) txtHdHudSub.Text = BuildHdHudSubLine();
                return;
            }

            if (consoleBezelOverlay == null) return;
            bool show = consoleBezelEnabled && inGameplayView && !IsHardwareEngineActive() && runningGame != null;
            consoleBezelOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (show)
            {
                // Freezing the brush makes it immutable, so both accent strips can share one
                // instance.
                Color accent = runningGame.BrandColor;
                SolidColorBrush brush = new SolidColorBrush(accent);
                brush.Freeze();

                if (bezelLeftAccent != null) bezelLeftAccent.Background = brush;
                if (bezelRightAccent != null) bezelRightAccent.Background = brush;
                // The label falls back from the full console name to the tag, then to the app
                // name. Invariant upper-casing keeps the text the same under every UI culture.
                if (txtBezelConsole != null) txtBezelConsole.Text = (runningGame.ConsoleFullName ?? runningGame.ConsoleTag ?? "KairoBox").ToUpperInvariant();
            }
        }

        /// <summary>
        /// When RPC is disabled, any presence is cleared. During gameplay the presence shows the
        /// cleaned game title and the console with the current Unix time. In every other state it
        /// shows a library summary with the game count and a timestamp of 0.
        /// </summary>
        private void UpdateDiscordPresenceForCurrentState()
        {
            if (!discordRpcEnabled)
            {
                DiscordRpc.ClearPresenceAsync();
                return;
            }

            if (inGameplayView && runningGame != null)
            {
                // Strips each parenthesised or bracketed tag together with the whitespace before
                // it. For example, "Super Game (USA) [Rev 1]" loses " (USA)" and " [Rev 1]" and
                // becomes "Super Game". The lazy match stops at the first closing bracket of
                // either kind.
                string cleanTitle = System.Text.RegularExpressions.Regex.Replace(runningGame.Title ?? "Game", @"\s*[\(\[].*?[\)\]]", "").Trim();
                string conName = runningGame.ConsoleFullName ?? runningGame.ConsoleTag ?? "Console";
                // Every call made during gameplay passes a fresh current time, so calling again
                // restarts the timestamp shown.
                DiscordRpc.UpdatePresenceAsync(baseDir, cleanTitle, conName + " • KairoBox", DiscordRpc.NowUnixSeconds());
            }
            else
            {
                DiscordRpc.UpdatePresenceAsync(baseDir, "KairoBox Library", allGames.Count + " Games • 60+ Consoles", 0);
            }
        }

        /// <summary>
        /// Picks from the games that pass the current library filter, falling back to the whole
        /// library when none pass. It avoids repeating the selected game when there is any other
        /// choice, then highlights the pick, scrolls the shelf to it and shows a toast.
        /// </summary>
        private void PickRandomGameSurprise()
        {
            List<GameEntry> pool = new List<GameEntry>();
            foreach (var g in allGames)
            {
                if (MatchesLibraryFilter(g)) pool.Add(g);
            }
            // This reuses the allGames list itself, not a copy; the pool is only read after this
            // point.
            if (pool.Count == 0) pool = allGames;
            // An empty library leaves nothing to pick, so the method returns with no sound or
            // toast.
            if (pool.Count == 0) return;

            GameEntry pick = pool[rngRandom.Next(pool.Count)];
            
            // Re-rolls when the pick is the selected game, compared by file path. Say the pool has
            // 5 games and index 2 is selected: Next(4) gives 0 to 3, so (2 + 1 + r) % 5 gives 3,
            // 4, 0 or 1, and never 2.
            if (pool.Count > 1 && selectedGame != null && pick.FilePath == selectedGame.FilePath)
            {
                int idx = pool.IndexOf(pick);
                pick = pool[(idx + 1 + rngRandom.Next(pool.Count - 1)) % pool.Count];
            }

            ConsoleSfx.PlayConfirm(host);
            HighlightGameInMenu(pick);

            // The index is taken within the pool, not the full library, and it is re-read because
            // the re-roll above may have changed the pick.
            int tileIndex = pool.IndexOf(pick);
            if (shelfScroller != null && tileIndex >= 0)
            {
                // Each tile counts as 226 units of offset, and the pick is placed about 35% of the
                // viewport from the left. At index 10 with a 1000-wide viewport, that gives 2260 −
                // 350 = 1910, clamped to the range 0 to ScrollableWidth.
                double targetOffset = tileIndex * 226.0 - shelfScroller.ViewportWidth * 0.35;
                if (targetOffset < 0) targetOffset = 0;
                shelfScroller.ScrollToHorizontalOffset(Math.Min(shelfScroller.ScrollableWidth, targetOffset));
            }

            ShowPs5Toast(Loc.L("Təsadüfi Seçim", "Surprise Pick", "Rastgele Seçim", "Случайный выбор", "Selección Aleatoria"), pick.Title + " (" + pick.ConsoleTag + ")", true);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of "salt:password" with SHA-256 and returns 64 lowercase hex
        /// characters. A null salt or password is treated as empty.
        /// </summary>
        private static string ComputePasswordHash(string password, string saltHex)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes((saltHex ?? "") + ":" + (password ?? ""));
                byte[] hash = sha.ComputeHash(data);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A null or empty password stores an empty hash, which VerifyAppPassword treats as no lock
        /// at all. Otherwise 16 random bytes become a 32-character hex salt, stored as "salt:hash"
        /// and persisted with the personalization settings.
        /// </summary>
        private void SetAppPassword(string newPassword)
        {
            if (string.IsNullOrEmpty(newPassword))
            {
                appPasswordHash = "";
            }
            else
            {
                byte[] saltBytes = new byte[16];
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                {
                    rng.GetBytes(saltBytes);
                }
                StringBuilder sb = new StringBuilder(32);
                for (int i = 0; i < saltBytes.Length; i++) sb.Append(saltBytes[i].ToString("x2"));
                string salt = sb.ToString();
                string hash = ComputePasswordHash(newPassword, salt);
                appPasswordHash = salt + ":" + hash;
            }
            SavePersonalizationSettings();
        }

        /// <summary>
        /// Returns true when no password is set. A stored value that cannot be split into salt and
        /// hash fails every check.
        /// </summary>
        private bool VerifyAppPassword(string inputPassword)
        {
            if (string.IsNullOrWhiteSpace(appPasswordHash)) return true;
            int colon = appPasswordHash.IndexOf(':');
            // The colon must have text on both sides. For "abc:", colon is 3 and Length − 1 is 3,
            // so the check fails; for ":abc", colon is 0 and it fails too.
            if (colon <= 0 || colon >= appPasswordHash.Length - 1) return false;
            string salt = appPasswordHash.Substring(0, colon);
            string storedHash = appPasswordHash.Substring(colon + 1);
            string computed = ComputePasswordHash(inputPassword ?? "", salt);
            // ComputePasswordHash writes lowercase hex. Case-insensitive comparison also accepts a
            // stored hash that has been upper-cased.
            return string.Equals(computed, storedHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A name that is blank after sanitising blocks the greeting in both modes. A preview skips
        /// the remaining checks and does not mark the greeting as spoken, so the real greeting can
        /// still play later.
        /// </summary>
        private void TrySpeakStartupVoiceGreeting(bool forcePreview)
        {
            if (string.IsNullOrWhiteSpace(ConsoleSfx.SanitizeSpokenUserName(userDisplayName))) return;
            if (!forcePreview)
            {
                if (startupVoiceGreetingSpoken) return;
                if (!bootVoiceGreetingEnabled) return;
                // While the boot splash or lock screen is up, the greeting waits; the unlock
                // handler calls this method again once appLockActive is false.
                if (bootSplashOverlay != null || appLockActive) return;
                startupVoiceGreetingSpoken = true;
            }
            ConsoleSfx.PlayStartupVoiceGreeting(baseDir, userDisplayName, Loc.Current, forcePreview);
        }

        /// <summary>
        /// Replaces any existing lock overlay with a fresh black full-window grid at z-index 195.
        /// The grid holds an exit button, an optional logo, the user name, a password box, a hidden
        /// error line and an unlock button.
        /// </summary>
        private void ShowAppLockOverlay()
        {
            if (rootContainer == null) return;
            if (appLockOverlay != null)
            {
                try { rootContainer.Children.Remove(appLockOverlay); } catch { }
                appLockOverlay = null;
            }
            appLockActive = true;

            Grid lockGrid = new Grid { Background = Brushes.Black, Opacity = 1 };
            Panel.SetZIndex(lockGrid, 195);
            // Dragging starts only when the click lands on the grid background itself, so the box
            // and buttons keep their own clicks. Any exception from DragMove is swallowed.
            lockGrid.MouseLeftButtonDown += (s, e) => {
                if (e.OriginalSource == lockGrid)
                {
                    try { DragMove(); } catch { }
                }
            };

            Border btnLockClose = new Border {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 14, 16, 0),
                Cursor = Cursors.Hand, ToolTip = Loc.L("Tətbiqdən Çıx", "Exit KairoBox", "Çıkış", "Выход", "Salir"),
                Child = new TextBlock {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 140, 148, 164)),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            btnLockClose.MouseEnter += (s, e) => { btnLockClose.Background = new SolidColorBrush(Color.FromArgb(255, 22, 24, 30)); ((TextBlock)btnLockClose.Child).Foreground = Brushes.White; };
            btnLockClose.MouseLeave += (s, e) => { btnLockClose.Background = Brushes.Transparent; ((TextBlock)btnLockClose.Child).Foreground = new SolidColorBrush(Color.FromArgb(255, 140, 148, 164)); };
            // Marking the event handled keeps it from reaching the grid's drag handler before the
            // window closes.
            btnLockClose.MouseLeftButtonUp += (s, e) => { e.Handled = true; Close(); };
            lockGrid.Children.Add(btnLockClose);

            Border lockBox = new Border {
                Width = 360, CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(255, 8, 9, 12)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 24, 28, 36)),
                BorderThickness = new Thickness(1), Padding = new Thickness(26, 24, 26, 24),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };

            StackPanel lockStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            
            // The logo is optional: a missing file or a failed load leaves it out. OnLoad reads
            // the pixels during EndInit, so the file is not held open afterwards.
            string logoPath = System.IO.Path.Combine(baseDir, "KairoBoxLogo.png");
            if (System.IO.File.Exists(logoPath))
            {
                try {
                    BitmapImage logoBmp = new BitmapImage();
                    logoBmp.BeginInit(); logoBmp.CacheOption = BitmapCacheOption.OnLoad; logoBmp.UriSource = new Uri(logoPath, UriKind.Absolute); logoBmp.EndInit(); logoBmp.Freeze();
                    Image logoImg = new Image { Source = logoBmp, Width = 64, Height = 64, Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };
                    RenderOptions.SetBitmapScalingMode(logoImg, BitmapScalingMode.HighQuality);
                    lockStack.Children.Add(logoImg);
                } catch { }
            }

            // Shows the trimmed display name, or the app name when the display name is blank.
            string namePrompt = !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName.Trim() : "KairoBox";
            lockStack.Children.Add(new TextBlock { 
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"), Text = namePrompt, 
                FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, 
                HorizontalAlignment = HorizontalAlignment.Center 
            });
            
            lockStack.Children.Add(new TextBlock {
                Text = Loc.L("Daxil olmaq üçün şifrəni yazın", "Enter password to unlock", "Giriş için şifreyi girin", "Введите пароль для входа", "Ingresa tu contraseña"),
                FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(255, 114, 124, 142)),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 16)
            });

            PasswordBox pwBox = new PasswordBox {
                Width = 280, Height = 36, FontSize = 14,
                Background = new SolidColorBrush(Color.FromArgb(255, 5, 6, 8)),
                Foreground = Brushes.White, CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 34, 40, 52)), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6), VerticalContentAlignment = VerticalAlignment.Center
            };
            lockStack.Children.Add(pwBox);

            // The error line stays collapsed until the first wrong attempt.
            TextBlock errTb = new TextBlock {
                Text = "", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(NintendoRed),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 10), Visibility = Visibility.Collapsed
            };
            lockStack.Children.Add(errTb);

            Border unlockBtn = new Border {
                Width = 280, Height = 36, CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 6, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(255, 16, 19, 26)),
                BorderBrush = new SolidColorBrush(NintendoRed),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Child = new TextBlock {
                    Text = Loc.L("Kilidi Aç", "Unlock", "Kilidi Aç", "Разблокировать", "Desbloquear"),
                    FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };

            // Shared by the unlock button and the Enter key. On success it removes this overlay,
            // clears the field only if the field still refers to it, plays the confirm sound and
            // retries the greeting. On failure it shows the error, clears the box and refocuses it
            // for the next attempt.
            Action tryUnlock = () => {
                if (VerifyAppPassword(pwBox.Password))
                {
                    appLockActive = false;
                    try { rootContainer.Children.Remove(lockGrid); } catch { }
                    if (appLockOverlay == lockGrid) appLockOverlay = null;
                    ConsoleSfx.PlayConfirm(host);
                    TrySpeakStartupVoiceGreeting(false);
                }
                else
                {
                    errTb.Text = Loc.L("Şifrə yanlışdır!", "Incorrect password!", "Şifre hatalı!", "Неверный пароль!", "¡Contraseña incorrecta!");
                    errTb.Visibility = Visibility.Visible;
                    pwBox.BorderBrush = new SolidColorBrush(NintendoRed);
                    pwBox.Password = "";
                    pwBox.Focus();
                }
            };

            unlockBtn.MouseLeftButtonUp += (s, e) => tryUnlock();
            // The Return key is marked handled so it does not travel further once the unlock
            // attempt runs.
            pwBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; tryUnlock(); } };

            lockStack.Children.Add(unlockBtn);
            lockBox.Child = lockStack;
            lockGrid.Children.Add(lockBox);

            // The overlay is recorded before it is added, so the next call can find and replace
            // it.
            appLockOverlay = lockGrid;
            rootContainer.Children.Add(lockGrid);
            
            // Focus is queued at Input priority, so it runs after higher-priority dispatcher work
            // such as layout of the newly added overlay.
            Dispatcher.BeginInvoke(new Action(() => {
                try { pwBox.Focus(); } catch { }
            }), DispatcherPriority.Input);
        }
    }
}
