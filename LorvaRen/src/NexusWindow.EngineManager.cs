/*
 * Builds and shows a borderless modal dialog that lists every HD engine from
 * EngineManager.GetAllEngines. Each engine gets a row with its install status, a progress bar, a
 * launch button and one action button that either installs or opens the engine's folder. Installs
 * run through EngineManager.InstallFromGitHubAsync, and its progress and completion callbacks are
 * queued onto the dialog's dispatcher before they touch any row control. A toggle flips the shared
 * hdNativeWindowMode field and saves it with SaveHdLaunchMode. While the dialog is open it takes
 * over activeModalPadHandler so a "BACK" pad command closes it, and it hands the handler back when
 * it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // ---- Engine Manager UI ----
        private void OpenEngineManagerDialog()
        {
            // A comma-separated family name is a fallback list in WPF, so Segoe UI is used where
            // the first face is not installed; it is applied to the title and to each engine name.
            System.Windows.Media.FontFamily mono = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
            // With WindowStyle.None there is no system title bar or close box, so moving and
            // closing are provided by the custom title row, its close button and the Escape key.
            // Owner plus CenterOwner places the dialog over this window.
            Window dlg = new Window
            {
                Title = StoreL("KairoBox HD Mühərrik Meneceri", "KairoBox HD Engine Manager", "KairoBox HD Motor Yöneticisi", "Менеджер HD движков KairoBox", "Gestor de Motores HD KairoBox"),
                Width = 740,
                Height = 560,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = System.Windows.Media.Brushes.Black,
                Foreground = System.Windows.Media.Brushes.White,
                FontFamily = FontBody
            };
            // This outer border draws the dialog's only visible edge, since the window itself has
            // no chrome.
            Border root = new Border { Background= System.Windows.Media.Brushes.Black, BorderBrush=new SolidColorBrush(Color.FromArgb(255,24,28,36)), BorderThickness=new Thickness(1), Padding=new Thickness(22,18,22,18) };
            Grid rootGrid = new Grid();
            // Rows are the title bar, then the description and launch-mode block, then a star row
            // so the engine list fills the remaining height and scrolls.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            DockPanel titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // DragMove throws if the left button is no longer pressed when it runs, so the
            // exception is swallowed.
            titleRow.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            TextBlock title = new TextBlock { FontFamily=mono, Text=StoreL("HD Mühərrik Meneceri (PS2 / PS3 / PS4 / Xbox / Switch / Wii U)","HD Engine Manager (PS2 / PS3 / PS4 / Xbox / Switch / Wii U)","HD Motor Yöneticisi (PS2 / PS3 / PS4 / Xbox / Switch / Wii U)","Менеджер HD движков (PS2 / PS3 / PS4 / Xbox / Switch / Wii U)","Gestor de Motores HD (PS2 / PS3 / PS4 / Xbox / Switch / Wii U)"), FontSize=16.5, FontWeight=FontWeights.SemiBold, Foreground=System.Windows.Media.Brushes.White, VerticalAlignment=VerticalAlignment.Center };
            StackPanel engineHeaderToolsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Border biosBtn = new Border { Height=28, Padding=new Thickness(11,0,11,0), CornerRadius=new CornerRadius(6), Margin=new Thickness(0,0,8,0), Background=new SolidColorBrush(Color.FromArgb(255,16,19,26)), BorderBrush=new SolidColorBrush(Color.FromArgb(255,34,40,52)), BorderThickness=new Thickness(1), Cursor=Cursors.Hand, Child = new TextBlock { Text=StoreL("BIOS Yoxlayıcı (MD5)","BIOS Checker (MD5)","BIOS Kontrol (MD5)","Проверка BIOS (MD5)","Verificar BIOS (MD5)"), FontSize=11.5, FontWeight=FontWeights.SemiBold, Foreground=new SolidColorBrush(Color.FromArgb(255,210,218,232)), VerticalAlignment=VerticalAlignment.Center } };
            // Handled stops the press from bubbling up to titleRow, where it would otherwise start
            // a window drag.
            biosBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; OpenBiosValidatorDialog(); };
            Border engineCloseBtn = new Border { Width=28, Height=28, CornerRadius=new CornerRadius(6), Background=new SolidColorBrush(Color.FromArgb(255,16,19,26)), BorderBrush=new SolidColorBrush(Color.FromArgb(255,34,40,52)), BorderThickness=new Thickness(1), Cursor=Cursors.Hand, Child = new TextBlock { FontFamily=new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Text="\uE8BB" , FontSize=10.5, Foreground=System.Windows.Media.Brushes.White, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center } };
            // Handled is set for the same reason as on the BIOS button: the close button sits
            // inside the draggable title row.
            engineCloseBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            engineHeaderToolsPanel.Children.Add(biosBtn);
            engineHeaderToolsPanel.Children.Add(engineCloseBtn);
            // DockPanel fills its remaining space with the last child added. The tools panel is
            // docked right and added first, and the title is added last to take the rest; swapping
            // the two Add calls changes the layout.
            DockPanel.SetDock(engineHeaderToolsPanel, Dock.Right);
            titleRow.Children.Add(engineHeaderToolsPanel);
            titleRow.Children.Add(title);
            Grid.SetRow(titleRow, 0);
            rootGrid.Children.Add(titleRow);
            StackPanel sub = new StackPanel { Margin = new Thickness(0,0,0,12) };
            sub.Children.Add(new TextBlock { Text = StoreL("Rəsmi açıq mənbəli HD konsol mühərriklərini 1 kliklə endirib engines\\ qovluğuna quraşdırın.","Download and install official open-source HD console engines into engines\\ in 1 click.","Resmi açık kaynak HD konsol motorlarını tek tıkla engines\\ klasörüne kurun.","Установите официальные HD-движки консолей в папку engines\\ в один клик.","Descarga e instala motores HD oficiales de código abierto en engines\\ con 1 clic."),
                Foreground = new SolidColorBrush(Color.FromArgb(255,120,130,148)), FontSize=12, Margin=new Thickness(0,0,0,8) });
            Border modeWrap = new Border { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(255, 8, 9, 12)), BorderBrush = new SolidColorBrush(Color.FromArgb(255, 22, 25, 34)), BorderThickness = new Thickness(1), Padding = new Thickness(12,8,12,8) };
            DockPanel modeDock = new DockPanel();
            TextBlock modeToggleLbl = new TextBlock { FontSize=11.5, FontWeight=FontWeights.SemiBold, Foreground=System.Windows.Media.Brushes.White, VerticalAlignment=VerticalAlignment.Center };
            Border modeToggleBtn = new Border { Height=26, Padding=new Thickness(11,0,11,0), CornerRadius=new CornerRadius(6), BorderThickness=new Thickness(1), Cursor=Cursors.Hand, Child=modeToggleLbl };
            // paintMode derives the label text, background and border colour from
            // hdNativeWindowMode. It runs once now for the starting state and again after every
            // toggle.
            Action paintMode = new Action(() => {
                modeToggleLbl.Text = hdNativeWindowMode ? StoreL("Öz Pəncərəsində (Native / Vulkan)","Native Window (Vulkan Safe)","Kendi Penceresinde (Native)","Отдельное окно (Native)","Ventana Nativa (Vulkan)") : StoreL("KairoBox Daxilində (Docked)","Docked Inside KairoBox","KairoBox İçinde (Docked)","Внутри KairoBox (Docked)","Integrado en KairoBox");
                modeToggleBtn.Background = new SolidColorBrush(hdNativeWindowMode ? Color.FromArgb(255, 16, 28, 22) : Color.FromArgb(255, 16, 19, 26));
                modeToggleBtn.BorderBrush = new SolidColorBrush(hdNativeWindowMode ? Color.FromArgb(255, 34, 197, 94) : NintendoRed);
            });
            paintMode();
            // The toggle flips the shared field, saves it, then repaints, so the button always
            // matches the saved value.
            modeToggleBtn.MouseLeftButtonUp += (s, e) => { hdNativeWindowMode = !hdNativeWindowMode; SaveHdLaunchMode(); paintMode(); };
            // The same dock order applies here: the button docks right and the trimmed caption
            // fills what is left.
            DockPanel.SetDock(modeToggleBtn, Dock.Right);
            modeDock.Children.Add(modeToggleBtn);
            modeDock.Children.Add(new TextBlock { Text = StoreL("HD Mühərrik Açılış Rejimi (PS3/PS2/Switch/Xbox stabil çıxış):","HD Engine Launch Mode (PS3/PS2/Switch/Xbox stability):","HD Motor Başlatma Modu (kararlılık):","Режим запуска HD-движков:","Modo de lanzamiento HD:"), Foreground = new SolidColorBrush(Color.FromArgb(255,158,168,186)), FontSize=11.5, VerticalAlignment=VerticalAlignment.Center, TextTrimming=TextTrimming.CharacterEllipsis, Margin=new Thickness(0,0,10,0) });
            modeWrap.Child = modeDock;
            sub.Children.Add(modeWrap);
            Grid.SetRow(sub, 1);
            rootGrid.Children.Add(sub);
            StackPanel engList = new StackPanel();
            // Localized labels are resolved once through StoreL and then reused by the closures of
            // every engine row.
            string txtInstalled = StoreL("Quraşdırılıb", "Installed", "Kurulu", "Установлено", "Instalado");
            string txtNotInstalled = StoreL("Quraşdırılmayıb", "Not installed", "Kurulu değil", "Не установлено", "No instalado");
            string txtOpenFolder = StoreL("Qovluğu Aç", "Open Folder", "Klasörü Aç", "Открыть папку", "Abrir Carpeta");
            string txtInstall = StoreL("Endir & Qur", "Download", "İndir & Kur", "Скачать", "Descargar");
            string txtDownloading = StoreL("Endirilir...", "Downloading...", "İndiriliyor...", "Загрузка...", "Descargando...");
            string txtOfficialSite = StoreL("Rəsmi Sayt", "Official Site", "Resmi Site", "Офиц. сайт", "Sitio Oficial");
            string txtRetry = StoreL("Yenidən cəhd", "Retry", "Tekrar dene", "Повторить", "Reintentar");
            string txtErr = StoreL("Xəta: ", "Error: ", "Hata: ", "Ошибка: ", "Error: ");
            // One row is built per engine spec. The installed state read on the next lines only
            // sets the row's starting look; the click handler checks it again.
            foreach (HdEngineSpec spec in EngineManager.GetAllEngines())
            {
                // Each row's handlers capture their own cap, stTxt, pb, launchBtn, btnLbl and
                // busy, so rows update independently of each other.
                HdEngineSpec cap = spec;
                bool inst = EngineManager.IsInstalled(baseDir, cap);
                Border row = new Border { CornerRadius=new CornerRadius(9), Background=new SolidColorBrush(Color.FromArgb(255,8,9,12)), BorderBrush=new SolidColorBrush(Color.FromArgb(255,22,25,34)), BorderThickness=new Thickness(1), Padding=new Thickness(14,10,14,10), Margin=new Thickness(0,0,4,7) };
                Grid rg = new Grid();
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                StackPanel mid = new StackPanel { VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(0,0,14,0) };
                mid.Children.Add(new TextBlock { FontFamily = mono, Text = cap.Name, FontSize=13.5, FontWeight=FontWeights.SemiBold, Foreground=System.Windows.Media.Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                // For Consoles "X" and FolderName "Y", an installed engine reads "X  •  Installed
                // (engines\Y)", and an engine that is not installed reads "X  •  Not installed".
                TextBlock stTxt = new TextBlock { Text = cap.Consoles + "  •  " + (inst ? txtInstalled + " (engines\\" + cap.FolderName + ")" : txtNotInstalled), FontSize=11.5, Foreground=new SolidColorBrush(inst ? Color.FromArgb(255,52,211,153) : Color.FromArgb(255,120,130,148)), Margin=new Thickness(0,3,0,0), TextTrimming=TextTrimming.CharacterEllipsis };
                // The range 0–100 matches the percentage that the progress callback passes. The
                // bar stays collapsed until a download starts.
                ProgressBar pb = new ProgressBar { Height=3.5, Minimum=0, Maximum=100, Visibility=Visibility.Collapsed, Margin=new Thickness(0,6,0,0), Foreground=new SolidColorBrush(NintendoRed), Background=new SolidColorBrush(Color.FromArgb(255,22,25,34)), BorderThickness=new Thickness(0) };
                mid.Children.Add(stTxt);
                mid.Children.Add(pb);
                Grid.SetColumn(mid, 0);
                rg.Children.Add(mid);
                StackPanel btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment=VerticalAlignment.Center };
                // The launch button starts out shown only for engines installed when the dialog
                // opens; a successful install reveals it later.
                Border launchBtn = new Border { Height=29, Padding=new Thickness(12,0,12,0), CornerRadius=new CornerRadius(6), Margin=new Thickness(0,0,6,0), Background=new SolidColorBrush(Color.FromArgb(255,14,17,24)), BorderBrush=new SolidColorBrush(Color.FromArgb(255,34,40,52)), BorderThickness=new Thickness(1), Cursor=Cursors.Hand, Visibility=inst?Visibility.Visible:Visibility.Collapsed, Child=new TextBlock { Text=StoreL("Başlat","Launch","Başlat","Запустить","Abrir"), Foreground=System.Windows.Media.Brushes.White, FontWeight=FontWeights.SemiBold, FontSize=11.5, VerticalAlignment=VerticalAlignment.Center } };
                launchBtn.MouseLeftButtonUp += (s, e) => {
                    // The executable path comes from EngineManager.FindEngineExe. A null, empty or
                    // missing path makes the click do nothing.
                    string exe = EngineManager.FindEngineExe(baseDir, cap);
                    if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                    {
                        try
                        {
                            // Only the engine whose Id is "shadps4" gets the "-b" argument; every
                            // other engine starts with no arguments.
                            string args = (cap.Id == "shadps4") ? "-b" : "";
                            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                            // The working directory is set to the executable's folder, so relative
                            // paths the engine uses resolve next to it.
                            psi.WorkingDirectory = Path.GetDirectoryName(exe);
                            psi.UseShellExecute = false;
                            // Any failure to start the process is swallowed without any message to
                            // the user.
                            Process.Start(psi);
                        }
                        catch { }
                    }
                };
                btns.Children.Add(launchBtn);
                TextBlock btnLbl = new TextBlock { Text = inst ? txtOpenFolder : txtInstall, Foreground=System.Windows.Media.Brushes.White, FontWeight=FontWeights.SemiBold, FontSize=11.5, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center };
                Border actBtn = new Border { Height=29, MinWidth=98, Padding=new Thickness(12,0,12,0), CornerRadius=new CornerRadius(6), Background=new SolidColorBrush(inst?Color.FromArgb(255,14,24,20):Color.FromArgb(255,16,19,26)), BorderBrush=new SolidColorBrush(inst?Color.FromArgb(255,34,197,94):Color.FromArgb(255,42,48,64)), BorderThickness=new Thickness(1), Cursor=Cursors.Hand, Child=btnLbl };
                // busy is per row and blocks repeat clicks on this button while its download runs.
                // Other rows can still start their own downloads.
                bool busy = false;
                actBtn.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
                    if (busy) return;
                    // Install state is checked again here because the row may have been installed
                    // since the dialog was built.
                    if (EngineManager.IsInstalled(baseDir, cap))
                    {
                        // For an installed engine, Explorer opens on the engine directory and no
                        // download is attempted.
                        try { Process.Start("explorer.exe", EngineManager.GetEngineDir(baseDir, cap)); } catch { }
                        return;
                    }
                    // busy is set before the async call starts, so a second click arriving right
                    // away is ignored.
                    busy = true; pb.Visibility=Visibility.Visible; btnLbl.Text=txtDownloading;
                    // The progress callback may run off the UI thread. BeginInvoke queues the
                    // update onto the dialog's dispatcher, writes pct into the bar and replaces
                    // the status line with msg.
                    EngineManager.InstallFromGitHubAsync(baseDir, cap, delegate(int pct, string msg) {
                        dlg.Dispatcher.BeginInvoke(new System.Action(() => { pb.Value = pct; stTxt.Text = msg; }));
                    }, delegate(bool ok, string msg) {
                        dlg.Dispatcher.BeginInvoke(new System.Action(() => {
                            busy=false; pb.Visibility=Visibility.Collapsed;
                            if (ok)
                            {
                                // On success the row is repainted as installed, the action label
                                // becomes Open Folder, and the launch button is revealed.
                                stTxt.Text=txtInstalled + " (engines\\" + cap.FolderName + ")"; stTxt.Foreground=new SolidColorBrush(Color.FromArgb(255,76,226,162));
                                btnLbl.Text=txtOpenFolder; actBtn.Background=new SolidColorBrush(Color.FromArgb(255,0,148,96));
                                launchBtn.Visibility = Visibility.Visible;
                            }
                            else if (msg == "OPEN_URL")
                            {
                                // "OPEN_URL" means the engine is not installed automatically. The
                                // status tells the user to download it manually into its engines
                                // folder, and the button label changes.
                                stTxt.Text = StoreL("Rəsmi saytdan endirilib engines\\", "Download from official site into engines\\", "Resmi siteden indirip engines\\", "Скачайте с офиц. сайта в engines\\", "Descarga desde el sitio oficial en engines\\") + cap.FolderName;
                                btnLbl.Text = txtOfficialSite;
                                // cap.OfficialUrl is handed to Process.Start, and a failure to
                                // open it is ignored.
                                try { Process.Start(cap.OfficialUrl); } catch { }
                            }
                            else
                            {
                                // Any other result shows msg after the localized error prefix. The
                                // label changes to Retry, and the next click runs the install
                                // again because the engine is still not installed.
                                stTxt.Text = txtErr + msg;
                                btnLbl.Text=txtRetry;
                            }
                        }));
                    });
                };
                btns.Children.Add(actBtn);
                Grid.SetColumn(btns, 1);
                rg.Children.Add(btns);
                row.Child = rg;
                engList.Children.Add(row);
            }
            // The list sits in a scroll viewer that shows a vertical bar only when the rows
            // overflow the star row.
            ScrollViewer engScroll = new ScrollViewer { VerticalScrollBarVisibility=ScrollBarVisibility.Auto, Content=engList };
            ApplyModernScrollBarStyle(engScroll, true);
            Grid.SetRow(engScroll, 2);
            rootGrid.Children.Add(engScroll);
            // Escape closes the dialog, just like the close button and the pad "BACK" command.
            dlg.KeyDown += new KeyEventHandler((s,e)=>{ if(e.Key==Key.Escape) dlg.Close(); });
            // The current pad handler is saved so it can be restored when this dialog closes.
            Action<string> prev = this.activeModalPadHandler;
            // Pad commands other than "BACK" are ignored while this dialog is open.
            Action<string> handleEngNav = (cmd) => {
                if (cmd == "BACK") { dlg.Close(); return; }
            };
            activeModalPadHandler = handleEngNav;
            // The previous handler is restored only if this dialog's handler is still the active
            // one, so a handler installed later by a nested dialog is not overwritten.
            dlg.Closed += (s,e) => { if (activeModalPadHandler == handleEngNav) activeModalPadHandler = prev; };
            root.Child = rootGrid;
            dlg.Content = root;
            // ShowDialog blocks until the dialog closes. The Closed handler has already restored
            // the pad handler by the time this method returns.
            dlg.ShowDialog();
        }
    }
}
