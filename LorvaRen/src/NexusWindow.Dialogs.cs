/*
 * Builds the main window's small modal dialogs (RetroAchievements settings, the profile and stats
 * hub, the hotkey guide, the scanline tuner) and drives the home screen's pad cursor and live
 * screen translation. CreateCompactDialog gives each of these dialogs one shared frame and, while
 * it is open, installs its own activeModalPadHandler, putting back the previous one when it closes
 * so pad commands only reach the dialog in front. The pad cursor lives in padFocusZone,
 * padHeroIndex and padShelfOrder, is moved by the MovePadFocus methods and acted on by
 * ActivatePadFocusedItem. Translation reads the host's front frame under FrameLock, passes it to
 * ScreenTranslator and returns results to the UI thread through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // Home-screen pad focus: 0 = console tabs, 1 = showcase buttons, 2 = game shelf (top to
        // bottom, so Down is +1). padShelfOrder is the shelf's order as RebuildGameShelf last
        // sorted it, so Left/Right walk the cards as they are shown.
        private int padFocusZone = 2;
        /// <summary>
        /// Index into the list GetPadHeroButtons returns, which holds only visible buttons, so the
        /// same index can name a different button once some are hidden; PaintPadFocus wraps it back
        /// to 0 when it falls past the end.
        /// </summary>
        private int padHeroIndex;
        private List<GameEntry> padShelfOrder = new List<GameEntry>();
        // One OCR at a time for auto-subtitles; the hash waits one tick unchanged before it is
        // translated, so text still being typed out is not sent half-written.
        private bool autoTranslateBusy;
        private long autoTransPendingHash;

        /// <summary>
        /// Builds the frame the window's dialogs share (see OpenGamingMuseumDialog): a borderless
        /// rounded panel with a draggable title row and ✕. Escape and the pad's BACK close it; the
        /// pad's arrows move keyboard focus (Left/Right move a focused slider instead) and OK
        /// presses the focused button or check box. Callers dock rows to the top of body and add the filling
        /// part last.
        /// </summary>
        private Window CreateCompactDialog(string title, double width, double height, out DockPanel body)
        {
            // AllowsTransparency only works with WindowStyle.None, and the transparent window
            // background is what lets the rounded corners of the outer Border show.
            Window dlg = new Window
            {
                Title = title, Width = width, Height = height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                Background = Brushes.Transparent, WindowStyle = WindowStyle.None, AllowsTransparency = true, ShowInTaskbar = false
            };
            ApplyOledDialogTheme(dlg);
            Border outer = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(255, 8, 10, 16)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, SwitchFocus.R, SwitchFocus.G, SwitchFocus.B)), BorderThickness = new Thickness(1.5),
                Padding = new Thickness(24, 20, 24, 20)
            };
            body = new DockPanel();
            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // DragMove throws when the left button is no longer down by the time it runs, so the
            // exception is swallowed instead of bubbling out of the mouse handler.
            head.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            Button btnClose = CreateDarkCaptionCloseBtn();
            btnClose.Height = 30;
            btnClose.Click += (s, e) => dlg.Close();
            // The ✕ is docked right before the title is added, so the title, as the head's last
            // child, takes the remaining width and is trimmed with an ellipsis rather than pushing
            // the button out.
            DockPanel.SetDock(btnClose, Dock.Right);
            head.Children.Add(btnClose);
            head.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = title, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
            // The head is the body's first top-docked child, so rows added with DockTop stack
            // below it, and the child the caller adds last fills the rest of the body.
            DockPanel.SetDock(head, Dock.Top);
            body.Children.Add(head);
            outer.Child = body;
            dlg.Content = outer;
            dlg.KeyDown += (s, e) => { if (e.Key == Key.Escape) dlg.Close(); };

            // The handler that was active before this dialog is kept so it can be put back on
            // close, which lets dialogs opened from other dialogs nest and unwind in order.
            Action<string> prevH = activeModalPadHandler;
            Action<string> handleNav = cmd =>
            {
                // A dialog opened from this one (museum, hub, ...) takes no pad handler of its
                // own, so while it is in front the pad must not act on this one behind it.
                if (!dlg.IsActive) return;
                if (cmd == "BACK") { dlg.Close(); return; }
                DependencyObject cur = Keyboard.FocusedElement as DependencyObject;
                // When keyboard focus is not inside this dialog, a pad press only moves focus to
                // its first focusable control and does nothing else, so the next press acts on
                // something visible.
                if (cur == null || Window.GetWindow(cur) != dlg)
                {
                    dlg.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                    return;
                }
                Slider sl = cur as Slider;
                // Left and Right move a focused slider by its SmallChange; with the tuner's
                // strength slider at 100 and SmallChange 10, RIGHT gives 110, and the slider's own
                // range keeps the value within its minimum and maximum.
                if (sl != null && (cmd == "LEFT" || cmd == "RIGHT")) { sl.Value += cmd == "RIGHT" ? sl.SmallChange : -sl.SmallChange; return; }
                if (cmd == "UP" || cmd == "LEFT") ((UIElement)cur).MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                else if (cmd == "DOWN" || cmd == "RIGHT") ((UIElement)cur).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                else if (cmd == "OK")
                {
                    CheckBox cb = cur as CheckBox;
                    // Any state other than checked becomes checked, so a null (indeterminate) box
                    // turns on, and a checked box turns off.
                    if (cb != null) cb.IsChecked = cb.IsChecked != true;
                    else if (cur is Button) ((Button)cur).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
            };
            activeModalPadHandler = handleNav;
            // The previous handler is put back only while this dialog's handler is still the
            // active one, so closing never overwrites a handler that another dialog installed
            // after it.
            dlg.Closed += (s, e) => { if (activeModalPadHandler == handleNav) activeModalPadHandler = prevH; };
            return dlg;
        }

        private TextBlock DialogText(string text, double size, Brush fg)
        {
            // Wrapped text with a small bottom gap, so consecutive lines in a StackPanel stay
            // apart.
            return new TextBlock { Text = text, FontSize = size, Foreground = fg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        }

        private Button DialogButton(string text, Action onClick)
        {
            // The right and bottom margins space buttons apart when several sit in a WrapPanel and
            // wrap onto more rows.
            Button b = new Button { Content = text, Height = 32, Margin = new Thickness(0, 0, 8, 8), FontWeight = FontWeights.SemiBold };
            // The callback takes no event arguments, so callers pass plain lambdas.
            b.Click += (s, e) => onClick();
            return b;
        }

        private Border DialogCard(UIElement child)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 12),
                Background = new SolidColorBrush(Color.FromArgb(255, 14, 18, 28)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(65, SwitchFocus.R, SwitchFocus.G, SwitchFocus.B)), BorderThickness = new Thickness(1),
                Child = child
            };
        }

        private static void DockTop(DockPanel body, UIElement child)
        {
            // Must be called before the filling child is added, because the DockPanel stretches
            // whichever child comes last.
            DockPanel.SetDock(child, Dock.Top);
            body.Children.Add(child);
        }

        // ==========================
        // CLOUD SAVE SYNC
        // ==========================

        /// <summary>
        /// Two-way sync of the saves with the folder picked in the overlay (CloudSync.SyncNow). The
        /// sync timer (on a pool thread) and the close handler pass false: the sync then runs in
        /// place and stays silent, and without a folder nothing happens. The overlay and the folder
        /// pick pass true: the sync runs on the thread pool and its counts come back as a toast.
        /// </summary>
        private void RunCloudSync(bool showToast)
        {
            // An empty folder string means no sync folder has been picked.
            string folder = CloudSync.LoadFolder(baseDir);
            int pushed, pulled;
            if (!showToast)
            {
                // The silent path runs on the caller's own thread, which may be the timer's pool
                // thread, so it neither touches the UI nor reports a result.
                if (folder.Length > 0) CloudSync.SyncNow(baseDir, folder, out pushed, out pulled);
                return;
            }
            if (folder.Length == 0) { ShowPs5Toast(Loc.T("Menu_Cloud"), Loc.T("Msg_CloudNone"), false); return; }
            // pushed and pulled are written by SyncNow on the pool thread and read only in the
            // dispatched toast, which is queued after SyncNow has returned.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = CloudSync.SyncNow(baseDir, folder, out pushed, out pulled);
                Dispatcher.BeginInvoke(new Action(() => ShowPs5Toast(Loc.T("Menu_Cloud"),
                    ok ? Loc.F("Msg_CloudDone", pushed, pulled) : Loc.L("Sinxronizasiya alınmadı: ", "Sync failed: ", "Senkronizasyon başarısız: ", "Ошибка синхронизации: ", "Error de sincronización: ") + folder, ok)));
            });
        }

        // ==========================
        // RETROACHIEVEMENTS
        // ==========================

        /// <summary>
        /// Edits ra.cfg (enabled, user name, web API key) and, while a retro game runs, shows its
        /// session through the same lookup the launch makes. The client reports only success, so
        /// an unknown game or no network leaves the lookup line as it is.
        /// </summary>
        private void OpenRetroAchievementsDialog()
        {
            // One config instance is shared by the form, the Save button and showSession, so once
            // Save has updated it, the session panel follows the new Enabled setting.
            RaConfig cfg = RetroAchievementsClient.LoadConfig(baseDir);
            DockPanel body;
            Window dlg = CreateCompactDialog(Loc.T("Menu_RA"), 640, 600, out body);

            StackPanel form = new StackPanel();
            CheckBox chkOn = new CheckBox { Content = StoreL("RetroAchievements aktivdir", "Enable RetroAchievements", "RetroAchievements etkin", "Включить RetroAchievements", "Activar RetroAchievements"), IsChecked = cfg.Enabled, Margin = new Thickness(0, 0, 0, 10) };
            form.Children.Add(chkOn);
            form.Children.Add(DialogText(StoreL("İstifadəçi adı", "Username", "Kullanıcı adı", "Имя пользователя", "Usuario"), 12, Brushes.LightGray));
            TextBox tbUser = new TextBox { Text = cfg.Username, Margin = new Thickness(0, 0, 0, 10) };
            form.Children.Add(tbUser);
            form.Children.Add(DialogText(StoreL("Web API açarı (retroachievements.org → Settings)", "Web API key (retroachievements.org → Settings)", "Web API anahtarı (retroachievements.org → Settings)", "Web API ключ (retroachievements.org → Settings)", "Clave Web API (retroachievements.org → Settings)"), 12, Brushes.LightGray));
            PasswordBox pbKey = new PasswordBox { Password = cfg.ApiKey, Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(8, 4, 8, 4), Foreground = Brushes.White, CaretBrush = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(255, 13, 17, 25)), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 40, 51, 71)) };
            form.Children.Add(pbKey);
            StackPanel sessionSp = new StackPanel();

            Action showSession = () =>
            {
                sessionSp.Children.Clear();
                // Without a running retro game only a hint is shown; with one running but
                // RetroAchievements disabled, the panel is left empty.
                if (runningGame == null || host == null || !host.IsGameRunning)
                {
                    sessionSp.Children.Add(DialogText(StoreL("Trofeyləri görmək üçün retro oyunu başladın.", "Start a retro game to see its trophies here.", "Başarımları görmek için bir retro oyun başlatın.", "Запустите ретро-игру, чтобы увидеть трофеи.", "Inicia un juego retro para ver sus trofeos."), 13, Brushes.LightGray));
                    return;
                }
                if (!cfg.Enabled) return;
                GameEntry game = runningGame;
                sessionSp.Children.Add(DialogText(StoreL("Axtarılır: ", "Looking up: ", "Aranıyor: ", "Поиск: ", "Buscando: ") + game.Title + " …", 13, Brushes.LightGray));
                // The callback is moved onto the UI thread with Dispatcher.BeginInvoke before it
                // touches any controls.
                RetroAchievementsClient.QueryGameAsync(baseDir, game.FilePath, info => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A late result is dropped when the dialog has closed or a different game is
                    // running now, checked by reference against the game captured when the lookup
                    // started; if several lookups are started, whichever answers last is what
                    // stays on screen.
                    if (!dlg.IsVisible || runningGame != game) return;
                    sessionSp.Children.Clear();
                    sessionSp.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = (string.IsNullOrEmpty(info.GameTitle) ? game.Title : info.GameTitle), FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
                    sessionSp.Children.Add(DialogText(info.SummaryText, 12.5, new SolidColorBrush(SwitchFocus)));
                    // Unlocked achievements get a check mark in green; locked ones get an open
                    // circle in grey.
                    foreach (RaAchievementItem a in info.Achievements)
                        sessionSp.Children.Add(DialogText((a.Unlocked ? "✓ " : "○ ") + a.Title + "  (" + a.Points + " pts)  —  " + a.Description, 12, a.Unlocked ? new SolidColorBrush(Color.FromArgb(255, 0, 210, 140)) : Brushes.LightGray));
                })));
            };

            WrapPanel actions = new WrapPanel();
            actions.Children.Add(DialogButton(StoreL("Yadda Saxla", "Save", "Kaydet", "Сохранить", "Guardar"), () =>
            {
                // IsChecked is nullable, so comparing with true treats an indeterminate box as
                // off.
                cfg.Enabled = chkOn.IsChecked == true;
                cfg.Username = tbUser.Text;
                cfg.ApiKey = pbKey.Password;
                RetroAchievementsClient.SaveConfig(baseDir, cfg);
                ShowPs5Toast("RetroAchievements", cfg.Enabled ? StoreL("Yadda saxlanıldı", "Saved", "Kaydedildi", "Сохранено", "Guardado") : StoreL("Söndürüldü", "Disabled", "Kapatıldı", "Отключено", "Desactivado"), true);
                showSession();
            }));
            form.Children.Add(actions);
            DockTop(body, DialogCard(form));

            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sessionSp };
            // Added last, the scroll viewer fills the height below the settings card.
            body.Children.Add(sv);
            showSession();
            dlg.ShowDialog();
        }

        // ==========================
        // PROFILE & STATS DASHBOARD
        // ==========================

        /// <summary>
        /// The profile hub: identity from GamingIdentityEngine over the library's playtime,
        /// favourites and museum, the last six months of play, the achievements and top games, with
        /// the profile dialogs it leads to (museum, Discord/Wrapped hub, performance, captures,
        /// translator).
        /// </summary>
        private void OpenStatsDashboardDialog()
        {
            long totalSecs = 0;
            int favCount = 0;
            Dictionary<string, int> byConsoleCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, long> byConsoleSecs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (GameEntry g in allGames)
            {
                // Blank tags are grouped as OTHER, and tags are upper-cased and the dictionaries
                // compare case-insensitively, so snes and SNES count as one console.
                string tag = string.IsNullOrWhiteSpace(g.ConsoleTag) ? "OTHER" : g.ConsoleTag.ToUpperInvariant();
                totalSecs += g.PlaytimeSeconds;
                if (g.IsFavorite) favCount++;
                // TryGetValue leaves n at 0 for a console not seen yet, so its first game stores
                // 1.
                int n; byConsoleCount.TryGetValue(tag, out n); byConsoleCount[tag] = n + 1;
                long t; byConsoleSecs.TryGetValue(tag, out t); byConsoleSecs[tag] = t + g.PlaytimeSeconds;
            }
            IdentitySummary id = GamingIdentityEngine.EvaluateIdentity(totalSecs, allGames.Count, favCount, byConsoleCount, byConsoleSecs, museumEntries);
            string topConsole = "";
            long topSecs = 0;
            // Only a strictly larger total replaces the leader, so on a tie the console enumerated
            // first wins; when every console has zero playtime topConsole stays empty and the Top
            // console part is left off the summary line.
            foreach (KeyValuePair<string, long> kv in byConsoleSecs) { if (kv.Value > topSecs) { topSecs = kv.Value; topConsole = kv.Key; } }
            // Whole hours and over show one decimal: 5400 s gives 1.5 hr. Below an hour, integer
            // division gives minutes, so 3599 s gives 59 min, and a negative total shows as 0 min.
            Func<long, string> fmtTime = secs => secs >= 3600 ? string.Format("{0:0.0} hr", secs / 3600.0) : (Math.Max(0L, secs / 60L) + " min");

            DockPanel body;
            // Without a display name the title falls back to a fixed default name.
            string userNm = !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName.Trim() : "KairoBox Gamer";
            Window dlg = CreateCompactDialog(userNm + "  •  " + StoreL("Profil & Statistika", "Profile & Stats", "Profil & İstatistik", "Профиль и статистика", "Perfil y Estadísticas"), 900, 680, out body);

            StackPanel idSp = new StackPanel();
            idSp.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "LVL " + id.Level + "  •  " + id.RankName + "  •  " + id.Xp + " XP", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SwitchFocus) });
            // Levels are 150 XP apart in EvaluateIdentity, so XpInLevel runs 0..149.
            idSp.Children.Add(new ProgressBar { Minimum = 0, Maximum = 150, Value = id.XpInLevel, Height = 6, Margin = new Thickness(0, 8, 0, 8), Foreground = new SolidColorBrush(SwitchFocus), Background = new SolidColorBrush(Color.FromArgb(255, 24, 30, 44)), BorderThickness = new Thickness(0) });
            idSp.Children.Add(DialogText(StoreL("Oyun vaxtı: ", "Playtime: ", "Oyun süresi: ", "Время в играх: ", "Tiempo de juego: ") + fmtTime(totalSecs)
                + "   •   " + StoreL("Oyunlar: ", "Games: ", "Oyunlar: ", "Игры: ", "Juegos: ") + allGames.Count
                + "   •   " + StoreL("Sevimlilər: ", "Favorites: ", "Favoriler: ", "Избранное: ", "Favoritos: ") + favCount
                + "   •   " + StoreL("Nailiyyətlər: ", "Achievements: ", "Başarımlar: ", "Достижения: ", "Logros: ") + id.UnlockedCount + " / " + id.TotalAchievements
                + (topConsole.Length > 0 ? "   •   " + StoreL("Ən çox: ", "Top console: ", "En çok: ", "Любимая: ", "Consola top: ") + topConsole : ""), 13, Brushes.White));
            DockTop(body, DialogCard(idSp));

            WrapPanel links = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            links.Children.Add(DialogButton(StoreL("Oyun Muzeyi", "Gaming Museum", "Oyun Müzesi", "Музей игр", "Museo"), () => OpenGamingMuseumDialog()));
            links.Children.Add(DialogButton("Discord & Wrapped", () => OpenSocialHubDialog(id, totalSecs, topConsole)));
            links.Children.Add(DialogButton(StoreL("Performans Mərkəzi", "Performance Center", "Performans Merkezi", "Центр производительности", "Centro de Rendimiento"), () => OpenPerformanceCenterDialog()));
            links.Children.Add(DialogButton("Capture Studio", () => OpenCaptureStudioDialog()));
            links.Children.Add(DialogButton("Translator Studio", () => OpenTranslatorStudioDialog()));
            DockTop(body, links);

            StackPanel content = new StackPanel();
            Brush sectionFg = new SolidColorBrush(SwitchFocus);
            content.Children.Add(DialogText(StoreL("Son 6 ay", "Last 6 months", "Son 6 ay", "Последние 6 месяцев", "Últimos 6 meses"), 14, sectionFg));
            List<KeyValuePair<string, long>> months = GamingIdentityEngine.GetMonthlyTotals(monthlyPlaytimeHistory, 6);
            // maxMonth starts at 1, so a window where every month is zero does not divide by zero
            // when bar widths are computed.
            long maxMonth = 1;
            foreach (KeyValuePair<string, long> m in months) maxMonth = Math.Max(maxMonth, m.Value);
            if (months.Count == 0) content.Children.Add(DialogText("—", 12, Brushes.LightGray));
            foreach (KeyValuePair<string, long> m in months)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                TextBlock mLbl = new TextBlock { Text = m.Key, Width = 70, FontSize = 12, Foreground = Brushes.LightGray };
                DockPanel.SetDock(mLbl, Dock.Left);
                row.Children.Add(mLbl);
                TextBlock mVal = new TextBlock { Text = fmtTime(m.Value), Width = 70, FontSize = 12, Foreground = Brushes.White, TextAlignment = TextAlignment.Right };
                DockPanel.SetDock(mVal, Dock.Right);
                row.Children.Add(mVal);
                // Bars scale to the busiest month at 560 px: with a 6-hour peak, a 3-hour month
                // gets 280 px. The 4 px floor keeps a zero month visible as a stub.
                row.Children.Add(new Border { Height = 10, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, 560.0 * m.Value / maxMonth), Background = new SolidColorBrush(SwitchFocus) });
                content.Children.Add(row);
            }

            content.Children.Add(new TextBlock { Height = 10 });
            content.Children.Add(DialogText(StoreL("Nailiyyətlər", "Achievements", "Başarımlar", "Достижения", "Logros"), 14, sectionFg));
            foreach (PlayBoxAchievement a in id.Achievements)
                content.Children.Add(DialogText((a.Unlocked ? "✓ " : "○ ") + a.Title + "  (+" + a.XpReward + " XP, " + a.ProgressText + ")  —  " + a.Description, 12, a.Unlocked ? new SolidColorBrush(Color.FromRgb(a.R, a.G, a.B)) : Brushes.Gray));

            content.Children.Add(new TextBlock { Height = 10 });
            content.Children.Add(DialogText(StoreL("Ən çox oynanan", "Top played", "En çok oynanan", "Больше всего играли", "Más jugados"), 14, sectionFg));
            // The sort works on a copy, so the order of allGames is left as it is.
            List<GameEntry> top = new List<GameEntry>(allGames);
            top.Sort((a, b) => b.PlaytimeSeconds.CompareTo(a.PlaytimeSeconds));
            // The list is sorted by playtime, longest first, so the loop stops at five entries or
            // at the first game with no playtime, since every game after it has none either.
            for (int i = 0; i < Math.Min(5, top.Count) && top[i].PlaytimeSeconds > 0; i++)
                content.Children.Add(DialogText("#" + (i + 1) + "  [" + top[i].ConsoleTag + "]  " + top[i].Title + "  —  " + fmtTime(top[i].PlaytimeSeconds), 12.5, Brushes.White));

            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content });
            dlg.ShowDialog();
        }

        // ==========================
        // USER GUIDE
        // ==========================

        /// <summary>
        /// Lists the hotkeys OnPreviewKeyDown and the pad loop in OnVSyncRender handle, grouped by
        /// where they work.
        /// </summary>
        private void OpenUserGuideDialog()
        {
            DockPanel body;
            Window dlg = CreateCompactDialog(StoreL("İstifadə Qaydaları & Qısayollar", "User Guide & Hotkeys", "Kullanım Kılavuzu & Kısayollar", "Руководство и горячие клавиши", "Guía de Uso y Atajos"), 760, 640, out body);
            StackPanel sp = new StackPanel();
            Action<string> section = t => sp.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = t, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SwitchFocus), Margin = new Thickness(0, 10, 0, 6) });
            // Each row has a fixed-width key column of 190 px and a description that wraps in the
            // remaining width.
            Action<string, string> key = (k, d) =>
            {
                DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                TextBlock kb = new TextBlock { Text = k, Width = 190, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
                DockPanel.SetDock(kb, Dock.Left);
                row.Children.Add(kb);
                row.Children.Add(new TextBlock { Text = d, FontSize = 12.5, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap });
                sp.Children.Add(row);
            };

            section(StoreL("Kitabxana", "Library", "Kütüphane", "Библиотека", "Biblioteca"));
            key("Q / E  •  L1 / R1", StoreL("Konsol tabları", "Console tabs", "Konsol sekmeleri", "Вкладки консолей", "Pestañas de consola"));
            key("↑ ↓  •  D-Pad", StoreL("Tablar / düymələr / oyun rəfi arasında keçid", "Move between tabs, game buttons and shelf", "Sekmeler, düğmeler ve raf arasında geçiş", "Вкладки / кнопки / полка", "Pestañas / botones / estantería"));
            key("← →  •  D-Pad", StoreL("Oyun, tab və ya düymə seç", "Pick game, tab or button", "Oyun, sekme veya düğme seç", "Выбор игры, вкладки или кнопки", "Elegir juego, pestaña o botón"));
            key("Enter / Z / Tab  •  A", Loc.T("Btn_Play"));
            key("X / Esc  •  B", StoreL("Geri / işləyən oyunu bağla", "Back / close running game", "Geri / çalışan oyunu kapat", "Назад / закрыть игру", "Atrás / cerrar juego"));
            key("Y (pad)", Loc.T("Btn_FavAdd"));
            key("X (pad)", Loc.T("Btn_StartSaved"));
            key("Delete", Loc.T("Btn_Remove"));
            key("F3", Loc.T("Store_Title"));

            section(StoreL("Oyun zamanı", "In game", "Oyun sırasında", "В игре", "En el juego"));
            key("F1  •  Select+Start / PS", Loc.T("Menu_Title"));
            key("P", Loc.T("Btn_Pause"));
            key("Backspace", Loc.T("Btn_Rewind"));
            key("F5 / F8  •  Select+R1 / L1", Loc.T("Key_SaveLoad"));
            key("F10", StoreL("Şəkilli save slotlar", "Visual save slots", "Görsel kayıt yuvaları", "Слоты сохранений", "Ranuras visuales"));
            key("F12", Loc.T("Key_Shot"));
            key("F9", Loc.T("Key_Rec"));
            key("Alt+F12", StoreL("Son 15 saniyəni saxla", "Save last 15s clip", "Son 15sn klibi kaydet", "Сохранить последние 15 сек", "Guardar últimos 15s"));
            key("F2", Loc.T("Menu_Translate"));
            key("Shift+F9", StoreL("Canlı avtomatik subtitr", "Live auto-subtitles", "Canlı otomatik altyazı", "Авто-субтитры", "Subtítulos automáticos"));
            key("Select+R2", "2× Turbo");
            key("Esc / Tab", Loc.T("Menu_Exit"));

            section(StoreL("Hər yerdə", "Anywhere", "Her yerde", "Везде", "En cualquier lugar"));
            key("F4  •  Select+Y", StoreL("Performans HUD", "Performance HUD", "Performans HUD", "Монитор FPS", "HUD de rendimiento"));
            key("F6 / F7", "FSR / Frame Gen 2x");
            key("F11", StoreL("Tam ekran", "Fullscreen", "Tam ekran", "Полный экран", "Pantalla completa"));
            key("M  •  + / −", Loc.T("Audio_MuteToggle"));
            key("Alt+Backspace", StoreL("HD mühərrikdən çıx", "Leave an HD engine", "HD motordan çık", "Выйти из HD-движка", "Salir del motor HD"));

            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sp });
            dlg.ShowDialog();
        }

        // The random-game button's name for PickRandomGameSurprise.
        private void OpenMysteryGameDialog() { PickRandomGameSurprise(); }

        // ==========================
        // HOME SCREEN PAD / KEYBOARD NAVIGATION
        // ==========================

        // The pad's B and the X/Esc keys do what the footer's B prompt does.
        private void HandlePadMenuBack() { HandleMenuBackOrStopAction(); }

        private List<Button> GetPadHeroButtons()
        {
            List<Button> list = new List<Button>();
            // Only buttons that exist and are visible, in this fixed order, so the pad cursor
            // never stops on a hidden button.
            foreach (Button b in new Button[] { btnShowcasePlay, btnShowcaseLoadSaved, btnShowcaseFav, btnShowcaseRemove, btnShowcaseStop })
                if (b != null && b.Visibility == Visibility.Visible) list.Add(b);
            return list;
        }

        // Marks the focused zone: a glow on the console tabs or on the focused showcase button.
        // The shelf needs none, since its selected card already carries the accent ring.
        private void PaintPadFocus()
        {
            // One effect instance serves either the tabs or one button, since padFocusZone is
            // either 0 or 1, never both.
            DropShadowEffect glow = new DropShadowEffect { Color = SwitchFocus, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.95 };
            if (navTabsPanel != null) navTabsPanel.Effect = padFocusZone == 0 ? glow : null;
            List<Button> hero = GetPadHeroButtons();
            // The visible set may have shrunk since the last move, for example after a game stops,
            // so an index past the end is wrapped to the first button.
            if (padHeroIndex >= hero.Count) padHeroIndex = 0;
            foreach (Button b in new Button[] { btnShowcasePlay, btnShowcaseLoadSaved, btnShowcaseFav, btnShowcaseRemove, btnShowcaseStop })
                if (b != null) b.Effect = (padFocusZone == 1 && hero.Count > 0 && b == hero[padHeroIndex]) ? glow : null;
        }

        private void MovePadFocusZone(int delta)
        {
            // The zone is clamped to 0..2, so Up on the tabs or Down on the shelf does nothing and
            // plays no tick.
            int next = Math.Max(0, Math.Min(2, padFocusZone + delta));
            if (next == padFocusZone) return;
            padFocusZone = next;
            // Entering a zone always starts on its first visible showcase button.
            padHeroIndex = 0;
            ConsoleSfx.PlayTick(host);
            PaintPadFocus();
        }

        private void MovePadFocusHorizontal(int delta)
        {
            // On the tabs zone, Left and Right switch the console filter tab.
            if (padFocusZone == 0) { CycleFilterTab(delta); PaintPadFocus(); return; }
            if (padFocusZone == 1)
            {
                int n = GetPadHeroButtons().Count;
                if (n == 0) return;
                // Wraps at both ends: with four buttons, moving right from index 3 gives 0, and
                // moving left from 0 gives (0 - 1 + 4) % 4 = 3.
                padHeroIndex = (padHeroIndex + delta + n) % n;
                ConsoleSfx.PlayTick(host);
                PaintPadFocus();
                return;
            }
            if (padShelfOrder.Count == 0) return;
            int idx = -1;
            // The selected game is matched by FilePath against the shelf's display order, so the
            // move starts from its card as shown.
            for (int i = 0; i < padShelfOrder.Count; i++)
                if (selectedGame != null && padShelfOrder[i].FilePath == selectedGame.FilePath) { idx = i; break; }
            // With nothing on the shelf selected, the first move lands on the first card.
            int nextIdx = idx < 0 ? 0 : Math.Max(0, Math.Min(padShelfOrder.Count - 1, idx + delta));
            // At either end the clamp returns the same index, so the move stops without a tick:
            // with 10 cards and the last one selected, +1 gives min(9, 10) = 9.
            if (nextIdx == idx) return;
            ConsoleSfx.PlayTick(host);
            HighlightGameInMenu(padShelfOrder[nextIdx]);
            // The shelf was rebuilt by HighlightGameInMenu, so the card is scrolled into view once
            // layout has placed it. Bookshelf mode nests the cards in console shelves, where the
            // index does not apply.
            Panel cards = bookshelfMode ? null : (IsEffectiveGridMode && shelfGridPanel != null ? (Panel)shelfGridPanel : shelfRowPanel);
            if (cards == null || nextIdx >= cards.Children.Count) return;
            isSmoothAnimating = false;
            // The card is looked up by the same index in the panel's children, which holds only
            // while the panel's order matches padShelfOrder.
            FrameworkElement card = cards.Children[nextIdx] as FrameworkElement;
            // DispatcherPriority.Loaded runs after layout, so BringIntoView sees the card's final
            // position.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { if (card != null) card.BringIntoView(); }));
        }

        private void ActivatePadFocusedItem()
        {
            // OK on the tabs jumps straight down to the shelf.
            if (padFocusZone == 0) { MovePadFocusZone(2); return; }
            if (padFocusZone == 1)
            {
                List<Button> hero = GetPadHeroButtons();
                // The index is checked against the current visible list before the click is
                // raised, since the set may have changed.
                if (padHeroIndex < hero.Count) hero[padHeroIndex].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                PaintPadFocus();
                return;
            }
            // On the shelf, OK plays the selected game or resumes it.
            LaunchOrResumeSelectedGame();
        }

        // ==========================
        // LIVE SCREEN TRANSLATION
        // ==========================

        /// <summary>
        /// Reads the current frame (F2, the stage button, the overlay) and shows its translation as
        /// a subtitle. ScreenTranslator copies the pixels before it returns, so the frame lock is
        /// held only for that copy; the OCR, the lookup and the history record run on the pool.
        /// </summary>
        private void TriggerLiveScreenTranslation()
        {
            if (host == null || !host.IsGameRunning)
            {
                ShowPs5Toast(Loc.T("Menu_Translate"), Loc.L("Əvvəlcə oyunu başladın", "Launch a game first", "Önce bir oyun başlatın", "Сначала запустите игру", "Inicia un juego primero"), false);
                return;
            }
            // A placeholder line shows at once while the OCR and lookup run.
            ShowTranslatedSubtitle(Loc.T("Msg_Translating"));
            lock (host.FrameLock)
            {
                ScreenTranslator.TranslateFrameAsync(host.FrontPixels, host.FrameWidth, host.FrameHeight, baseDir, r => Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (r.Success) ShowTranslatedSubtitle(r.TranslatedText);
                    else
                    {
                        // On failure the band is hidden so the placeholder does not stay, and the
                        // error is shown as a toast.
                        if (subtitleOverlayBorder != null) subtitleOverlayBorder.Visibility = Visibility.Collapsed;
                        ShowPs5Toast(Loc.T("Menu_Translate"), r.Error, false);
                    }
                })));
            }
        }

        /// <summary>
        /// Shift+F9, the stage button's right click and the overlay: watches the dialogue zone and
        /// translates each new line of text once it has stopped changing.
        /// </summary>
        private void ToggleAutoTranslateWatch()
        {
            autoTranslateWatch = !autoTranslateWatch;
            // Both hashes are cleared, so after switching on, text already on screen needs two
            // matching ticks and is translated even if it was translated before.
            lastAutoTransHash = 0;
            autoTransPendingHash = 0;
            if (autoTranslateWatch)
            {
                if (autoTranslateTimer == null)
                {
                    // The timer is created once and reused on later toggles; at 1200 ms a line has
                    // to stay the same across two ticks before it is sent, so it is translated
                    // roughly 1.2 to 2.4 s after it stops changing.
                    autoTranslateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                    autoTranslateTimer.Tick += OnAutoTranslateTick;
                }
                autoTranslateTimer.Start();
            }
            else
            {
                if (autoTranslateTimer != null) autoTranslateTimer.Stop();
                if (subtitleOverlayBorder != null) subtitleOverlayBorder.Visibility = Visibility.Collapsed;
            }
            ShowPs5Toast(Loc.L("Canlı Subtitr", "Live Auto-Subtitles", "Canlı Altyazı", "Авто-субтитры", "Subtítulos en vivo"), autoTranslateWatch ? "ON" : "OFF", true);
        }

        private void OnAutoTranslateTick(object sender, EventArgs e)
        {
            // Ticks are skipped while a translation is still running, the game is paused or not
            // running, or the gameplay view is not shown; skipped ticks leave the pending hash as
            // it was.
            if (!autoTranslateWatch || autoTranslateBusy || host == null || !host.IsGameRunning || host.IsPaused || !inGameplayView) return;
            lock (host.FrameLock)
            {
                long hash = ScreenTranslator.ComputeDialogueZoneHash(host.FrontPixels, host.FrameWidth, host.FrameHeight);
                // Example: tick 1 reads hash A with pending 0, so pending becomes A and nothing is
                // sent; tick 2 reads A again, which differs from the last one translated, so it is
                // sent and recorded; tick 3 reads A again but it equals lastAutoTransHash, so it
                // is skipped. A zero hash is never sent.
                bool settled = hash != 0 && hash == autoTransPendingHash && hash != lastAutoTransHash;
                autoTransPendingHash = hash;
                if (!settled) return;
                lastAutoTransHash = hash;
                // Set before the request and cleared in its callback on the UI thread, so only one
                // OCR is in flight at a time.
                autoTranslateBusy = true;
                ScreenTranslator.TranslateFrameAsync(host.FrontPixels, host.FrameWidth, host.FrameHeight, baseDir, r => Dispatcher.BeginInvoke(new Action(() =>
                {
                    autoTranslateBusy = false;
                    // A result is shown only if the watch is still on and the gameplay view is
                    // still showing when it arrives; failures are dropped silently here.
                    if (r.Success && autoTranslateWatch && inGameplayView) ShowTranslatedSubtitle(r.TranslatedText);
                })));
            }
        }

        // Puts the text in the stage's subtitle band and hides it again after a time that grows
        // with its length (3 to 12 seconds). Without the band the stage notice shows it instead.
        private void ShowTranslatedSubtitle(string text)
        {
            // The band's child has to be a TextBlock; otherwise the text goes to NotifyStage.
            TextBlock line = subtitleOverlayBorder != null ? subtitleOverlayBorder.Child as TextBlock : null;
            if (line == null) { NotifyStage(text); return; }
            line.Text = text;
            subtitleOverlayBorder.Visibility = Visibility.Visible;
            if (subtitleHideTimer == null)
            {
                subtitleHideTimer = new DispatcherTimer();
                // The Tick handler is attached once, when the timer is first created, so repeated
                // calls do not stack handlers.
                subtitleHideTimer.Tick += (s, e) => { subtitleHideTimer.Stop(); if (subtitleOverlayBorder != null) subtitleOverlayBorder.Visibility = Visibility.Collapsed; };
            }
            // Stopping before the interval is changed restarts the countdown, so each new line
            // gets its full time. With integer division, 14 chars give 3 s, 45 chars give 3 + 3 =
            // 6 s, and from 135 chars on the time is capped at 12 s.
            subtitleHideTimer.Stop();
            subtitleHideTimer.Interval = TimeSpan.FromSeconds(Math.Min(12, 3 + (text ?? "").Length / 15));
            subtitleHideTimer.Start();
        }

        // ==========================
        // VISUAL TUNER (graphics menu)
        // ==========================

        /// <summary>
        /// Live CRT scanline tuning: strength (crtScanlineAlpha, saved with the personalization
        /// settings) and line spacing, redrawn on the stage or on the HD engine's effect layer as
        /// the sliders move.
        /// </summary>
        private void OpenVisualTunerDialog()
        {
            DockPanel body;
            Window dlg = CreateCompactDialog(StoreL("Canlı Shader & Scanline Tənzimləyicisi", "Live Shader & Scanline Tuner", "Canlı Shader Ayarlayıcı", "Настройка шейдеров и сканлайнов", "Ajuste de Shaders en Vivo"), 520, 380, out body);
            StackPanel sp = new StackPanel();
            CheckBox chkCrt = new CheckBox { Content = "CRT Scanlines", IsChecked = crtEnabled, Margin = new Thickness(0, 0, 0, 12) };
            // ToggleCrt flips crtEnabled, so each handler first checks the current state and never
            // toggles twice.
            chkCrt.Checked += (s, e) => { if (!crtEnabled) ToggleCrt(); };
            chkCrt.Unchecked += (s, e) => { if (crtEnabled) ToggleCrt(); };
            sp.Children.Add(chkCrt);
            TextBlock lblAlpha = DialogText("", 12.5, Brushes.LightGray);
            // Strength runs 20..180 in steps of 5, and the saved value is clamped into that range
            // before it becomes the starting value.
            Slider slAlpha = new Slider { Minimum = 20, Maximum = 180, SmallChange = 10, LargeChange = 20, TickFrequency = 5, IsSnapToTickEnabled = true, Value = Math.Max(20, Math.Min(180, crtScanlineAlpha)), Margin = new Thickness(0, 0, 0, 14) };
            TextBlock lblStep = DialogText("", 12.5, Brushes.LightGray);
            Slider slStep = new Slider { Minimum = 2, Maximum = 5, SmallChange = 1, LargeChange = 1, TickFrequency = 1, IsSnapToTickEnabled = true, Value = Math.Max(2, Math.Min(5, crtScanlineStep)), Margin = new Thickness(0, 0, 0, 14) };
            Action apply = () =>
            {
                // The values are stored even while CRT is off, so they take effect the next time
                // scanlines are turned on.
                crtScanlineAlpha = (int)slAlpha.Value;
                crtScanlineStep = (int)slStep.Value;
                // Strength is an alpha out of 255 shown as a whole percent: 128 gives 128 * 100 /
                // 255 = 50 %, 180 gives 70 %, 20 gives 7 %.
                lblAlpha.Text = StoreL("Scanline gücü: ", "Scanline strength: ", "Scanline gücü: ", "Сила сканлайнов: ", "Intensidad: ") + (crtScanlineAlpha * 100 / 255) + "%";
                lblStep.Text = StoreL("Xətt aralığı: ", "Line spacing: ", "Satır aralığı: ", "Шаг линий: ", "Separación: ") + crtScanlineStep + " px";
                if (!crtEnabled) return;
                // With an HD engine active the scanlines are redrawn on its effect layer;
                // otherwise they are redrawn on the stage canvas, if it exists.
                if (IsHardwareEngineActive()) UpdateHdFxOverlay();
                else if (sharedCrtCanvas != null) DrawScanlines();
            };
            slAlpha.ValueChanged += (s, e) => apply();
            slStep.ValueChanged += (s, e) => apply();
            sp.Children.Add(lblAlpha);
            sp.Children.Add(slAlpha);
            sp.Children.Add(lblStep);
            sp.Children.Add(slStep);
            // The ValueChanged handlers are attached after the initial values are set, so apply is
            // called once by hand to fill both labels before the dialog shows.
            apply();
            body.Children.Add(sp);
            // Settings are saved once, when the dialog closes, rather than on every slider move.
            dlg.Closed += (s, e) => SavePersonalizationSettings();
            dlg.ShowDialog();
        }
    }
}
