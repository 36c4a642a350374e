/*
 * Builds two modal dialogs in code, with no XAML: one checks for and downloads an application
 * update, and the other installs or launches the Chiaki-ng remote play client. Each dialog
 * assembles a borderless window with a draggable title row and a round close button, and has one
 * action button whose meaning changes with state. Results from AutoUpdater and EngineManager
 * arrive through callbacks, which are marshaled back with the dialog's Dispatcher before any
 * control is touched. Local flags captured by the lambdas stop a second click from starting a
 * second download. The remote play dialog also takes over the shared activeModalPadHandler while
 * it is open and restores the previous handler when it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// Shows the update dialog and blocks in ShowDialog until it closes. The update check is
        /// started before the dialog is shown, so its result fills in the status text and button
        /// once the window is up.
        /// </summary>
        private void OpenUpdateCheckerDialog()
        {
            // Kept in locals because several later branches reset the button text to these same
            // labels.
            string txtClose = StoreL("Bağla", "Close", "Kapat", "Закрыть", "Cerrar");
            string txtDlPct = StoreL("Endirilir ", "Downloading ", "İndiriliyor ", "Загрузка ", "Descargando ");
            // WindowStyle.None removes the system chrome, so dragging, closing and Escape handling
            // are all wired by hand below.
            Window dlg = new Window
            {
                Title = StoreL("KairoBox Yeniləmələr","KairoBox Updates","KairoBox Güncellemeler","Обновления KairoBox","Actualizaciones de KairoBox"),
                Width = 460, Height = 260,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                ResizeMode = ResizeMode.NoResize, Background = new SolidColorBrush(Color.FromArgb(255,10,13,21)),
                Foreground = Brushes.White, FontFamily = FontBody
            };
            Border shell = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(255,48,64,92)), BorderThickness = new Thickness(1), Padding = new Thickness(22) };
            StackPanel sp = new StackPanel();
            DockPanel titleDock = new DockPanel { Margin = new Thickness(0,0,0,12) };
            // DragMove throws if the left button is no longer pressed when it runs, so the
            // exception is swallowed instead of crashing the dialog.
            titleDock.MouseLeftButtonDown += (s,e) => { try { dlg.DragMove(); } catch {} };
            TextBlock lblH = new TextBlock { FontFamily = FontDisplay, Text = StoreL("KairoBox Avtomatik Yeniləmə","KairoBox Auto-Updater","KairoBox Otomatik Güncelleme","Автообновление KairoBox","Actualizador de KairoBox"), FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Border closeBtn = new Border {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = new SolidColorBrush(Color.FromArgb(55,255,255,255)),
                Cursor = Cursors.Hand,
                Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Marking the event handled stops it from bubbling to titleDock, so DragMove is not
            // called on a window that is already closing.
            closeBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            DockPanel.SetDock(closeBtn, Dock.Right);
            // Order matters: the right-docked close button must be added before the label, because
            // a DockPanel's last child fills the remaining space.
            titleDock.Children.Add(closeBtn);
            titleDock.Children.Add(lblH);
            sp.Children.Add(titleDock);
            TextBlock lblCur = new TextBlock { Text = StoreL("Cari versiya: v","Current version: v","Mevcut sürüm: v","Текущая версия: v","Versión actual: v") + "3.0.0", Foreground = new SolidColorBrush(Color.FromArgb(255,152,170,198)), FontSize = 12.5, Margin = new Thickness(0,0,0,8) };
            TextBlock lblStat = new TextBlock { Text = StoreL("Yeniləmə serveri yoxlanılır...","Checking update server...","Güncelleme sunucusu kontrol ediliyor...","Проверка сервера обновлений...","Comprobando servidor de actualizaciones..."), Foreground = Brushes.White, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) };
            ProgressBar pb = new ProgressBar { Height = 5, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0,0,0,14), Foreground = new SolidColorBrush(SwitchFocus), Background = new SolidColorBrush(Color.FromArgb(255,28,36,52)), BorderThickness = new Thickness(0) };
            // Stays null until the update check reports back, so a click before then just closes
            // the dialog.
            UpdateCheckResult latestInfo = null;
            TextBlock btnTxt = new TextBlock { Text = txtClose, Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Border btnAct = new Border { Height = 36, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(SonyCobalt), Cursor = Cursors.Hand, Child = btnTxt };
            // Set for the whole download and cleared only in the completion callback, so repeated
            // clicks cannot start parallel downloads.
            bool downloading = false;
            btnAct.MouseLeftButtonUp += (s,e) => {
                if (downloading) return;
                // With no result yet, a failed check, or no newer version, the button acts as
                // Close.
                if (latestInfo == null || !latestInfo.UpdateAvailable) { dlg.Close(); return; }
                downloading = true;
                pb.Visibility = Visibility.Visible;
                btnTxt.Text = txtDlPct + "0%...";
                // The progress callback value is written to the bar, whose range is 0 to 100, and
                // shown as text. For example, a value of 42 gives "Downloading 42%...".
                AutoUpdater.DownloadAndLaunchUpdateAsync(latestInfo, pct => {
                    // BeginInvoke queues the update onto the dialog's UI thread, so the callback
                    // may run on any thread without touching controls directly.
                    dlg.Dispatcher.BeginInvoke(new Action(() => { pb.Value = pct; btnTxt.Text = txtDlPct + pct + "%..."; }));
                }, (ok, msg) => {
                    dlg.Dispatcher.BeginInvoke(new Action(() => {
                        downloading = false;
                        // A successful download only closes the dialog here. Anything that happens
                        // after the update is launched is left to AutoUpdater.
                        if (ok) { dlg.Close(); }
                        else { lblStat.Text = StoreL("Xəta: ","Error: ","Hata: ","Ошибка: ","Error: ") + msg; btnTxt.Text = txtClose; }
                    }));
                });
            };
            sp.Children.Add(lblCur);
            sp.Children.Add(lblStat);
            sp.Children.Add(pb);
            sp.Children.Add(btnAct);
            // The result handler runs on the UI thread and stores res in latestInfo, which is what
            // changes the button's click behavior from closing to downloading.
            AutoUpdater.CheckForUpdatesAsync(baseDir, res => {
                dlg.Dispatcher.BeginInvoke(new Action(() => {
                    latestInfo = res;
                    // A failed check is treated as local mode: the status reports it and the
                    // button stays as Close.
                    if (!res.Success) {
                        lblStat.Text = StoreL("Yeniləmə manifesti əlçatan deyil (lokal rejim). Cari versiya v3.0.0 aktualdır.","Update server unreachable (local mode). Current version v3.0.0 is active.","Güncelleme sunucusuna erişilemiyor (yerel mod). Mevcut sürüm v3.0.0 güncel.","Сервер обновлений недоступен (локальный режим). Текущая версия v3.0.0.","Servidor no disponible (modo local). La versión actual v3.0.0 está activa.");
                        btnTxt.Text = txtClose;
                    } else if (res.UpdateAvailable) {
                        // Release notes are appended on a new line only when they are present, so
                        // an empty or null Notes adds nothing.
                        lblStat.Text = StoreL("Yeni versiya hazırdır: v","New version available: v","Yeni sürüm hazır: v","Доступна новая версия: v","Nueva versión disponible: v") + res.LatestVersion + (string.IsNullOrEmpty(res.Notes) ? "" : "\n" + res.Notes);
                        btnTxt.Text = StoreL("Endir və Yenilə (SHA-256)","Download & Update (SHA-256)","İndir ve Güncelle (SHA-256)","Скачать и обновить (SHA-256)","Descargar y Actualizar (SHA-256)");
                        // The green background marks the button as a download action rather than
                        // Close.
                        btnAct.Background = new SolidColorBrush(Color.FromArgb(255,0,154,102));
                    } else {
                        lblStat.Text = StoreL("KairoBox ən son versiyadadır (v","KairoBox is up to date (v","KairoBox en güncel sürümde (v","Установлена последняя версия KairoBox (v","KairoBox está actualizado (v") + res.LatestVersion + ").";
                        btnTxt.Text = txtClose;
                    }
                }));
            });
            // Escape closes the dialog, because there is no system close box.
            dlg.KeyDown += (s,e) => { if (e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };
            // ShowDialog blocks the caller until the dialog closes, and any callbacks that arrive
            // after that only update detached controls.
            shell.Child = sp; dlg.Content = shell; dlg.ShowDialog();
        }

        /// <summary>
        /// Shows the Chiaki-ng dialog: the button launches the client if its executable is found,
        /// and otherwise installs it from GitHub. The method returns without showing anything if
        /// the engine list has no entry whose Id is "chiaki".
        /// </summary>
        private void OpenPs5RemotePlayDialog()
        {
            var chiaki = EngineManager.GetAllEngines().Find(x => x.Id == "chiaki");
            if (chiaki == null) return;
            Window dlg = new Window
            {
                Title = "PS5 Remote Play (Chiaki-ng)",
                Width = 520, Height = 330,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                ResizeMode = ResizeMode.NoResize, Background = new SolidColorBrush(Color.FromArgb(255, 9, 13, 22)),
                Foreground = Brushes.White, FontFamily = FontBody
            };
            Border shell = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(255, 42, 74, 122)), BorderThickness = new Thickness(1), Padding = new Thickness(24) };
            StackPanel sp = new StackPanel();
            DockPanel titleDock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            titleDock.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch {} };
            TextBlock lH = new TextBlock { FontFamily = FontDisplay, Text = "PS5 Remote Play (Chiaki-ng • 1080p 60 FPS)", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Border closeBtn = new Border {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = new SolidColorBrush(Color.FromArgb(55,255,255,255)),
                Cursor = Cursors.Hand,
                Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            closeBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            DockPanel.SetDock(closeBtn, Dock.Right);
            titleDock.Children.Add(closeBtn);
            titleDock.Children.Add(lH);
            sp.Children.Add(titleDock);
            sp.Children.Add(new TextBlock { Text = StoreL("Qeyd: PS5 oyunları PC-də birbaşa emulyasiya olunmur — bu rejim real PS5/PS4 konsolunuzu Wi-Fi/LAN üzərindən 1080p 60 FPS HDR + DualSense Haptics ilə PC ekranına yayımlayır (Remote Play):\n\n1. PS5-də: Settings → System → Remote Play → Enable Remote Play\n2. PC və PS5 eyni şəbəkədə olsun (və ya PSN hesabı ilə qoşulun)\n3. Aşağıdakı düymə ilə Chiaki-ng-i quraşdırıb başladın", "Note: PS5 games are not emulated locally on PC — this mode streams your real PS5/PS4 console over Wi-Fi/LAN at 1080p 60 FPS HDR with DualSense Haptics (Remote Play):\n\n1. On PS5: Settings → System → Remote Play → Enable Remote Play\n2. Keep PC and PS5 on the same network (or sign in via PSN)\n3. Install and launch Chiaki-ng using the button below", "Not: PS5 oyunları PC'de doğrudan emüle edilmez — bu mod gerçek PS5/PS4 konsolunuzu Wi-Fi/LAN üzerinden 1080p 60 FPS HDR + DualSense ile PC'ye aktarır (Remote Play):\n\n1. PS5'te: Ayarlar → Sistem → Uzaktan Oynatma → Etkinleştir\n2. PC ve PS5 aynı ağda olsun (veya PSN ile bağlanın)\n3. Aşağıdaki düğme ile Chiaki-ng kurup başlatın", "Примечание: игры PS5 не эмулируются локально на ПК — этот режим транслирует вашу реальную PS5/PS4 по Wi-Fi/LAN в 1080p 60 FPS HDR с DualSense (Remote Play):\n\n1. На PS5: Настройки → Система → Дистанционная игра → Включить\n2. ПК и PS5 должны быть в одной сети (или вход через PSN)\n3. Установите и запустите Chiaki-ng кнопкой ниже", "Nota: los juegos de PS5 no se emulan localmente en PC — este modo transmite tu consola PS5/PS4 real por Wi-Fi/LAN a 1080p 60 FPS HDR con DualSense (Remote Play):\n\n1. En PS5: Ajustes → Sistema → Uso a distancia → Activar\n2. Mantén el PC y la PS5 en la misma red (o usa PSN)\n3. Instala e inicia Chiaki-ng con el botón inferior"), Foreground = new SolidColorBrush(Color.FromArgb(255, 168, 184, 210)), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
            // An empty or null path means the client is not installed. This only sets the initial
            // text and colors, because each click looks the path up again.
            string chiakiExe = EngineManager.FindEngineExe(baseDir, chiaki);
            bool installed = !string.IsNullOrEmpty(chiakiExe);
            string txtLaunchPs5 = StoreL("PS5 Remote Play Başlat","Launch PS5 Remote Play","PS5 Remote Play Başlat","Запустить PS5 Remote Play","Iniciar PS5 Remote Play");
            string txtDownloadChiaki = StoreL("Chiaki-ng Endir & Quraşdır","Download & Install Chiaki-ng","Chiaki-ng İndir & Kur","Скачать и установить Chiaki-ng","Descargar e Instalar Chiaki-ng");
            // The status color and the button color both follow installed: green when the client
            // is ready, the accent colors when it is not.
            TextBlock lblStat = new TextBlock {
                Text = installed ? StoreL("Status: Chiaki-ng hazırdır (engines\\chiaki)","Status: Chiaki-ng ready (engines\\chiaki)","Durum: Chiaki-ng hazır (engines\\chiaki)","Статус: Chiaki-ng готов (engines\\chiaki)","Estado: Chiaki-ng listo (engines\\chiaki)") : StoreL("Status: Chiaki-ng quraşdırılmayıb (1 kliklə rəsmi GitHub-dan endiriləcək)","Status: Chiaki-ng not installed (1-click download from GitHub)","Durum: Chiaki-ng kurulu değil (GitHub'dan tek tıkla indirilecek)","Статус: Chiaki-ng не установлен (скачается с GitHub в 1 клик)","Estado: Chiaki-ng no instalado (descarga en 1 clic desde GitHub)"),
                Foreground = new SolidColorBrush(installed ? Color.FromArgb(255, 76, 226, 162) : SwitchFocus),
                FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10)
            };
            ProgressBar pb = new ProgressBar { Height = 5, Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12), Foreground = new SolidColorBrush(SwitchFocus), Background = new SolidColorBrush(Color.FromArgb(255, 28, 36, 52)), BorderThickness = new Thickness(0) };
            TextBlock btnTxt = new TextBlock { Text = installed ? txtLaunchPs5 : txtDownloadChiaki, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Border btnAct = new Border { Height = 38, CornerRadius = new CornerRadius(19), Background = new SolidColorBrush(installed ? Color.FromArgb(255, 0, 148, 96) : SonyCobalt), Cursor = Cursors.Hand, Child = btnTxt };
            // Guards against starting a second install while one is in progress. Launching does
            // not set it.
            bool busy = false;
            btnAct.MouseLeftButtonUp += (s, e) => {
                if (busy) return;
                // Resolved again on every click, so a client extracted by hand after the release
                // page opened (the "Recheck" state) is picked up without reopening the dialog.
                string ex = EngineManager.FindEngineExe(baseDir, chiaki);
                if (!string.IsNullOrEmpty(ex))
                {
                    try
                    {
                        ConsoleSfx.PlayLaunch(host);
                        // The working directory is set to the executable's own folder, so files
                        // the client opens by relative path resolve next to it.
                        var psi = new ProcessStartInfo(ex); psi.WorkingDirectory = Path.GetDirectoryName(ex);
                        // The dialog closes only if Process.Start did not throw. A launch failure
                        // leaves it open with the error message in the status line.
                        Process.Start(psi); dlg.Close();
                    }
                    catch (Exception ex2) { lblStat.Text = StoreL("Başlatma xətası: ","Launch error: ","Başlatma hatası: ","Ошибка запуска: ","Error al iniciar: ") + ex2.Message; }
                    return;
                }
                busy = true; pb.Visibility = Visibility.Visible; btnTxt.Text = StoreL("Endirilir...","Downloading...","İndiriliyor...","Загрузка...","Descargando...");
                // Progress reports carry both a percentage and a message. The message is shown
                // after a "Status: " prefix that is not localized.
                EngineManager.InstallFromGitHubAsync(baseDir, chiaki, (pct, msg) => {
                    dlg.Dispatcher.BeginInvoke(new Action(() => { pb.Value = pct; lblStat.Text = "Status: " + msg; }));
                }, (ok, msg) => {
                    dlg.Dispatcher.BeginInvoke(new Action(() => {
                        // Clearing busy and hiding the bar happen on every outcome, so the button
                        // can be used again after success, failure or fallback.
                        busy = false; pb.Visibility = Visibility.Collapsed;
                        // On success the dialog switches to its launch state, and the next click
                        // finds the executable and starts it. The "OPEN_URL" message is a special
                        // failure: it opens chiaki.OfficialUrl in a separate process and asks the
                        // user to extract the client into engines\chiaki, while any other message
                        // is shown as an error.
                        if (ok) { lblStat.Text = StoreL("Status: Chiaki-ng uğurla quraşdırıldı!","Status: Chiaki-ng installed successfully!","Durum: Chiaki-ng başarıyla kuruldu!","Статус: Chiaki-ng успешно установлен!","Estado: ¡Chiaki-ng instalado con éxito!"); lblStat.Foreground = new SolidColorBrush(Color.FromArgb(255, 76, 226, 162)); btnTxt.Text = txtLaunchPs5; btnAct.Background = new SolidColorBrush(Color.FromArgb(255, 0, 148, 96)); }
                        else { if (msg == "OPEN_URL") { lblStat.Text = StoreL("Rəsmi buraxılış səhifəsi açıldı — engines\\chiaki qovluğuna çıxarın.","Official release page opened — extract into engines\\chiaki.","Resmi sürüm sayfası açıldı — engines\\chiaki klasörüne çıkarın.","Открыта страница релиза — распакуйте в engines\\chiaki.","Página oficial abierta — extrae en engines\\chiaki."); btnTxt.Text = StoreL("Yenidən Yoxla","Recheck","Tekrar Kontrol Et","Проверить снова","Comprobar de nuevo"); try { Process.Start(chiaki.OfficialUrl); } catch {} } else { lblStat.Text = StoreL("Xəta: ","Error: ","Hata: ","Ошибка: ","Error: ") + msg; btnTxt.Text = StoreL("Yenidən cəhd et","Retry","Tekrar dene","Повторить","Reintentar"); } }
                    }));
                });
            };
            sp.Children.Add(lblStat); sp.Children.Add(pb); sp.Children.Add(btnAct);
            dlg.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) dlg.Close(); };
            // The previous pad handler is saved so it can be restored when this dialog closes.
            var __ps5PrevH = activeModalPadHandler;
            // Only the "BACK" command is acted on, and it closes the dialog. Other commands are
            // ignored while this handler is active.
            Action<string> handlePs5Nav = cmd => { if (cmd=="BACK") dlg.Close(); };
            activeModalPadHandler = handlePs5Nav;
            // The previous handler is restored only if the active one is still this dialog's, so a
            // handler installed by another dialog in the meantime is not overwritten.
            dlg.Closed += (s,e) => { if(activeModalPadHandler==handlePs5Nav) activeModalPadHandler=__ps5PrevH; };
            // The pad handler is installed before ShowDialog, because the call blocks until the
            // dialog closes.
            shell.Child = sp; dlg.Content = shell; dlg.ShowDialog();
        }
    }
}
