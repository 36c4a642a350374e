/*
 * Builds the window's pop-up menus and keeps two small settings, and it also finds cover images
 * and raw titles for games. Every menu starts from CreateOledContextMenu, which returns a
 * ContextMenu themed for the current dark or light mode. Callers then add MenuItems whose Click
 * handlers capture a parameter or loop value and call other window methods or static managers,
 * usually reporting back through ShowPs5Toast. The sort mode and the HD launch mode are each
 * stored as one word in a text file under baseDir/saves, read by the Load methods and written by
 * the Save methods. LoadOrGenerateRealCover makes sure a thumbnail file exists on disk, from
 * package data, a companion image or a frame captured from a ROM, and then loads that file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;

namespace LorvaRen
{
    public partial class NexusWindow
    {
        /// <summary>
        /// Adds one UI-language entry, which is checked and bold when it matches Loc.Current.
        /// Clicking it saves the choice under baseDir and relabels the UI. If a display name is
        /// set, it also prewarms the voice greeting cache, using Loc.Current as it stands after the
        /// save and refresh.
        /// </summary>
        private void AddLangMenuItem(ContextMenu menu, AppLang lang, string label)
        {
            MenuItem item = new MenuItem();
            item.Header = label;
            item.FontFamily = FontDisplay;
            item.FontSize = 13.5;
            // Weight and check mark come from the same comparison, so only the active language is
            // marked, and it is marked both ways.
            item.FontWeight = (Loc.Current == lang) ? FontWeights.Bold : FontWeights.Normal;
            item.IsChecked = (Loc.Current == lang);
            item.Click += delegate(object s, RoutedEventArgs e) {
                Loc.SaveLanguage(baseDir, lang);
                ApplyLanguageToUI();
                if (!string.IsNullOrWhiteSpace(userDisplayName)) ConsoleSfx.PrewarmVoiceGreetingCache(baseDir, userDisplayName, Loc.Current);
            };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Reads hd_launch_mode.cfg. Trimmed text equal to "NATIVE" in any case sets
        /// hdNativeWindowMode to true, and any other content sets it to false. A missing file or a
        /// read error leaves the field unchanged.
        /// </summary>
        private void LoadHdLaunchMode()
        {
            try
            {
                string cfgPath = Path.Combine(baseDir, "saves", "hd_launch_mode.cfg");
                if (File.Exists(cfgPath))
                    hdNativeWindowMode = File.ReadAllText(cfgPath).Trim().Equals("NATIVE", StringComparison.OrdinalIgnoreCase);
            }
            catch {}
        }

        /// <summary>
        /// The saves directory is created first because File.WriteAllText does not create missing
        /// folders. Only "NATIVE" or "DOCKED" is ever written, which LoadHdLaunchMode reads back.
        /// </summary>
        private void SaveHdLaunchMode()
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                File.WriteAllText(Path.Combine(baseDir, "saves", "hd_launch_mode.cfg"), hdNativeWindowMode ? "NATIVE" : "DOCKED");
            }
            catch {}
        }

        /// <summary>
        /// The text is trimmed and upper-cased before the check, so " playtime" loads as
        /// "PLAYTIME". A value outside the four known codes, a missing file or a read error keeps
        /// the current librarySortMode.
        /// </summary>
        private void LoadLibrarySortMode()
        {
            try
            {
                string cfgPath = Path.Combine(baseDir, "saves", "library_sort.cfg");
                if (File.Exists(cfgPath))
                {
                    string m = File.ReadAllText(cfgPath).Trim().ToUpperInvariant();
                    if (m == "RECENT" || m == "PLAYTIME" || m == "AZ" || m == "CONSOLE") librarySortMode = m;
                }
            }
            catch {}
        }

        private void SaveLibrarySortMode()
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                File.WriteAllText(Path.Combine(baseDir, "saves", "library_sort.cfg"), librarySortMode);
            }
            catch {}
        }

        /// <summary>
        /// Maps the sort mode to the button caption. Any mode other than PLAYTIME, AZ or CONSOLE,
        /// RECENT included, gets the "Recent" caption. The AZ caption is the same in every
        /// language.
        /// </summary>
        private string GetSortButtonLabel()
        {
            if (librarySortMode == "PLAYTIME") return Loc.L("Ən Çox ▾", "Most Played ▾", "En Çok ▾", "По времени ▾", "Más Jugado ▾");
            if (librarySortMode == "AZ") return "A–Z ▾";
            if (librarySortMode == "CONSOLE") return Loc.L("Konsol ▾", "Console ▾", "Konsol ▾", "Консоль ▾", "Consola ▾");
            return Loc.L("Son Oynanan ▾", "Recent ▾", "Son Oynanan ▾", "Недавние ▾", "Recientes ▾");
        }

        /// <summary>
        /// The menu is rebuilt on each click, so its check marks always reflect the current
        /// librarySortMode.
        /// </summary>
        private void OnLibrarySortMenuClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = CreateOledContextMenu();
            // Each call captures its own code, so each item sets its own mode. A click updates the
            // field, saves it to disk, refreshes the sort button's caption if the button exists,
            // and then rebuilds the shelf with the new order.
            Action<string, string> addSortItem = delegate(string code, string label) {
                MenuItem item = new MenuItem();
                item.Header = label;
                item.FontFamily = FontDisplay;
                item.FontSize = 13.0;
                item.IsChecked = (librarySortMode == code);
                item.Click += delegate(object s, RoutedEventArgs ev) {
                    librarySortMode = code;
                    SaveLibrarySortMode();
                    if (btnHomeSort != null) UpdateToolBtnLabel(btnHomeSort, "\uE8CB", GetSortButtonLabel());
                    RebuildGameShelf();
                };
                menu.Items.Add(item);
            };
            addSortItem("RECENT", Loc.L("Son Oynanan & Sevimlilər", "Recently Played & Favorites", "Son Oynanan & Favoriler", "Недавние и избранное", "Recientes y Favoritos"));
            addSortItem("PLAYTIME", Loc.L("Ən Çox Oynanan", "Most Played", "En Çok Oynanan", "Больше всего времени", "Más Jugados"));
            addSortItem("AZ", Loc.L("Əlifba Sırası (A–Z)", "Alphabetical (A–Z)", "Alfabetik (A–Z)", "По алфавиту (A–Z)", "Alfabético (A–Z)"));
            addSortItem("CONSOLE", Loc.L("Konsola Görə", "By Console", "Konsola Göre", "По консоли", "Por Consola"));

            // Anchored under the sort button. VerticalOffset from CreateOledContextMenu adds a
            // small gap below it.
            menu.PlacementTarget = btnHomeSort;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Shows the five UI languages, then a separator, a console-language submenu and two tool
        /// dialogs, all anchored below the language button.
        /// </summary>
        private void OnLanguageMenuClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = CreateOledContextMenu();

            AddLangMenuItem(menu, AppLang.AZ, "AZ  —  Azərbaycan");
            AddLangMenuItem(menu, AppLang.TR, "TR  —  Türkçe");
            AddLangMenuItem(menu, AppLang.EN, "EN  —  English");
            AddLangMenuItem(menu, AppLang.RU, "RU  —  Русский");
            AddLangMenuItem(menu, AppLang.ES, "ES  —  Español");

            menu.Items.Add(new Separator());

            MenuItem cfgItem = new MenuItem();
            cfgItem.Header = Loc.L("Konsol & Oyun Dili (Dublaj / Altyazı)", "Console & Game Language (Dub / Sub)", "Konsol & Oyun Dili (Dublaj / Altyazı)", "Язык консоли и озвучки", "Idioma de Consola y Doblaje");
            cfgItem.FontFamily = FontDisplay;
            cfgItem.FontSize = 13.5;
            cfgItem.FontWeight = FontWeights.SemiBold;

            // The active console language code is read once, when the menu opens. Only the option
            // whose OrbisId equals it is checked.
            int activeCode = ConsoleLanguageManager.GetOrbisLanguageCode(baseDir);
            for (int idx = 0; idx < ConsoleLanguageManager.Options.Length; idx++)
            {
                // opt is declared inside the loop body, so each click handler keeps its own option
                // and not the shared index.
                ConsoleLanguageManager.LangOption opt = ConsoleLanguageManager.Options[idx];
                MenuItem langSub = new MenuItem();
                langSub.Header = opt.DisplayName;
                langSub.FontFamily = FontDisplay;
                langSub.FontSize = 13.0;
                langSub.IsChecked = (activeCode == opt.OrbisId);
                langSub.Click += delegate(object s, RoutedEventArgs ev) {
                    string note;
                    // The note returned here becomes the toast text, unless the warning case below
                    // applies.
                    ConsoleLanguageManager.SetAndApplyLanguage(baseDir, opt.OrbisId, out note);
                    string gameDir = Path.Combine(baseDir, "roms", "Infamous The Second Son CUSA00223", "CUSA00223");
                    // When the chosen OrbisId is 19, a fixed game folder under baseDir/roms
                    // exists, and HasCompleteTurkishPack returns false for it, a fixed warning
                    // toast replaces the usual note.
                    if (opt.OrbisId == 19 && Directory.Exists(gameDir) && !ConsoleLanguageManager.HasCompleteTurkishPack(gameDir))
                        ShowPs5Toast("Türkçe Dublaj Xəbərdarlığı", "Səs PSARC-ları hazırdır, lakin lang_turkish_text/audio.xpps (.PKG yarımçıqdır) tamamlanana qədər oyun qoruma rejimində açılacaq.", true);
                    else ShowPs5Toast("Konsol Dili Yeniləndi", note, true);
                };
                // Options become children of cfgItem, so they open in the side popup defined in
                // the MenuItem template.
                cfgItem.Items.Add(langSub);
            }
            menu.Items.Add(cfgItem);

            MenuItem smartPkgItem = new MenuItem();
            smartPkgItem.Header = Loc.L("PS4 .PKG Dil / Update Çıxarıcı...", "Smart PS4 .PKG Language / Patch Extractor...", "PS4 .PKG Dil / Güncelleme Çıkarıcı...", "Извлечь язык / патч из PS4 .PKG...", "Extractor de Idioma / Parche .PKG...");
            smartPkgItem.FontFamily = FontDisplay;
            smartPkgItem.FontSize = 13.5;
            smartPkgItem.Click += delegate(object s, RoutedEventArgs ev) {
                // Passes the selected game's file only when that game is tagged PS4. Otherwise
                // null is passed, so the dialog opens with no package chosen.
                string selectedPkg = (selectedGame != null && selectedGame.ConsoleTag == "PS4") ? selectedGame.FilePath : null;
                SmartPkgExtractor.OpenSmartPkgDialog(this, baseDir, selectedPkg, delegate(string t, string m) { ShowPs5Toast(t, m, true); });
            };
            menu.Items.Add(smartPkgItem);

            MenuItem optItem = new MenuItem();
            optItem.Header = Loc.L("PC & Disk Doktoru (Optimizer & RAM Boost)...", "PC & Storage Doctor (Optimizer & RAM Boost)...", "PC & Disk Doktoru (Hızlandırıcı)...", "Оптимизация ПК и диска...", "Optimizador de PC y Disco...");
            optItem.FontFamily = FontDisplay;
            optItem.FontSize = 13.5;
            optItem.Click += delegate(object s, RoutedEventArgs ev) {
                // The dialog reports results through the callback, which shows each title and
                // message as a toast.
                SystemOptimizer.OpenOptimizerDialog(this, baseDir, delegate(string t, string m) { ShowPs5Toast(t, m, true); });
            };
            menu.Items.Add(optItem);

            menu.PlacementTarget = btnHomeLang;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds the card menu at the mouse pointer, and does nothing for a null game. Every
        /// handler captures game. Routines that act on the selected game are preceded by
        /// HighlightGameInMenu(game), so they target this card even if the selection has moved
        /// since the menu opened.
        /// </summary>
        private void ShowGameCardContextMenu(GameEntry game, UIElement anchor)
        {
            if (game == null) return;

            ContextMenu ctx = CreateOledContextMenu();

            MenuItem mnuLaunch = new MenuItem();
            mnuLaunch.Header = Loc.T("Btn_Play");
            mnuLaunch.FontFamily = FontDisplay;
            mnuLaunch.FontWeight = FontWeights.Bold;
            mnuLaunch.FontSize = 13.0;
            // Highlighting must come before launching, because LaunchOrResumeSelectedGame works on
            // the selected game.
            mnuLaunch.Click += delegate(object s, RoutedEventArgs e) { HighlightGameInMenu(game); LaunchOrResumeSelectedGame(); };
            ctx.Items.Add(mnuLaunch);

            ctx.Items.Add(new Separator());

            MenuItem mnuChangeBox = new MenuItem();
            mnuChangeBox.Header = Loc.L("Xüsusi Qapaq Şəkli Seç (.png/.jpg)...", "Set Custom Boxart (.png/.jpg)...", "Özel Kapak Görseli Seç (.png/.jpg)...", "Выбрать свою обложку (.png/.jpg)...", "Elegir Carátula Personalizada...");
            mnuChangeBox.FontFamily = FontDisplay;
            mnuChangeBox.FontSize = 13.0;
            mnuChangeBox.Click += delegate(object s, RoutedEventArgs e) { SetCustomBoxartForGame(game); };
            ctx.Items.Add(mnuChangeBox);

            MenuItem mnuRescrape = new MenuItem();
            mnuRescrape.Header = Loc.L("Qapağı Yenidən Axtar (Online)", "Re-scrape Boxart Online", "Kapağı Tekrar Ara (Online)", "Обновить обложку онлайн", "Buscar Carátula Online");
            mnuRescrape.FontFamily = FontDisplay;
            mnuRescrape.FontSize = 13.0;
            mnuRescrape.Click += delegate(object s, RoutedEventArgs e) { RescrapeBoxartForGame(game); };
            ctx.Items.Add(mnuRescrape);

            ctx.Items.Add(new Separator());

            MenuItem mnuFav = new MenuItem();
            // The header and the check mark both follow IsFavorite as it was when the menu was
            // built. ToggleSelectedGameFavorite flips it after the highlight.
            mnuFav.Header = game.IsFavorite ? Loc.T("Btn_FavOn") : Loc.T("Btn_FavAdd");
            mnuFav.FontFamily = FontDisplay;
            mnuFav.FontSize = 13.0;
            mnuFav.IsChecked = game.IsFavorite;
            mnuFav.Click += delegate(object s, RoutedEventArgs e) { HighlightGameInMenu(game); ToggleSelectedGameFavorite(); };
            ctx.Items.Add(mnuFav);

            MenuItem mnuMuseum = new MenuItem();
            mnuMuseum.Header = Loc.L("Şəxsi Oyun Muzeyi (Reytinq / Status)...", "Personal Gaming Museum (Rate / Status)...", "Kişisel Oyun Müzesi (Puan / Durum)...", "Личный музей игр (Оценка / Статус)...", "Museo Personal (Nota / Estado)...");
            mnuMuseum.FontFamily = FontDisplay;
            mnuMuseum.FontSize = 13.0;
            mnuMuseum.Click += delegate(object s, RoutedEventArgs e) { OpenGameMuseumEditorDialog(game); };
            ctx.Items.Add(mnuMuseum);

            MenuItem mnuControllerStudio = new MenuItem();
            mnuControllerStudio.Header = Loc.L("Controller Studio (Pult Profili)...", "Controller Studio (Pad Profile)...", "Kontrolcü Stüdyosu...", "Настройка геймпада...", "Controller Studio...");
            mnuControllerStudio.FontFamily = FontDisplay;
            mnuControllerStudio.FontSize = 13.0;
            mnuControllerStudio.Click += delegate(object s, RoutedEventArgs e) { OpenControllerStudioDialog(game); };
            ctx.Items.Add(mnuControllerStudio);

            // A null tag becomes empty and the tag is upper-cased, so "ps4" and "PS4" match alike.
            string cTag = (game.ConsoleTag ?? "").ToUpperInvariant();
            // These seven tags get HD tweaks and save history. Within them, only PS4 also gets PKG
            // extraction.
            if (cTag == "PS4" || cTag == "PS3" || cTag == "PS2" || cTag == "PSP" || cTag == "SWITCH" || cTag == "X360" || cTag == "WIIU")
            {
                MenuItem hdTweaksItem = new MenuItem();
                hdTweaksItem.Header = Loc.L("HD Oyun Tənzimləmələri (Çözünürlük / FPS / Dil)...", "HD Game Tweaks (Resolution / FPS / Language)...", "HD Oyun Ayarları (Çözünürlük / FPS / Dil)...", "Настройки HD-игры (Разрешение / FPS / Язык)...", "Ajustes HD (Resolución / FPS / Idioma)...");
                hdTweaksItem.FontFamily = FontDisplay;
                hdTweaksItem.FontSize = 13.0;
                hdTweaksItem.Click += delegate(object s, RoutedEventArgs e) {
                    // The callback runs after the tweaks are saved and shows a toast titled with
                    // the game's name.
                    HdGameTweaksManager.OpenTweaksDialog(this, baseDir, game, delegate() {
                        ShowPs5Toast(game.Title, Loc.L("HD oyun tənzimləmələri yadda saxlanıldı", "HD game tweaks saved", "HD oyun ayarları kaydedildi", "Настройки сохранены", "Ajustes guardados"), true);
                    });
                };
                ctx.Items.Add(hdTweaksItem);

                MenuItem saveHistItem = new MenuItem();
                saveHistItem.Header = Loc.L("Save Tarixçəsi & Bərpa (Son 5 Nüsxə)...", "Save History & Rollback (Last 5)...", "Kayıt Geçmişi & Geri Yükleme (Son 5)...", "История сохранений (Последние 5)...", "Historial de Guardado (Últimos 5)...");
                saveHistItem.FontFamily = FontDisplay;
                saveHistItem.FontSize = 13.0;
                saveHistItem.Click += delegate(object s, RoutedEventArgs e) { SaveRollbackManager.OpenRollbackDialog(this, baseDir, game, delegate(string t, string m) { ShowPs5Toast(t, m, true); }); };
                ctx.Items.Add(saveHistItem);

                if (cTag == "PS4")
                {
                    MenuItem extractPkgItem = new MenuItem();
                    extractPkgItem.Header = Loc.L("PKG-dən Dil Paketi / Update Əlavə Et...", "Extract Language Pack / Patch from .PKG...", "PKG'den Dil Paketi / Güncelleme Ekle...", "Добавить язык / патч из .PKG...", "Añadir Idioma / Parche desde .PKG...");
                    extractPkgItem.FontFamily = FontDisplay;
                    extractPkgItem.FontSize = 13.0;
                    extractPkgItem.Click += delegate(object s, RoutedEventArgs e) { SmartPkgExtractor.OpenSmartPkgDialog(this, baseDir, game.FilePath, delegate(string t, string m) { ShowPs5Toast(t, m, true); }); };
                    ctx.Items.Add(extractPkgItem);
                }
            }

            // Collection membership is keyed by LibraryHelper.GetGameStatKey of the file path, not
            // by the title. Both the check marks and the toggles below use this key.
            string colGameKey = LibraryHelper.GetGameStatKey(game.FilePath);
            MenuItem mnuCollections = new MenuItem();
            mnuCollections.Header = Loc.L("Kolleksiyaya Əlavə Et / Çıxar", "Add / Remove Collection", "Koleksiyona Ekle / Çıkar", "Добавить в коллекцию", "Añadir / Quitar Colección");
            mnuCollections.FontFamily = FontDisplay;
            mnuCollections.FontSize = 13.0;

            // Loops over a copy of the collection names taken when the menu opens. Each entry is
            // checked if its set already holds this game's key.
            foreach (string colName in new List<string>(userCollections.Keys))
            {
                // Each click handler uses its own collection name.
                string capCol = colName;
                bool hasIt = userCollections[capCol].Contains(colGameKey);
                MenuItem colItm = new MenuItem();
                colItm.Header = capCol;
                colItm.FontFamily = FontDisplay;
                colItm.FontSize = 12.5;
                colItm.IsChecked = hasIt;
                // Membership is tested again at click time rather than reusing hasIt, so the
                // toggle stays right even if the collection changed after the menu opened. The
                // change is saved, then the shelf is rebuilt, then a toast names the collection
                // and the game.
                colItm.Click += delegate(object s, RoutedEventArgs e) {
                    if (userCollections[capCol].Contains(colGameKey)) userCollections[capCol].Remove(colGameKey);
                    else userCollections[capCol].Add(colGameKey);
                    SaveCollections();
                    RebuildGameShelf();
                    ShowPs5Toast(capCol, game.Title, true);
                };
                mnuCollections.Items.Add(colItm);
            }

            mnuCollections.Items.Add(new Separator());
            MenuItem mnuNewCol = new MenuItem();
            mnuNewCol.Header = Loc.L("+ Yeni Kolleksiya Yarat...", "+ Create New Collection...", "+ Yeni Koleksiyon Oluştur...", "+ Создать коллекцию...", "+ Nueva Colección...");
            mnuNewCol.FontFamily = FontDisplay;
            mnuNewCol.FontSize = 12.5;
            // Creating a new collection is left to PromptNewCollectionForGame, which receives this
            // game.
            mnuNewCol.Click += delegate(object s, RoutedEventArgs e) { PromptNewCollectionForGame(game); };
            mnuCollections.Items.Add(mnuNewCol);
            ctx.Items.Add(mnuCollections);

            MenuItem mnuOpenDir = new MenuItem();
            mnuOpenDir.Header = Loc.L("Fayl Qovluğunu Aç", "Open File Location", "Dosya Konumunu Aç", "Открыть папку файла", "Abrir Ubicación");
            mnuOpenDir.FontFamily = FontDisplay;
            mnuOpenDir.FontSize = 13.0;
            // Opens Explorer with the file selected, but only when the file still exists. The path
            // is quoted so that spaces survive, and any failure to start the process is ignored.
            mnuOpenDir.Click += delegate(object s, RoutedEventArgs e) {
                try
                {
                    if (File.Exists(game.FilePath))
                        Process.Start("explorer.exe", "/select,\"" + game.FilePath + "\"");
                }
                catch {}
            };
            ctx.Items.Add(mnuOpenDir);

            MenuItem mnuCardBgm = new MenuItem();
            mnuCardBgm.Header = Loc.L("Kart Musiqisi Seç (MP3/WAV)...", "Set Card Music (MP3/WAV)...", "Kart Müziği Seç (MP3/WAV)...", "Задать музыку карточки...", "Elegir Música de Tarjeta...");
            mnuCardBgm.FontFamily = FontDisplay;
            mnuCardBgm.FontSize = 13.0;
            // Picking music is left to SetCustomCardBgmForGame, which receives this captured game.
            mnuCardBgm.Click += delegate(object s, RoutedEventArgs e) { SetCustomCardBgmForGame(game); };
            ctx.Items.Add(mnuCardBgm);

            ctx.Items.Add(new Separator());

            MenuItem mnuRemove = new MenuItem();
            mnuRemove.Header = Loc.T("Btn_Remove");
            mnuRemove.FontFamily = FontDisplay;
            mnuRemove.FontSize = 13.0;
            // As with Play, the game is highlighted first so that the remove routine acts on this
            // card.
            mnuRemove.Click += delegate(object s, RoutedEventArgs e) { HighlightGameInMenu(game); RemoveSelectedGameFromLibrary(); };
            ctx.Items.Add(mnuRemove);

            // Opens at the mouse point. The anchor only supplies the placement target.
            ctx.PlacementTarget = anchor;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ctx.IsOpen = true;
        }

        /// <summary>
        /// Returns a frozen bitmap of the game's thumbnail file, creating that file first when it
        /// can, or null. Steps run in order: PlayStation sources, an NDS blank-image check, a
        /// capture from the ROM, and finally loading whatever file now exists.
        /// </summary>
        private BitmapSource LoadOrGenerateRealCover(GameEntry g)
        {
            string thumbPath = GetThumbPath(g);

            // For PS4, PS3 and PSVITA games with no thumbnail yet, the cover embedded in a .pkg is
            // tried first. If no file results, a cover PNG found beside the game is copied over
            // the thumbnail path.
            if (!File.Exists(thumbPath) &&
                (g.ConsoleTag == "PS4" || g.ConsoleTag == "PS3" || g.ConsoleTag == "PSVITA"))
            {
                if (g.FilePath.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase))
                    LibraryHelper.TryExtractPkgEmbeddedCover(g.FilePath, thumbPath);
                if (!File.Exists(thumbPath))
                {
                    string psCoverPath = LibraryHelper.FindPlayStationCoverPng(g.FilePath);
                    if (!string.IsNullOrEmpty(psCoverPath) && File.Exists(psCoverPath))
                    {
                        try { File.Copy(psCoverPath, thumbPath, true); } catch {}
                    }
                }
            }

            try
            {
                // A fallback is needed when no thumbnail exists. For NDS, an existing thumbnail is
                // also decoded and tested with IsMostlyBlankFrame, and either a blank result or a
                // decode error forces a new capture.
                bool forceFallback = !File.Exists(thumbPath);
                if (!forceFallback && g.ConsoleTag == "NDS")
                {
                    try
                    {
                        BitmapImage probeImg = new BitmapImage();
                        probeImg.BeginInit();
                        probeImg.CacheOption = BitmapCacheOption.OnLoad;
                        probeImg.UriSource = new Uri(thumbPath, UriKind.Absolute);
                        probeImg.EndInit();
                        // The stride is PixelWidth*4 bytes, one int per pixel. For example, a
                        // 256-pixel-wide image has a stride of 1024, and the array holds
                        // 256*PixelHeight ints.
                        int chk = probeImg.PixelWidth * 4;
                        int[] chkPx = new int[probeImg.PixelWidth * probeImg.PixelHeight];
                        probeImg.CopyPixels(chkPx, chk, 0);
                        if (LibretroHost.IsMostlyBlankFrame(chkPx, chkPx.Length))
                        {
                            forceFallback = true;
                        }
                    }
                    catch { forceFallback = true; }
                }

                if (forceFallback)
                {
                    // A ROM frame is captured only when a host exists and no game is running in
                    // it, and only for the listed cartridge-era tags.
                    if (host != null && !host.IsGameRunning)
                    {
                        if (g.ConsoleTag == "GBA" || g.ConsoleTag == "GBC" || g.ConsoleTag == "NES" || g.ConsoleTag == "SNES" || g.ConsoleTag == "SEGA" || g.ConsoleTag == "SMS" || g.ConsoleTag == "NDS")
                        {
                            int[] cp;
                            int cw, ch;
                            if (host.CaptureRomCoverPixels(GetCoreDll(g.ConsoleTag, g.FilePath), g.FilePath, out cp, out cw, out ch) && cp != null && cw > 0 && ch > 0)
                            {
                                // An NDS capture at least 384 rows tall keeps only its top 192
                                // rows. For example, a 256x384 capture is saved as 256x192, while
                                // other consoles keep their full height.
                                int finalH = (g.ConsoleTag == "NDS" && ch >= 384) ? 192 : ch;
                                WriteableBitmap thumbBmp = new WriteableBitmap(cw, finalH, 96, 96, PixelFormats.Bgra32, null);
                                thumbBmp.WritePixels(new Int32Rect(0, 0, cw, finalH), cp, cw * 4, 0);
                                // FileMode.Create overwrites an existing file, which replaces a
                                // blank NDS thumbnail with the new capture.
                                using (FileStream fsOut = new FileStream(thumbPath, FileMode.Create, FileAccess.Write))
                                {
                                    PngBitmapEncoder pngEnc = new PngBitmapEncoder();
                                    pngEnc.Frames.Add(BitmapFrame.Create(thumbBmp));
                                    pngEnc.Save(fsOut);
                                }
                            }
                        }
                    }
                }

                // OnLoad caching reads the whole file during EndInit, so the file is not held open
                // afterwards. Freeze lets the bitmap be used from other threads.
                if (File.Exists(thumbPath))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(thumbPath, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
            }
            catch {}
            // Reached when no thumbnail file exists or when any step in the try block threw.
            return null;
        }

        /// <summary>
        /// Chooses the raw title used for metadata lookup. For PlayStation tags, a non-empty SFO
        /// title wins. Next, an "eboot" file (for example EBOOT.BIN, whose base name is "EBOOT")
        /// takes the folder name two levels above USRDIR, or else its parent folder's name. Every
        /// other case uses the file name without its extension.
        /// </summary>
        private string GetGameRawTitleForMetadata(string filePath, string consoleTag)
        {
            string fileBaseName = Path.GetFileNameWithoutExtension(filePath ?? "");
            string ct = consoleTag ?? "";

            if (ct == "PS4" || ct == "PS3" || ct == "PSVITA")
            {
                string sfoTitle, sfoTitleId;
                if (LibraryHelper.TryReadPlayStationSfoTitle(filePath, out sfoTitle, out sfoTitleId) && !string.IsNullOrEmpty(sfoTitle))
                    return sfoTitle;

                if (string.Equals(fileBaseName, "eboot", StringComparison.OrdinalIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(filePath) ?? "";
                    string parentName = Path.GetFileName(dir) ?? "";
                    // Traced example: for X/TITLEID/PS3_GAME/USRDIR/EBOOT.BIN, dir is USRDIR,
                    // grandDir is PS3_GAME, and titleIdDir becomes "TITLEID".
                    if (string.Equals(parentName, "USRDIR", StringComparison.OrdinalIgnoreCase))
                    {
                        string grandDir = Path.GetDirectoryName(dir) ?? "";
                        string titleIdDir = Path.GetFileName(Path.GetDirectoryName(grandDir) ?? "");
                        if (!string.IsNullOrEmpty(titleIdDir)) return titleIdDir;
                    }
                    if (!string.IsNullOrEmpty(parentName)) return parentName;
                }
            }

            return fileBaseName;
        }

        /// <summary>
        /// All of the work is done by Loc.LocalizeGameMetadata, with the raw title passed through
        /// unchanged.
        /// </summary>
        private void PopulateCleanMetadata(GameEntry g, string raw)
        {
            Loc.LocalizeGameMetadata(g, raw);
        }

        /// <summary>
        /// The standard menu chrome is removed here (transparent background, no border, padding or
        /// system shadow), so the parsed template supplies the rounded border and its own
        /// DropShadowEffect. The 8-pixel margin leaves room for that shadow. Colors are fixed from
        /// isDarkMode when the menu is created. If parsing fails, the menu is still returned, with
        /// default item styling.
        /// </summary>
        private ContextMenu CreateOledContextMenu()
        {
            ContextMenu m = new ContextMenu();
            m.HasDropShadow = false;
            m.Background = Brushes.Transparent;
            m.BorderThickness = new System.Windows.Thickness(0);
            m.Padding = new System.Windows.Thickness(0);
            // Pushes Bottom-placed menus 6 pixels below their anchor button.
            m.VerticalOffset = 6;

            string f11Bg = isDarkMode ? "#F50D131F" : "#FAFBFD";
            string f11Border = isDarkMode ? "#2E4060" : "#CBD5E1";
            string f11Text = isDarkMode ? "#EEF3FA" : "#111827";
            string f11Muted = isDarkMode ? "#7A90B4" : "#64748B";
            string f11HiBg = isDarkMode ? "#1E304F" : "#E6F0FC";
            string f11Sep = isDarkMode ? "#23324C" : "#E2E8F0";
            string f11Accent = isDarkMode ? "#00A9E0" : "#0070D1";

            // The StackPanel marked IsItemsHost holds the menu items. Cycle navigation makes the
            // arrow keys wrap from the last item to the first.
            string tmpl = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContextMenu'>" +
                "<Border Margin='8' CornerRadius='12' Background='" + f11Bg + "' BorderBrush='" + f11Border + "' BorderThickness='1' Padding='6'>" +
                "<Border.Effect><DropShadowEffect Color='#000000' BlurRadius='18' ShadowDepth='5' Opacity='0.48'/></Border.Effect>" +
                "<StackPanel IsItemsHost='True' KeyboardNavigation.DirectionalNavigation='Cycle'/>" +
                "</Border></ControlTemplate>";

            try
            {
                m.Template = (ControlTemplate)XamlReader.Parse(tmpl);

                string miStyle = "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='MenuItem'>" +
                    "<Setter Property='Foreground' Value='" + f11Text + "'/>" +
                    "<Setter Property='Cursor' Value='Hand'/>" +
                    "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='MenuItem'>" +
                    "<Border x:Name='bg' CornerRadius='8' Background='Transparent' Padding='10,7,14,7' Margin='0,1,0,1'>" +
                    "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width='18'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>" +
                    "<Ellipse x:Name='dot' Grid.Column='0' Width='7' Height='7' Fill='" + f11Accent + "' VerticalAlignment='Center' HorizontalAlignment='Left' Visibility='Collapsed'/>" +
                    "<ContentPresenter Grid.Column='1' ContentSource='Header' VerticalAlignment='Center' RecognizesAccessKey='True'/>" +
                    // A header item's children open in this popup beside it, in the menu's own look.
                    "<Popup x:Name='PART_Popup' Placement='Right' AllowsTransparency='True' Focusable='False' IsOpen='{Binding IsSubmenuOpen, RelativeSource={RelativeSource TemplatedParent}}'>" +
                    "<Border CornerRadius='12' Background='" + f11Bg + "' BorderBrush='" + f11Border + "' BorderThickness='1' Padding='6'>" +
                    "<StackPanel IsItemsHost='True' KeyboardNavigation.DirectionalNavigation='Cycle'/></Border></Popup>" +
                    "</Grid></Border>" +
                    "<ControlTemplate.Triggers>" +
                    "<Trigger Property='IsChecked' Value='True'><Setter TargetName='dot' Property='Visibility' Value='Visible'/></Trigger>" +
                    "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='bg' Property='Background' Value='" + f11HiBg + "'/></Trigger>" +
                    "<Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='" + f11Muted + "'/><Setter Property='Cursor' Value='Arrow'/></Trigger>" +
                    "</ControlTemplate.Triggers>" +
                    "</ControlTemplate></Setter.Value></Setter></Style>";
                // The style is keyed by type in the menu's own resources, so every MenuItem inside
                // takes it, submenu children included. A checked item shows the accent dot instead
                // of a tick, a highlighted item gets the highlight background, and a disabled item
                // is muted with an arrow cursor.
                m.Resources[typeof(MenuItem)] = (Style)XamlReader.Parse(miStyle);

                string sepStyle = "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Separator'>" +
                    "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Separator'>" +
                    "<Border Height='1' Background='" + f11Sep + "' Margin='8,5,8,5'/>" +
                    "</ControlTemplate></Setter.Value></Setter></Style>";
                // Each Separator is drawn as a one-pixel line in the separator color, inset 8
                // pixels on each side.
                m.Resources[typeof(Separator)] = (Style)XamlReader.Parse(sepStyle);
            }
            catch {}

            return m;
        }
    }
}
