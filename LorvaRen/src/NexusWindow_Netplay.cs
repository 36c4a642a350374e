/*
 * Builds and shows a borderless modal netplay dialog owned by this window, with buttons for
 * hosting, joining, state sync and disconnecting, each wired to host.Netplay. Every action writes
 * its result into one shared status label. A 400 ms timer then keeps overwriting that label from
 * StatusText and PingMs while the dialog is open. Gamepad commands reach the dialog through
 * activeModalPadHandler, which is set before the dialog opens and cleared on close only if this
 * dialog still owns it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        private void OpenNetplayDialog()
        {
            // With no host or no Netplay object the method returns before any window is created,
            // so nothing is shown.
            if (host == null || host.Netplay == null) return;

            // WindowStyle.None removes the title bar and system close button, so the header drag,
            // the round close glyph, Escape and the pad BACK command are the only ways to move or
            // close it.
            Window dlg = new Window
            {
                Title = "KairoBox Netplay (2P Co-op)",
                Width = 480,
                Height = 340,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromArgb(255, 11, 15, 24)),
                Foreground = Brushes.White,
                FontFamily = FontBody
            };

            Border border = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 48, 64, 92)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(22)
            };

            StackPanel sp = new StackPanel();
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // DragMove can throw if the left button is no longer down when it runs; the empty
            // catch keeps a header press from surfacing as an unhandled exception.
            header.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };

            TextBlock title = new TextBlock { FontFamily = FontDisplay, Text = StoreL("Şəbəkə Üzərindən Birgə Oyun (Netplay)", "Network Co-op Play (Netplay)", "Ağ Üzerinden Co-op (Netplay)", "Сетевая игра 2P (Netplay)", "Juego Cooperativo en Red (Netplay)"), FontSize = 16.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Border closeBtn = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                Background = new SolidColorBrush(Color.FromArgb(55, 255, 255, 255)),
                Cursor = Cursors.Hand,
                Child = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            // Marking the press handled stops it from bubbling up to the header, whose handler
            // would otherwise call DragMove on a window that is closing.
            closeBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            // The DockPanel fills its last child by default, so closeBtn must be added before
            // title: it docks right and the title takes the remaining width.
            DockPanel.SetDock(closeBtn, Dock.Right);

            header.Children.Add(closeBtn);
            header.Children.Add(title);
            sp.Children.Add(header);

            // Every handler below captures lblStatus, and it is the dialog's only feedback
            // channel, so later writes simply replace earlier ones.
            TextBlock lblStatus = new TextBlock { Text = "Status: " + host.Netplay.StatusText, Foreground = new SolidColorBrush(SwitchFocus), FontWeight = FontWeights.SemiBold, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 10) };
            sp.Children.Add(lblStatus);

            // The LAN IP is read once when the dialog opens and is not refreshed. The port shown
            // here is the same literal passed to StartHost and JoinHost, so all of them must
            // change together.
            TextBlock lblLanIp = new TextBlock { Text = StoreL("Sənin LAN IP ünvanın:  ", "Your LAN IP address:  ", "LAN IP adresin:  ", "Ваш LAN IP-адрес:  ", "Tu dirección IP LAN:  ") + host.Netplay.GetLocalLanIp() + "  (Port: 55435)", Foreground = new SolidColorBrush(Color.FromArgb(255, 168, 184, 208)), FontSize = 12, Margin = new Thickness(0, 0, 0, 12) };
            sp.Children.Add(lblLanIp);

            Border btnHost = new Border
            {
                Height = 36, CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(SonyCobalt),
                Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 14),
                Child = new TextBlock { Text = StoreL("Otaq Yarat — Host (Player 1)", "Create Room — Host (Player 1)", "Oda Kur — Host (Oyuncu 1)", "Создать комнату — Хост (Игрок 1)", "Crear Sala — Host (Jugador 1)"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            btnHost.MouseLeftButtonUp += (s, e) => {
                // The status label is refreshed right after StartHost, so it shows whatever
                // StatusText holds at that instant; the poll timer picks up later changes.
                host.Netplay.StartHost(55435);
                lblStatus.Text = "Status: " + host.Netplay.StatusText;
            };
            sp.Children.Add(btnHost);

            sp.Children.Add(new TextBlock { Text = StoreL("Dostunun IP ünvanına qoşul (Player 2):", "Join friend's IP address (Player 2):", "Arkadaşının IP adresine bağlan (Oyuncu 2):", "Подключиться к IP друга (Игрок 2):", "Conectar a la IP de tu amigo (Jugador 2):"), Foreground = new SolidColorBrush(Color.FromArgb(255, 168, 184, 208)), FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });

            // The three columns are a star-width address box, a fixed 8 px gap and an auto-sized
            // column that fits the Join button.
            Grid gridJ = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            gridJ.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridJ.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            gridJ.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The address box starts with a prefilled address that the user is expected to
            // overwrite.
            TextBox tbIp = new TextBox
            {
                Text = "192.168.1.100",
                Height = 34,
                Background = new SolidColorBrush(Color.FromArgb(255, 22, 28, 42)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 58, 74, 102)),
                Padding = new Thickness(10, 6, 10, 6),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };

            Border btnJoin = new Border
            {
                Height = 34, Padding = new Thickness(18, 0, 18, 0),
                CornerRadius = new CornerRadius(17),
                Background = new SolidColorBrush(Color.FromArgb(255, 0, 154, 102)),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Qoşul (P2)", "Join (P2)", "Bağlan (P2)", "Войти (P2)", "Unirse (P2)"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            btnJoin.MouseLeftButtonUp += (s, e) => {
                // Only surrounding whitespace is removed; the address goes to JoinHost without any
                // validation in this method.
                host.Netplay.JoinHost(tbIp.Text.Trim(), 55435);
                lblStatus.Text = "Status: " + host.Netplay.StatusText;
            };

            Grid.SetColumn(tbIp, 0);
            Grid.SetColumn(btnJoin, 2);
            gridJ.Children.Add(tbIp);
            gridJ.Children.Add(btnJoin);
            sp.Children.Add(gridJ);

            Border btnSync = new Border
            {
                Height = 32, CornerRadius = new CornerRadius(16),
                Margin = new Thickness(0, 0, 0, 8),
                Background = new SolidColorBrush(Color.FromArgb(255, 22, 42, 68)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, 0, 180, 255)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("State Sinxronizasiya Et (Anti-Desync)", "Sync Savestate (Anti-Desync)", "Kayıt Senkronize Et (Anti-Desync)", "Синхронизация состояния (Anti-Desync)", "Sincronizar Estado (Anti-Desync)"), Foreground = new SolidColorBrush(Color.FromArgb(255, 118, 212, 255)), FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            btnSync.MouseLeftButtonUp += (s, e) => {
                // Sync is refused until a peer is connected, and the reason is shown in place of
                // the status.
                if (!host.Netplay.IsPeerConnected)
                {
                    lblStatus.Text = "Status: " + StoreL("Əvvəlcə P2 qoşulmalıdır.", "Player 2 must connect first.", "Önce P2 bağlanmalıdır.", "Сначала должен подключиться P2.", "Primero debe conectarse el Jugador 2.");
                    return;
                }
                byte[] bytes = host.CaptureStateBytes();
                // A null or empty capture is treated as "no active retro game", and nothing is
                // queued.
                if (bytes != null && bytes.Length > 0)
                {
                    host.Netplay.QueueStateSync(bytes);
                    // Integer division rounds the size down: 1,536,000 bytes shows as 1500 KB, and
                    // anything under 1024 bytes shows as 0 KB.
                    lblStatus.Text = "Status: " + StoreL("Savestate göndərildi (", "Savestate sent (", "Kayıt gönderildi (", "Состояние отправлено (", "Estado enviado (") + (bytes.Length / 1024) + " KB)";
                }
                else
                {
                    lblStatus.Text = "Status: " + StoreL("Aktiv retro oyun yoxdur.", "No active retro game.", "Aktif retro oyun yok.", "Нет активной ретро-игры.", "No hay juego retro activo.");
                }
            };
            sp.Children.Add(btnSync);

            Border btnStop = new Border
            {
                Height = 32, CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(255, 62, 26, 36)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140, 230, 70, 90)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Bağlantını Kəs (Offline)", "Disconnect (Offline)", "Bağlantıyı Kes (Çevrimdışı)", "Отключиться (Офлайн)", "Desconectar (Offline)"), Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 140, 154)), FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            btnStop.MouseLeftButtonUp += (s, e) => {
                host.Netplay.Stop();
                // The label is set to a fixed "Offline" rather than StatusText; the next poll tick
                // replaces it with StatusText within 400 ms.
                lblStatus.Text = "Status: Offline";
            };
            sp.Children.Add(btnStop);

            // The DispatcherTimer ticks on the UI thread, so it can write lblStatus directly. The
            // ping is appended only while a peer is connected; otherwise the suffix is empty.
            System.Windows.Threading.DispatcherTimer poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            poll.Tick += (s, e) => {
                string pingStr = host.Netplay.IsPeerConnected ? ("  •  Ping: " + host.Netplay.PingMs + " ms") : "";
                lblStatus.Text = "Status: " + host.Netplay.StatusText + pingStr;
            };
            poll.Start();
            // Stopping the timer on close keeps it from ticking on, and from updating a label in a
            // window that is already gone.
            dlg.Closed += (s, e) => poll.Stop();

            dlg.KeyDown += (s, e) => {
                if (e.Key == Key.Escape) dlg.Close();
            };

            // Pad commands mirror the buttons: BACK closes, OK hosts and X disconnects. Any other
            // command is ignored, and joining has no pad command.
            Action<string> handleNetNav = (cmd) => {
                if (cmd == "BACK") dlg.Close();
                else if (cmd == "OK") { host.Netplay.StartHost(55435); lblStatus.Text = "Status: " + host.Netplay.StatusText; }
                else if (cmd == "X") { host.Netplay.Stop(); lblStatus.Text = "Status: Offline"; }
            };
            // This overwrites whatever pad handler was active before, so while the dialog is open
            // pad input goes only to handleNetNav.
            this.activeModalPadHandler = handleNetNav;
            // The reference check leaves a handler installed by some other modal after this one
            // untouched, and clears only the handler this dialog set.
            dlg.Closed += (s, e) => { if (this.activeModalPadHandler == handleNetNav) this.activeModalPadHandler = null; };

            border.Child = sp;
            dlg.Content = border;
            // ShowDialog blocks until the dialog closes, so the content must be attached before
            // this call.
            dlg.ShowDialog();
        }
    }
}
