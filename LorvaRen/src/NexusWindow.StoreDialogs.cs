/*
 * Builds four modal dialogs: the homebrew store, the theme marketplace, per-scope controller
 * profiles and importing from the Downloads folder. It also holds the library refresh that store
 * downloads and imports end with. Each dialog comes from CreateCompactDialog, keeps its working
 * data in locals that its lambdas capture, rebuilds its list from scratch whenever that data
 * changes, and blocks in ShowDialog until it closes. Work that finishes off the UI thread, meaning
 * the store client's callbacks and the pooled import loop, reaches controls only through
 * Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // After a download or import: rescans the library with the filter on ALL (as the folder
        // scan does, so the new game is not hidden), selects the new file if the scan lists it and
        // fetches covers for new entries.
        private void RefreshLibraryAndSelect(string newPath)
        {
            // The filter is reset before the rescan and both rebuilds, so the tabs and the shelf
            // are drawn with the ALL view already in place.
            selectedFilter = "ALL";
            ScanGamesAndLoadRealCovers();
            RebuildNavTabs();
            RebuildGameShelf();
            // Find runs only after the scan, because it searches allGames as the scan leaves it.
            // The match ignores case, so a path that differs only in letter case, such as
            // C:\Roms\x.bin against c:\roms\X.BIN, still selects the entry.
            GameEntry fresh = allGames.Find(g => string.Equals(g.FilePath, newPath, StringComparison.OrdinalIgnoreCase));
            if (fresh != null) HighlightGameInMenu(fresh);
            else if (selectedGame != null) HighlightGameInMenu(selectedGame);
            // Started last, once the library already holds the new entries.
            StartBackgroundBoxartScraper();
        }

        // ==========================
        // STORE (F3, store button)
        // ==========================

        /// <summary>
        /// The homebrew catalogue plus the user's own feeds (HomebrewStoreClient). A feed is added
        /// only after a probe finds games in it; downloads go to roms\, which the library scans.
        /// initialSearch prefills the search box (null for none).
        /// </summary>
        private void OpenPlayBoxStoreDialog(string initialSearch)
        {
            DockPanel body;
            // CreateCompactDialog returns the window and hands back, through body, the panel that
            // the content docks into.
            Window dlg = CreateCompactDialog(Loc.T("Store_Title"), 940, 700, out body);
            // Replaced wholesale by each catalogue load. The lambdas capture the variable, not the
            // list, so rebuildList always filters the latest catalogue.
            List<StoreGameItem> catalog = new List<StoreGameItem>();
            string romsDir = Path.Combine(baseDir, "roms");

            StackPanel top = new StackPanel();
            DockPanel feedRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            Button btnAdd = new Button { Content = Loc.T("Btn_AddFeed"), Height = 30, Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(btnAdd, Dock.Right);
            feedRow.Children.Add(btnAdd);
            TextBox tbFeed = new TextBox { Height = 30, ToolTip = "https://…" };
            feedRow.Children.Add(tbFeed);
            top.Children.Add(feedRow);
            WrapPanel feedsPanel = new WrapPanel();
            top.Children.Add(feedsPanel);
            TextBox tbSearch = new TextBox { Height = 30, Text = initialSearch ?? "", ToolTip = Loc.T("Search_Hint"), Margin = new Thickness(0, 0, 0, 6) };
            top.Children.Add(tbSearch);
            TextBlock status = DialogText("", 12.5, Brushes.LightGray);
            top.Children.Add(status);
            DockTop(body, DialogCard(top));

            StackPanel listSp = new StackPanel();
            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listSp });

            // Clears and recreates every row, so it can run on each keystroke and after each load.
            // A non-empty query is matched case-insensitively as a substring of Title, ConsoleTag
            // and SourceLabel joined with spaces, so a query can span fields: "Pong XY" matches
            // the title "Pong" with the tag "XY". An empty query shows every item.
            Action rebuildList = () =>
            {
                listSp.Children.Clear();
                string q = tbSearch.Text.Trim();
                foreach (StoreGameItem item in catalog)
                {
                    if (q.Length > 0 && (item.Title + " " + item.ConsoleTag + " " + item.SourceLabel).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    StoreGameItem it = item;
                    DockPanel row = new DockPanel();
                    // Web-page items open through the shell instead of downloading, and their
                    // button is labelled to match.
                    Button btn = new Button { Content = it.IsWebPageLink ? StoreL("Səhifəni Aç", "Open Page", "Sayfayı Aç", "Открыть", "Abrir") : Loc.T("Btn_Download"), Width = 120, Height = 32, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
                    btn.Click += (s, e) =>
                    {
                        // A failure to open the page is ignored, and the early return leaves the
                        // button enabled.
                        if (it.IsWebPageLink) { try { Process.Start(it.DownloadUrl); } catch { } return; }
                        // Disabling the button keeps a second click from starting another download
                        // of the same item while one runs.
                        btn.IsEnabled = false;
                        btn.Content = "0%";
                        // Both callbacks go through Dispatcher.BeginInvoke before they touch the
                        // button. Progress replaces the label with a percentage. At the end,
                        // pathOrErr is the saved file's path on success and the error text on
                        // failure. Success leaves a disabled tick and refreshes the library to
                        // select the new file, while failure restores the label and re-enables the
                        // button for another try.
                        HomebrewStoreClient.DownloadGameAsync(it, romsDir,
                            pct => Dispatcher.BeginInvoke(new Action(() => btn.Content = pct + "%")),
                            (ok, pathOrErr) => Dispatcher.BeginInvoke(new Action(() =>
                            {
                                btn.Content = ok ? "✓" : Loc.T("Btn_Download");
                                btn.IsEnabled = !ok;
                                if (ok) RefreshLibraryAndSelect(pathOrErr);
                                ShowPs5Toast(it.Title, ok ? Path.GetFileName(pathOrErr) : pathOrErr, ok);
                            })));
                    };
                    DockPanel.SetDock(btn, Dock.Right);
                    row.Children.Add(btn);
                    StackPanel info = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
                    info.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "[" + it.ConsoleTag + "]  " + it.Title, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                    info.Children.Add(new TextBlock { Text = it.SourceLabel + (string.IsNullOrEmpty(it.SizeHint) ? "" : "  •  " + it.SizeHint), FontSize = 11.5, Foreground = new SolidColorBrush(SwitchFocus), Margin = new Thickness(0, 2, 0, 2) });
                    info.Children.Add(new TextBlock { Text = it.Description, FontSize = 12, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 34 });
                    row.Children.Add(info);
                    listSp.Children.Add(DialogCard(row));
                }
            };

            // Declared as null first because rebuildFeeds and reload call each other, and a lambda
            // cannot capture a local that is not yet definitely assigned.
            Action reload = null;
            Action rebuildFeeds = () =>
            {
                feedsPanel.Children.Clear();
                foreach (string feed in HomebrewStoreClient.LoadCustomFeeds(baseDir))
                {
                    string f = feed;
                    // Removing a feed rewrites the stored list and then reloads, which redraws
                    // these chips and fetches the catalogue again without that feed.
                    feedsPanel.Children.Add(DialogButton("✕  " + f, () => { HomebrewStoreClient.RemoveCustomFeed(baseDir, f); reload(); }));
                }
            };
            // Redraws the feed chips and shows a loading line. When the catalogue arrives, it is
            // swapped in on the UI thread, its count is shown, and the list is redrawn with
            // whatever search text is current.
            reload = () =>
            {
                rebuildFeeds();
                status.Text = StoreL("Kataloq yüklənir…", "Loading catalogue…", "Katalog yükleniyor…", "Загрузка каталога…", "Cargando catálogo…");
                HomebrewStoreClient.LoadCatalogAsync(baseDir, items => Dispatcher.BeginInvoke(new Action(() =>
                {
                    catalog = items;
                    status.Text = items.Count + StoreL(" oyun", " games", " oyun", " игр", " juegos");
                    rebuildList();
                })));
            };
            // Blank input is ignored. The address is probed first, with the button disabled so it
            // cannot be sent twice. The probe's message is shown whatever the result, and only a
            // successful probe stores the feed, clears the box and reloads.
            btnAdd.Click += (s, e) =>
            {
                string url = tbFeed.Text;
                if (string.IsNullOrWhiteSpace(url)) return;
                btnAdd.IsEnabled = false;
                status.Text = StoreL("Mənbə yoxlanılır…", "Checking source…", "Kaynak kontrol ediliyor…", "Проверка источника…", "Comprobando fuente…");
                HomebrewStoreClient.ProbeCustomSourceAsync(url, (ok, count, msg) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnAdd.IsEnabled = true;
                    status.Text = msg;
                    if (!ok) return;
                    HomebrewStoreClient.AddCustomFeed(baseDir, url);
                    tbFeed.Text = "";
                    reload();
                })));
            };
            // Search only refilters the loaded catalogue; it sends no request.
            tbSearch.TextChanged += (s, e) => rebuildList();
            // The first load starts before ShowDialog blocks. Its callback still runs because the
            // modal loop keeps the dispatcher pumping.
            reload();
            dlg.ShowDialog();
        }

        // ==========================
        // THEME MARKETPLACE
        // ==========================

        /// <summary>
        /// Built-in and community (.pbtheme in saves\themes) themes from ThemeMarketplaceEngine,
        /// applied and saved through ApplyPlayBoxThemeDef.
        /// </summary>
        private void OpenThemeMarketplaceDialog()
        {
            DockPanel body;
            Window dlg = CreateCompactDialog(StoreL("Tema Marketi", "Theme Marketplace", "Tema Pazarı", "Магазин тем", "Tienda de Temas"), 780, 640, out body);
            string themesDir = Path.Combine(baseDir, "saves", "themes");
            StackPanel listSp = new StackPanel();
            // Declared as null first for the same reason as reload in the store dialog: the
            // default-theme button's lambda refers to rebuild before it is assigned.
            Action rebuild = null;
            WrapPanel actions = new WrapPanel();
            // Null applies the default theme, and rebuild then clears the active tick from every
            // row.
            actions.Children.Add(DialogButton(StoreL("Standart Tema", "Default Theme", "Varsayılan Tema", "Стандартная тема", "Tema Predeterminado"), () => { ApplyPlayBoxThemeDef(null); rebuild(); }));
            actions.Children.Add(DialogButton(StoreL("Tema Qovluğu (.pbtheme)", "Themes Folder (.pbtheme)", "Tema Klasörü (.pbtheme)", "Папка тем (.pbtheme)", "Carpeta de Temas (.pbtheme)"), () =>
            {
                // Creates the folder when it is missing so Explorer has something to open. The
                // path is quoted so spaces in it survive, and any failure is ignored.
                try { Directory.CreateDirectory(themesDir); Process.Start("explorer.exe", "\"" + themesDir + "\""); } catch { }
            }));
            DockTop(body, actions);
            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listSp });

            // Turns a colour string into a swatch brush. A value that ColorConverter cannot parse
            // throws and gives a transparent swatch instead. Both "#FF0070D1" and named colours
            // such as "Red" parse.
            Func<string, Brush> swatch = hex =>
            {
                try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
                catch { return Brushes.Transparent; }
            };
            rebuild = () =>
            {
                listSp.Children.Clear();
                // Built-in themes come first, then community themes, which are read from disk
                // again on every rebuild. A file dropped into the themes folder therefore shows up
                // after the next apply.
                List<PlayBoxThemeDef> themes = ThemeMarketplaceEngine.GetBuiltInThemes();
                themes.AddRange(ThemeMarketplaceEngine.LoadCommunityThemes(baseDir));
                foreach (PlayBoxThemeDef theme in themes)
                {
                    PlayBoxThemeDef t = theme;
                    // A row is active when its Id equals the current theme's Id, ignoring case.
                    // The active row's button shows a tick and is disabled.
                    bool active = activeCustomTheme != null && string.Equals(activeCustomTheme.Id, t.Id, StringComparison.OrdinalIgnoreCase);
                    DockPanel row = new DockPanel();
                    StackPanel sw = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                    // Four swatches in a fixed order: shell, surface, alternate surface, accent.
                    foreach (string hex in new string[] { t.ShellHex, t.SurfaceHex, t.SurfaceAltHex, t.AccentHex })
                        sw.Children.Add(new Border { Width = 18, Height = 36, Background = swatch(hex), BorderBrush = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), BorderThickness = new Thickness(1) });
                    DockPanel.SetDock(sw, Dock.Left);
                    row.Children.Add(sw);
                    Button btn = new Button { Content = active ? "✓" : StoreL("Tətbiq Et", "Apply", "Uygula", "Применить", "Aplicar"), Width = 110, Height = 32, IsEnabled = !active, VerticalAlignment = VerticalAlignment.Center };
                    // Applies the theme, then rebuilds so the tick moves to this row.
                    btn.Click += (s, e) => { ApplyPlayBoxThemeDef(t); rebuild(); };
                    DockPanel.SetDock(btn, Dock.Right);
                    row.Children.Add(btn);
                    StackPanel info = new StackPanel();
                    info.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = t.Name + (t.IsCommunity ? "  •  Community" : ""), FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                    info.Children.Add(new TextBlock { Text = t.Author + (string.IsNullOrEmpty(t.Description) ? "" : "  —  " + t.Description), FontSize = 12, Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap });
                    row.Children.Add(info);
                    listSp.Children.Add(DialogCard(row));
                }
            };
            rebuild();
            dlg.ShowDialog();
        }

        // ==========================
        // CONTROLLER STUDIO
        // ==========================

        /// <summary>
        /// Edits the controller profile of one scope: this game, its console or GLOBAL, the keys
        /// ResolveProfile looks up at launch in that order.
        /// </summary>
        private void OpenControllerStudioDialog(GameEntry game)
        {
            // Scopes run from most specific to least: the game, its console, then GLOBAL, with
            // keys in the same form that controllerProfiles uses. With no game, only GLOBAL is
            // listed, and a blank console tag drops the console scope. The tag is upper-cased with
            // the invariant culture, so the tags "ab" and "AB" share the key "CON:AB".
            List<KeyValuePair<string, string>> scopes = new List<KeyValuePair<string, string>>();
            if (game != null)
            {
                scopes.Add(new KeyValuePair<string, string>("GAME:" + LibraryHelper.GetGameStatKey(game.FilePath), StoreL("Bu oyun: ", "This game: ", "Bu oyun: ", "Эта игра: ", "Este juego: ") + game.Title));
                if (!string.IsNullOrWhiteSpace(game.ConsoleTag))
                    scopes.Add(new KeyValuePair<string, string>("CON:" + game.ConsoleTag.ToUpperInvariant(), StoreL("Konsol: ", "Console: ", "Konsol: ", "Консоль: ", "Consola: ") + game.ConsoleTag));
            }
            scopes.Add(new KeyValuePair<string, string>("GLOBAL", StoreL("Qlobal (bütün oyunlar)", "Global (all games)", "Global (tüm oyunlar)", "Глобально (все игры)", "Global (todos)")));

            DockPanel body;
            Window dlg = CreateCompactDialog("Controller Studio", 560, 520, out body);
            StackPanel sp = new StackPanel();
            ComboBox cbScope = new ComboBox { Margin = new Thickness(0, 0, 0, 6) };
            foreach (KeyValuePair<string, string> sc in scopes) cbScope.Items.Add(sc.Value);
            TextBlock lblState = DialogText("", 11.5, Brushes.Gray);
            sp.Children.Add(cbScope);
            sp.Children.Add(lblState);
            sp.Children.Add(DialogText(StoreL("Cihaz profili", "Device preset", "Cihaz profili", "Профиль устройства", "Perfil de dispositivo"), 12, Brushes.LightGray));
            ComboBox cbPreset = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(cbPreset);
            CheckBox chkSwap = new CheckBox { Content = StoreL("A/B düymələrini dəyiş", "Swap A/B buttons", "A/B tuşlarını değiştir", "Поменять A/B", "Intercambiar A/B"), Margin = new Thickness(0, 0, 0, 8) };
            CheckBox chkRumble = new CheckBox { Content = StoreL("Vibrasiya", "Rumble", "Titreşim", "Вибрация", "Vibración"), Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(chkSwap);
            sp.Children.Add(chkRumble);
            TextBlock lblDz = DialogText("", 12, Brushes.LightGray);
            // Whole percents from 5 to 35. The slider coerces values outside that range, so a
            // stored deadzone of 50 shows as 35 and is written back as 35 on Save.
            Slider slDz = new Slider { Minimum = 5, Maximum = 35, SmallChange = 1, LargeChange = 5, TickFrequency = 1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 0, 0, 14) };
            slDz.ValueChanged += (s, e) => lblDz.Text = "Deadzone: " + (int)slDz.Value + "%";
            sp.Children.Add(lblDz);
            sp.Children.Add(slDz);

            // SelectedIndex is -1 when nothing is selected; Math.Max maps that to the first scope
            // instead of indexing out of range.
            Func<string> scopeKey = () => scopes[Math.Max(0, cbScope.SelectedIndex)].Key;
            // Fills every control from the saved profile for the current scope, or from a new
            // ControllerProfileDef's defaults when that scope has none. The preset list is rebuilt
            // each time, so an extra entry kept for an unknown preset belongs only to the scope
            // that stored it.
            Action load = () =>
            {
                ControllerProfileDef d;
                bool saved = controllerProfiles.TryGetValue(scopeKey(), out d);
                if (!saved) d = new ControllerProfileDef();
                cbPreset.Items.Clear();
                foreach (string p in ControllerStudioEngine.GetPresetNames()) cbPreset.Items.Add(p);
                // A stored preset the list does not know is kept as an extra entry.
                if (!cbPreset.Items.Contains(d.DevicePreset)) cbPreset.Items.Add(d.DevicePreset);
                cbPreset.SelectedItem = d.DevicePreset;
                chkSwap.IsChecked = d.SwapAB;
                chkRumble.IsChecked = d.Rumble;
                slDz.Value = d.DeadzonePercent;
                lblDz.Text = "Deadzone: " + d.DeadzonePercent + "%";
                lblState.Text = saved ? StoreL("Saxlanmış profil", "Saved profile", "Kayıtlı profil", "Сохранённый профиль", "Perfil guardado") : StoreL("Profil yoxdur: ümumi profil işləyir", "No profile: the broader one applies", "Profil yok: genel profil geçerli", "Нет профиля: действует общий", "Sin perfil: se usa el general");
            };
            // The handler is attached before SelectedIndex is set, so setting it to 0 runs the
            // first load. In the other order, the controls would stay empty until the user picked
            // a scope.
            cbScope.SelectionChanged += (s, e) => load();
            cbScope.SelectedIndex = 0;

            WrapPanel actions = new WrapPanel();
            actions.Children.Add(DialogButton(StoreL("Yadda Saxla", "Save", "Kaydet", "Сохранить", "Guardar"), () =>
            {
                string key = scopeKey();
                // Saving replaces any profile for the scope with a fresh one. An unselected preset
                // becomes "Auto (Detected)", and a checkbox's null state counts as off through the
                // == true test. The whole dictionary is then written, and the form reloads so the
                // status line shows the saved profile.
                controllerProfiles[key] = new ControllerProfileDef { ScopeKey = key, DevicePreset = cbPreset.SelectedItem as string ?? "Auto (Detected)", SwapAB = chkSwap.IsChecked == true, Rumble = chkRumble.IsChecked == true, DeadzonePercent = (int)slDz.Value };
                ControllerStudioEngine.SaveProfiles(baseDir, controllerProfiles);
                load();
                ShowPs5Toast("Controller Studio", scopes[Math.Max(0, cbScope.SelectedIndex)].Value, true);
            }));
            actions.Children.Add(DialogButton(StoreL("Profili Sil", "Remove Profile", "Profili Sil", "Удалить профиль", "Quitar Perfil"), () =>
            {
                // Nothing is written when the scope had no profile of its own.
                if (!controllerProfiles.Remove(scopeKey())) return;
                ControllerStudioEngine.SaveProfiles(baseDir, controllerProfiles);
                load();
            }));
            sp.Children.Add(actions);
            body.Children.Add(sp);
            dlg.ShowDialog();
        }

        // ==========================
        // DOWNLOADS IMPORTER (import button)
        // ==========================

        /// <summary>
        /// Lists game files and archives in Downloads, newest first, and imports the ticked ones
        /// through LibraryHelper.ImportGameOrArchive: copied or moved into roms\ (archives
        /// extracted there) or linked where they are. The work runs on the pool; the library is
        /// rescanned when it ends.
        /// </summary>
        private void OpenDownloadsImporterDialog()
        {
            // The Downloads folder is looked up once, when the dialog opens.
            string folder = LibraryHelper.GetDownloadsFolder();
            DockPanel body;
            Window dlg = CreateCompactDialog(StoreL("Downloads & Arxiv İdxalçısı", "Downloads & Archive Importer", "İndirilenler & Arşiv İçe Aktarıcı", "Импорт из Загрузок и архивов", "Importador de Descargas y Archivos"), 820, 640, out body);
            // Pairs each checkbox with its candidate so ticked rows map back to files; rescan
            // rebuilds both.
            List<KeyValuePair<CheckBox, LibraryHelper.ImportCandidate>> rows = new List<KeyValuePair<CheckBox, LibraryHelper.ImportCandidate>>();
            StackPanel listSp = new StackPanel();

            StackPanel top = new StackPanel();
            top.Children.Add(DialogText(folder, 12.5, Brushes.White));
            ComboBox cbMode = new ComboBox { Margin = new Thickness(0, 4, 0, 8), Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
            cbMode.Items.Add(StoreL("Kitabxanaya kopyala (roms)", "Copy into library (roms)", "Kütüphaneye kopyala (roms)", "Копировать в библиотеку (roms)", "Copiar a la biblioteca (roms)"));
            cbMode.Items.Add(StoreL("Kitabxanaya köçür (roms)", "Move into library (roms)", "Kütüphaneye taşı (roms)", "Переместить в библиотеку (roms)", "Mover a la biblioteca (roms)"));
            cbMode.Items.Add(StoreL("Yerində bağla (kopyasız)", "Link in place (no copy)", "Yerinde bağla (kopyasız)", "Связать на месте (без копии)", "Vincular en su sitio (sin copia)"));
            // Mode index 0 copies, 1 moves and 2 links; the import handler turns the index into
            // the move and link flags.
            cbMode.SelectedIndex = 0;
            top.Children.Add(cbMode);
            TextBlock status = DialogText("", 12, Brushes.LightGray);

            // Clears and refills the list from a fresh scan of the folder, then reports how many
            // files it found.
            Action rescan = () =>
            {
                rows.Clear();
                listSp.Children.Clear();
                foreach (LibraryHelper.ImportCandidate c in LibraryHelper.ScanImportCandidates(folder))
                {
                    // The size is shown in mebibytes to one decimal, as bytes divided by 1048576:
                    // 3670016 bytes shows as 3.5 MB. The modified time is converted from UTC to
                    // local time for display.
                    CheckBox cb = new CheckBox
                    {
                        Content = c.FileName + "   •   " + (c.SizeBytes / 1048576.0).ToString("0.0") + " MB   •   " + c.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + (c.IsArchive ? "   •   " + StoreL("arxiv", "archive", "arşiv", "архив", "archivo") : ""),
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    rows.Add(new KeyValuePair<CheckBox, LibraryHelper.ImportCandidate>(cb, c));
                    listSp.Children.Add(cb);
                }
                status.Text = rows.Count + StoreL(" fayl tapıldı", " files found", " dosya bulundu", " файлов найдено", " archivos encontrados");
            };

            Button btnImport = new Button { Content = StoreL("Seçilənləri İdxal Et", "Import Selected", "Seçilenleri İçe Aktar", "Импортировать выбранные", "Importar seleccionados"), Height = 32, Margin = new Thickness(0, 0, 8, 8), FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Left };
            top.Children.Add(btnImport);
            top.Children.Add(status);
            DockTop(body, DialogCard(top));
            body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = listSp });

            btnImport.Click += (s, e) =>
            {
                // The ticked boxes are read here on the UI thread, because WPF controls cannot be
                // read from the pool thread. The resulting list is a snapshot that the worker uses
                // unchanged.
                List<LibraryHelper.ImportCandidate> picks = new List<LibraryHelper.ImportCandidate>();
                foreach (KeyValuePair<CheckBox, LibraryHelper.ImportCandidate> r in rows) if (r.Key.IsChecked == true) picks.Add(r.Value);
                // If nothing is ticked, the click does nothing.
                if (picks.Count == 0) return;
                // Copy mode leaves both flags false.
                bool move = cbMode.SelectedIndex == 1, link = cbMode.SelectedIndex == 2;
                // The button stays disabled until the batch ends, so a second batch cannot start
                // over the first.
                btnImport.IsEnabled = false;
                // Imports run one after another on a pool thread. A failed file does not stop the
                // batch: its name and error are appended to errors, and done counts only
                // successes.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    int done = 0;
                    string lastTarget = "", errors = "";
                    foreach (LibraryHelper.ImportCandidate c in picks)
                    {
                        string target, err;
                        bool ok = LibraryHelper.ImportGameOrArchive(baseDir, c.SourcePath, move, link,
                            (pct, msg) => Dispatcher.BeginInvoke(new Action(() => status.Text = c.FileName + ": " + msg + " (" + pct + "%)")),
                            out target, out err);
                        // lastTarget keeps the path of the last successful import, which is the
                        // file selected after the refresh.
                        if (ok) { done++; lastTarget = target; }
                        else errors += "\n" + c.FileName + ": " + err;
                    }
                    // Back on the UI thread, the button is re-enabled and, if anything imported,
                    // the library refreshes to select lastTarget. The toast shows successes over
                    // the total, such as 2 / 3, and counts as a success only when no file failed.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        btnImport.IsEnabled = true;
                        if (done > 0) RefreshLibraryAndSelect(lastTarget);
                        ShowPs5Toast(StoreL("İdxal", "Import", "İçe Aktar", "Импорт", "Importar"), done + " / " + picks.Count, errors.Length == 0);
                        // Only while the dialog is still open is the list rescanned, so moved
                        // files drop out of it. The errors are appended after the rescan because
                        // the rescan overwrites the status line.
                        if (dlg.IsVisible) { rescan(); status.Text += errors; }
                    }));
                });
            };
            // The list is filled before ShowDialog blocks.
            rescan();
            dlg.ShowDialog();
        }
    }
}
