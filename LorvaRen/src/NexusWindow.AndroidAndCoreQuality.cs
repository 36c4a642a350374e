/*
 * Gives the window a modal dialog that either downloads a scrcpy engine from GitHub or uses it to
 * mirror an Android device, optionally pushing an APK with adb first. It also loads, saves and
 * applies emulator core quality settings. LoadCoreQualitySettings reads key=value lines from
 * saves/core_settings.cfg into shared fields, clamps the resolution scale, then calls
 * ApplyCoreQualitySettings, which turns those fields into core option strings on host.
 * SaveCoreQualitySettings writes the same six keys back. In the dialog, background work reports to
 * the UI thread through the dialog's Dispatcher, and a captured busy flag blocks overlapping
 * clicks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace LorvaRen {
    public partial class NexusWindow : Window {
        /// <summary>
        /// An empty or null apkToInstall opens the dialog in plain launch mode; a path switches the
        /// texts and the click action to install-then-launch. The call blocks until the dialog
        /// closes because it ends in ShowDialog.
        /// </summary>
        private void OpenAndroidEngineDialog(string apkToInstall) {
            var scrcpyEng = EngineManager.GetAllEngines().Find(x => x.Id == "scrcpy");
            // With no engine registered under the id "scrcpy", the method returns without showing
            // anything.
            if (scrcpyEng == null) return;
            Window dlg = new Window { 
                Title = "KairoBox Android Engine (APK & 120 FPS)", 
                Width = 540, Height = 370, 
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, 
                WindowStartupLocation = WindowStartupLocation.CenterOwner, 
                Owner = this, 
                Background = new SolidColorBrush(Color.FromArgb(255, 9, 13, 21)), 
                Foreground = Brushes.White, FontFamily = FontBody
            };
            // A zero caption height and zero borders remove the system title bar, so the header's
            // DragMove handler is the only way to move the dialog.
            WindowChrome.SetWindowChrome(dlg, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0) });
            Border b = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(255, 34, 118, 72)), BorderThickness = new Thickness(1), Padding = new Thickness(24) };
            StackPanel sp = new StackPanel();
            DockPanel hdr = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // DragMove throws if the left button is no longer down when it runs, so the exception
            // is swallowed.
            hdr.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            TextBlock ht = new TextBlock { FontFamily = FontDisplay, Text = StoreL("Android Oyunları (APK • WSA • scrcpy 120 FPS)", "Android Games (APK • WSA • scrcpy 120 FPS)", "Android Oyunları (APK • WSA • scrcpy 120 FPS)", "Игры Android (APK • WSA • scrcpy 120 FPS)", "Juegos Android (APK • WSA • scrcpy 120 FPS)"), FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Border closeBtn = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)), Cursor = Cursors.Hand, Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // The close button sits inside the header, so marking the event handled keeps it from
            // bubbling up to the header's DragMove handler.
            closeBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            // The button must be added before the title because a DockPanel's last child fills the
            // remaining space; swapping them would stretch the title over the button's slot.
            DockPanel.SetDock(closeBtn, Dock.Right);
            hdr.Children.Add(closeBtn);
            hdr.Children.Add(ht);
            sp.Children.Add(hdr);
            string desc = string.IsNullOrEmpty(apkToInstall)
                ? StoreL("PC-də Android oyunlarını oynamaq üçün rəsmi scrcpy + ADB (120 FPS, 0 gecikmə) mühərrikini 1 kliklə quraşdırın.\n\n• Telefonunuzu USB/Wi-Fi ilə qoşub mobil oyunları 120 FPS PC ekranında oynayın\n• WSA / BlueStacks / LDPlayer aktivdirsə .apk fayllarını ADB ilə 1 kliklə quraşdırın", "Install the official scrcpy + ADB engine (120 FPS, zero latency) in 1 click to play Android games on PC.\n\n• Connect your phone via USB/Wi-Fi to play mobile games at 120 FPS on PC\n• Install .apk files in 1 click via ADB on active Android devices / WSA / BlueStacks", "PC'de Android oyunları oynamak için resmi scrcpy + ADB (120 FPS, gecikmesiz) motorunu tek tıkla kurun.\n\n• Telefonunuzu USB/Wi-Fi ile bağlayıp mobil oyunları 120 FPS PC'de oynayın\n• WSA / BlueStacks aktifse .apk dosyalarını ADB ile tek tıkla kurun", "Установите официальный движок scrcpy + ADB (120 FPS, без задержек) в 1 клик для игр Android на ПК.\n\n• Подключите телефон по USB/Wi-Fi и играйте в 120 FPS на экране ПК\n• Устанавливайте .apk в 1 клик через ADB на телефон / WSA / BlueStacks", "Instala el motor oficial scrcpy + ADB (120 FPS, latencia cero) en 1 clic para jugar Android en PC.\n\n• Conecta tu teléfono por USB/Wi-Fi y juega a 120 FPS en pantalla de PC\n• Instala archivos .apk en 1 clic vía ADB en tu dispositivo / WSA / BlueStacks")
                : StoreL("Seçilmiş APK faylı: ", "Selected APK file: ", "Seçilen APK dosyası: ", "Выбранный APK-файл: ", "Archivo APK seleccionado: ") + Path.GetFileName(apkToInstall) + "\n\n" + StoreL("Bu .apk faylını aktiv Android cihazına / WSA / BlueStacks emulyatoruna ADB ilə quraşdırıb dərhal PC ekranında aça bilərsiniz.", "Install this .apk via ADB to your connected Android device / WSA / BlueStacks and launch immediately on PC.", "Bu .apk dosyasını bağlı Android cihazına / WSA / BlueStacks'e ADB ile kurup hemen başlatabilirsiniz.", "Установите этот .apk через ADB на подключённое устройство / WSA / BlueStacks и запустите на ПК.", "Instala este .apk vía ADB en tu dispositivo Android / WSA / BlueStacks y ejecútalo en PC.");
            sp.Children.Add(new TextBlock { Text = desc, Foreground = new SolidColorBrush(Color.FromArgb(255, 168, 188, 206)), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
            // Readiness is checked only once here, to choose the first label and button texts; the
            // click handler checks again because a download may finish while the dialog is open.
            string engExe = EngineManager.FindEngineExe(baseDir, scrcpyEng);
            bool isReady = !string.IsNullOrEmpty(engExe);
            string txtLaunchAnd = string.IsNullOrEmpty(apkToInstall)
                ? StoreL("Android Ekranı Başlat (120 FPS)", "Launch Android Screen (120 FPS)", "Android Ekranını Başlat (120 FPS)", "Запустить экран Android (120 FPS)", "Iniciar Pantalla Android (120 FPS)")
                : StoreL("APK Quraşdır & Başlat (ADB)", "Install APK & Launch (ADB)", "APK Kur & Başlat (ADB)", "Установить APK и запустить (ADB)", "Instalar APK e Iniciar (ADB)");
            string txtDownload = StoreL("scrcpy + ADB Endir & Quraşdır", "Download & Install scrcpy + ADB", "scrcpy + ADB İndir & Kur", "Скачать и установить scrcpy + ADB", "Descargar e Instalar scrcpy + ADB");

            TextBlock lblStat = new TextBlock { 
                Text = isReady 
                    ? StoreL("Status: scrcpy + ADB hazırdır (engines\\scrcpy)", "Status: scrcpy + ADB ready (engines\\scrcpy)", "Durum: scrcpy + ADB hazır (engines\\scrcpy)", "Статус: scrcpy + ADB готов (engines\\scrcpy)", "Estado: scrcpy + ADB listo (engines\\scrcpy)")
                    : StoreL("Status: scrcpy + ADB quraşdırılmayıb (1 kliklə rəsmi GitHub)", "Status: scrcpy + ADB not installed (1-click GitHub download)", "Durum: scrcpy + ADB kurulu değil (GitHub'dan tek tıkla)", "Статус: scrcpy + ADB не установлен (в 1 клик с GitHub)", "Estado: scrcpy + ADB no instalado (1 clic desde GitHub)"), 
                Foreground = new SolidColorBrush(isReady ? Color.FromArgb(255, 76, 226, 162) : SwitchFocus), FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) 
            };
            ProgressBar pb = new ProgressBar { Height = 5, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12), Foreground = new SolidColorBrush(Color.FromArgb(255, 36, 206, 118)), Background = new SolidColorBrush(Color.FromArgb(255, 24, 38, 32)), BorderThickness = new Thickness(0) };
            TextBlock btnMainTxt = new TextBlock { Text = isReady ? txtLaunchAnd : txtDownload, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Border btnMain = new Border { Height = 38, CornerRadius = new CornerRadius(19), Margin = new Thickness(0, 0, 0, 10), Background = new SolidColorBrush(Color.FromArgb(255, 20, 158, 86)), Cursor = Cursors.Hand, Child = btnMainTxt };
            // The lambdas capture busy. It is set and cleared only on the dialog's thread, and it
            // stops a second click from starting a parallel install or download.
            bool busy = false;
            btnMain.MouseLeftButtonUp += (s, e) => {
                if (busy) return;
                string curExe = EngineManager.FindEngineExe(baseDir, scrcpyEng);
                if (!string.IsNullOrEmpty(curExe)) {
                    string engDir = Path.GetDirectoryName(curExe);
                    string adbExe = Path.Combine(engDir, "adb.exe");
                    // Install mode also needs adb.exe beside the scrcpy executable; without it the
                    // click falls through to a plain launch even though an APK was chosen.
                    if (!string.IsNullOrEmpty(apkToInstall) && File.Exists(adbExe)) {
                        busy = true; lblStat.Text = StoreL("Status: APK quraşdırılır (adb install)...", "Status: Installing APK (adb install)...", "Durum: APK kuruluyor (adb install)...", "Статус: Установка APK (adb install)...", "Estado: Instalando APK (adb install)...");
                        // adb runs on the thread pool so the wait of up to 30 seconds does not
                        // freeze the modal dialog.
                        ThreadPool.QueueUserWorkItem(delegate {
                            try {
                                // The -r flag lets adb replace an installed copy of the package.
                                // Quoting the path keeps paths that contain spaces as a single
                                // argument.
                                ProcessStartInfo pi = new ProcessStartInfo(adbExe, "install -r \"" + apkToInstall + "\"") { WorkingDirectory = engDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                                Process p = Process.Start(pi);
                                using (p) {
                                    StringBuilder outSb = new StringBuilder();
                                    p.OutputDataReceived += (ps, pe) => { if (!String.IsNullOrEmpty(pe.Data)) lock (outSb) { if (outSb.Length < 2048) outSb.AppendLine(pe.Data); } };
                                    p.ErrorDataReceived += (ps, pe) => { if (!String.IsNullOrEmpty(pe.Data)) lock (outSb) { if (outSb.Length < 2048) outSb.AppendLine(pe.Data); } };
                                    // Reading both redirected pipes asynchronously drains them;
                                    // otherwise adb could stall once a pipe buffer filled and the
                                    // wait below would hit its timeout.
                                    p.BeginOutputReadLine(); p.BeginErrorReadLine();
                                    // On timeout the process is killed. After a timed wait
                                    // succeeds, the parameterless WaitForExit also waits for the
                                    // asynchronous output handlers to finish.
                                    bool finished = p.WaitForExit(30000);
                                    if (!finished) { try { p.Kill(); } catch {} }
                                    else { p.WaitForExit(); }
                                    // A timeout becomes -1, so a hung adb is reported the same way
                                    // as any nonzero exit.
                                    int exitCode = finished ? p.ExitCode : -1;
                                    // Controls belong to the dialog's thread, so results are
                                    // posted back through its Dispatcher.
                                    dlg.Dispatcher.BeginInvoke(new Action(() => {
                                        busy = false;
                                        if (exitCode == 0) {
                                            lblStat.Text = StoreL("Status: APK uğurla quraşdırıldı! scrcpy başladılır...", "Status: APK installed! Launching scrcpy...", "Durum: APK kuruldu! scrcpy başlatılıyor...", "Статус: APK установлен! Запуск scrcpy...", "Estado: ¡APK instalado! Iniciando scrcpy...");
                                            // If scrcpy fails to start here, the error is
                                            // swallowed; the label keeps the success text and the
                                            // dialog stays open.
                                            try { Process.Start(new ProcessStartInfo(curExe, "--max-fps=120 --window-title=\"KairoBox Android\"") { WorkingDirectory = engDir }); } catch { }
                                        } else {
                                            // Every nonzero exit code, including the -1 for a
                                            // timeout, shows this no-device message.
                                            lblStat.Text = StoreL("Status: Cihaz tapılmadı (USB Debugging və ya WSA/BlueStacks açın).", "Status: No device found (enable USB Debugging or WSA/BlueStacks).", "Durum: Cihaz bulunamadı (USB Hata Ayıklama veya WSA/BlueStacks açın).", "Статус: Устройство не найдено (включите USB-отладку или WSA).", "Estado: Dispositivo no encontrado (activa Depuración USB o WSA).");
                                        }
                                    }));
                                }
                            } catch (Exception ex) {
                                // Exceptions such as a failed Process.Start clear busy so the
                                // button can be clicked again.
                                dlg.Dispatcher.BeginInvoke(new Action(() => { busy = false; lblStat.Text = StoreL("Xəta: ", "Error: ", "Hata: ", "Ошибка: ", "Error: ") + ex.Message; }));
                            }
                        });
                        // This return keeps the plain launch below from also running while the
                        // install is in progress.
                        return;
                    }
                    // Plain launch plays the sound, starts scrcpy capped at 120 fps and closes the
                    // dialog. On failure the dialog stays open and the label shows the error.
                    try {
                        ConsoleSfx.PlayLaunch(host);
                        Process.Start(new ProcessStartInfo(curExe, "--max-fps=120 --window-title=\"KairoBox Android\"") { WorkingDirectory = engDir });
                        dlg.Close();
                    } catch (Exception ex) { lblStat.Text = StoreL("Başlatma xətası: ", "Launch error: ", "Başlatma hatası: ", "Ошибка запуска: ", "Error al iniciar: ") + ex.Message; }
                    return;
                }
                // No executable was found, so the click becomes a download. busy stays set until
                // the completion callback clears it.
                busy = true;
                pb.Visibility = Visibility.Visible;
                btnMainTxt.Text = StoreL("Endirilir...", "Downloading...", "İndiriliyor...", "Загрузка...", "Descargando...");
                // Both callbacks are marshalled through the Dispatcher, so the installer may call
                // them from any thread; pct feeds a progress bar whose range is 0 to 100.
                EngineManager.InstallFromGitHubAsync(baseDir, scrcpyEng,
                    (pct, msg) => { dlg.Dispatcher.BeginInvoke(new Action(() => { pb.Value = pct; lblStat.Text = "Status: " + msg; })); },
                    (ok, msg) => {
                        dlg.Dispatcher.BeginInvoke(new Action(() => {
                            busy = false; pb.Visibility = Visibility.Collapsed;
                            // After success the next click finds the executable and launches.
                            // After failure the button reads Retry, and the next click starts the
                            // download again because no executable is found.
                            if (ok) { lblStat.Text = StoreL("Status: scrcpy + ADB hazırdır!", "Status: scrcpy + ADB ready!", "Durum: scrcpy + ADB hazır!", "Статус: scrcpy + ADB готов!", "Estado: ¡scrcpy + ADB listo!"); lblStat.Foreground = new SolidColorBrush(Color.FromArgb(255, 76, 226, 162)); btnMainTxt.Text = txtLaunchAnd; }
                            else { lblStat.Text = StoreL("Xəta: ", "Error: ", "Hata: ", "Ошибка: ", "Error: ") + msg; btnMainTxt.Text = StoreL("Yenidən cəhd et", "Retry", "Tekrar dene", "Повторить", "Reintentar"); }
                        }));
                    });
            };
            Border githubLink = new Border { Height = 34, CornerRadius = new CornerRadius(17), Background = new SolidColorBrush(Color.FromArgb(255, 22, 30, 44)), BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Child = new TextBlock { Text = StoreL("Google Play Games on PC (Rəsmi Endir)", "Google Play Games on PC (Official)", "Google Play Games PC (Resmi İndir)", "Google Play Игры на ПК (Офиц.)", "Google Play Juegos en PC (Oficial)"), Foreground = new SolidColorBrush(Color.FromArgb(255, 188, 206, 230)), FontWeight = FontWeights.SemiBold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            // Opens the Google Play Games page through the shell; if that fails, the error is
            // ignored.
            githubLink.MouseLeftButtonUp += (s, e) => { try { Process.Start("https://play.google.com/googleplaygames"); } catch { } };
            sp.Children.Add(lblStat); sp.Children.Add(pb); sp.Children.Add(btnMain); sp.Children.Add(githubLink);
            dlg.KeyDown += (s, e) => { if (e.Key == Key.Escape) { dlg.Close(); } };
            // The gamepad handler is stacked: the previous one is saved, this one closes the
            // dialog on "BACK", and on close it is restored only if nothing replaced this handler
            // in the meantime.
            var prevH = activeModalPadHandler;
            Action<string> handleAndNav = cmd => { if (cmd == "BACK") dlg.Close(); };
            activeModalPadHandler = handleAndNav;
            dlg.Closed += (s, e) => { if (activeModalPadHandler == handleAndNav) activeModalPadHandler = prevH; };
            b.Child = sp; dlg.Content = b; dlg.ShowDialog();
        }
        /// <summary>
        /// Each line is split at its first '=', so values may contain '='. A result above 0 skips
        /// lines without '=' or with an empty key. Unknown keys are ignored, and a repeated key
        /// keeps its last value.
        /// </summary>
        private void LoadCoreQualitySettings() {
            try {
                string cfg = Path.Combine(baseDir, "saves", "core_settings.cfg");
                if (File.Exists(cfg)) {
                    var lines = File.ReadAllLines(cfg);
                    foreach (var lx in lines) {
                        int idx = lx.IndexOf('=');
                        if (idx > 0) {
                            string key = lx.Substring(0, idx).Trim();
                            string val = lx.Substring(idx + 1).Trim();
                            // If parsing fails, TryParse writes 0; for example "RES=abc" gives 0,
                            // which the clamp below turns into 2.
                            if (key == "RES") int.TryParse(val, out coreResScale);
                            else if (key == "NDS_LAYOUT") {
                                // Slash and space spellings are mapped to hyphenated forms; any
                                // other value is stored unchanged.
                                if (val == "top/bottom") val = "top-bottom";
                                else if (val == "left/right") val = "left-right";
                                else if (val == "hybrid/top") val = "hybrid-top";
                                else if (val == "top only") val = "top";
                                // The layout is kept hyphenated because ApplyCoreQualitySettings
                                // passes it unchanged to one core option and with hyphens turned
                                // into slashes to another.
                                coreNdsLayout = val;
                            }
                            else if (key == "PS1_ENH") corePs1Enhanced = (val == "1");
                            else if (key == "WIDE") coreWidescreen = (val == "1");
                            else if (key == "GBA_COLOR") coreGbaColorCorr = (val == "1");
                            else if (key == "RUMBLE" && host != null) host.RumbleEnabled = (val != "0");
                        }
                    }
                }
                // The clamp runs even when the file is missing, so any out-of-range starting value
                // also becomes 2.
                if (coreResScale < 1 || coreResScale > 4) coreResScale = 2;
            } catch { }
            // Outside the try, so the settings are applied even when reading the file threw.
            ApplyCoreQualitySettings();
        }

        /// <summary>
        /// All six keys are rewritten on every call and the saves folder is created first. Any
        /// write error is silently ignored.
        /// </summary>
        private void SaveCoreQualitySettings() {
            try {
                Directory.CreateDirectory(Path.Combine(baseDir, "saves"));
                // The keys match the ones LoadCoreQualitySettings parses. Rumble is written as "1"
                // when host is null.
                var lines = new string[] { "RES=" + coreResScale, "NDS_LAYOUT=" + coreNdsLayout, "PS1_ENH=" + (corePs1Enhanced ? "1" : "0"), "WIDE=" + (coreWidescreen ? "1" : "0"), "GBA_COLOR=" + (coreGbaColorCorr ? "1" : "0"), "RUMBLE=" + (host == null || host.RumbleEnabled ? "1" : "0") };
                File.WriteAllLines(Path.Combine(baseDir, "saves", "core_settings.cfg"), lines);
            } catch { }
        }

        /// <summary>
        /// Does nothing without host. Each resolution string is a multiple of a base size chosen by
        /// coreResScale, and any scale other than 1, 2 or 3 falls to the largest size.
        /// </summary>
        private void ApplyCoreQualitySettings() {
            if (host == null) return;
            // The base is 480x272, times the scale: scale 3 gives 1440x816 and scale 4 gives
            // 1920x1088.
            string ppsspRes = coreResScale == 1 ? "480x272" : (coreResScale == 2 ? "960x544" : (coreResScale == 3 ? "1440x816" : "1920x1088"));
            // Multiples of 640x480: scale 2 gives 1280x960.
            string drRes = coreResScale == 1 ? "640x480" : (coreResScale == 2 ? "1280x960" : (coreResScale == 3 ? "1920x1440" : "2560x1920"));
            // Multiples of 320x240: scale 4 gives 1280x960.
            string mupRes = coreResScale == 1 ? "320x240" : (coreResScale == 2 ? "640x480" : (coreResScale == 3 ? "960x720" : "1280x960"));

            host.SetCoreOption("ppsspp_internal_resolution", ppsspRes);
            host.SetCoreOption("reicast_internal_resolution", drRes);
            host.SetCoreOption("mupen64plus-43screensize", mupRes);
            // The 16:9 size uses its own table: scale 1 gives 640x360, scale 2 gives 1280x720, and
            // scales 3 and 4 share 1920x1080.
            host.SetCoreOption("mupen64plus-169screensize", coreResScale >= 3 ? "1920x1080" : (coreResScale == 2 ? "1280x720" : "640x360"));

            // The widescreen flag drives both the aspect option and the widescreen hack, so the
            // two cores switch together.
            host.SetCoreOption("mupen64plus-aspect", coreWidescreen ? "16:9 adjusted" : "4:3");
            host.SetCoreOption("reicast_widescreen_hack", coreWidescreen ? "enabled" : "disabled");

            // Enhanced mode turns the enhancement on and dithering off; with it disabled, the
            // reverse holds.
            host.SetCoreOption("pcsx_rearmed_neon_enhancement_enable", corePs1Enhanced ? "enabled" : "disabled");
            host.SetCoreOption("pcsx_rearmed_neon_enhancement_no_main", "disabled");
            host.SetCoreOption("pcsx_rearmed_dithering", corePs1Enhanced ? "disabled" : "enabled");
            // Both rumble options follow host.RumbleEnabled, so the loader must set it before this
            // runs. With rumble off, the N64 pak option becomes the memory pak.
            host.SetCoreOption("pcsx_rearmed_vibration", host.RumbleEnabled ? "enabled" : "disabled");
            host.SetCoreOption("mupen64plus-pak1", host.RumbleEnabled ? "rumble" : "memory");

            // A single screen layout is declared, then the same layout is given in two forms:
            // hyphenated for layout1 and with slashes for the other key, for example "top-bottom"
            // becomes "top/bottom" and "top" stays unchanged.
            host.SetCoreOption("melonds_number_of_screen_layouts", "1");
            host.SetCoreOption("melonds_screen_layout1", coreNdsLayout);
            host.SetCoreOption("melonds_screen_layout", coreNdsLayout.Replace('-', '/'));

            // GBA colour correction is either "GBA" or "OFF", with no other mode offered.
            host.SetCoreOption("mgba_color_correction", coreGbaColorCorr ? "GBA" : "OFF");
        }
    }
}
