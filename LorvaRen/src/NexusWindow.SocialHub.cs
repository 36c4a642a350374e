/*
 * Builds and shows a modal, borderless dialog for Discord presence settings and a shareable
 * profile summary for the current player. The status card reads the shared discordRpcEnabled flag
 * and the saved App ID file, and its handlers write both back, then push or clear presence through
 * DiscordRpc. The profile card formats the passed-in identity summary, total seconds and top
 * console into one text line, which the copy button puts on the clipboard. The export button
 * passes the same values, plus a playtime-sorted copy of allGames, to ExportWrappedShareCard.
 * Every control is built in code and attached to the window before ShowDialog blocks until the
 * dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Collections.Generic;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>
        /// idSummary supplies level, rank, XP and achievement counts, totalSecs is total playtime
        /// in seconds, and topConsole is shown as given. Nothing is returned: all effects come from
        /// the event handlers attached here while the modal dialog is open.
        /// </summary>
        private void OpenSocialHubDialog(IdentitySummary idSummary, long totalSecs, string topConsole)
        {
            var segoeBrowser = new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI");
            
            // WindowStyle.None removes the system title bar, so dragging, closing and Escape
            // handling are all added by hand further down. Owner plus CenterOwner centers the
            // dialog over this window.
            Window dlg = new Window 
            { 
                Title = "KairoBox Discord & Profile Hub", 
                Width = 680, Height = 520, 
                WindowStartupLocation = WindowStartupLocation.CenterOwner, 
                Owner = this, 
                Background = Brushes.Black, 
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize, 
                Foreground = Brushes.White,
                FontFamily = FontBody
                  };

            Border rootBorder = new Border 
            { 
                Background = Brushes.Black, 
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 24, 28, 36)), 
                BorderThickness = new Thickness(1), 
                Padding = new Thickness(22, 18, 22, 18) 
            };

            StackPanel rootStack = new StackPanel();

            // Header
            DockPanel headerPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // DragMove throws if the left button is no longer pressed by the time it runs, so the
            // empty catch keeps a quick click from raising an exception.
            headerPanel.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            
            StackPanel titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new Border { Width = 3, Height = 18, CornerRadius = new CornerRadius(1.5), Background = new System.Windows.Media.SolidColorBrush(NintendoRed), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            titleStack.Children.Add(new TextBlock { FontFamily = segoeBrowser, Text = "Discord Rich Presence & Profile Hub", FontSize = 16.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            
            Border closeBtnHeader = new Border 
            { 
                Width = 28, Height = 28, CornerRadius = new CornerRadius(5),
                Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 16, 19, 26)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 34, 40, 52)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Text = "\uE8BB", FontSize = 10.5, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Marking the event handled keeps a press on the close button from also being taken as
            // a drag start by the header it sits in.
            closeBtnHeader.MouseLeftButtonDown += (s, e) => { e.Handled = true; dlg.Close(); };
            // Order of children matters in a DockPanel: the right-docked close button is added
            // first, and the title stack, added last, fills the remaining width.
            DockPanel.SetDock(closeBtnHeader, Dock.Right);
            headerPanel.Children.Add(closeBtnHeader);
            
            headerPanel.Children.Add(titleStack);
            rootStack.Children.Add(headerPanel);

            rootStack.Children.Add(new TextBlock 
            { 
                Text = StoreL("Discord masaüstü tətbiqinə canlı oyun statusu göndərin və KairoBox profil kartınızı paylaşın.", "Broadcast live gameplay status to Discord Desktop and share your KairoBox gamer card.", "Discord masaüstü uygulamasına canlı oyun durumu gönderin ve KairoBox profil kartınızı paylaşın.", "Отправляйте статус игры в Discord Desktop и делитесь карточкой профиля KairoBox.", "Envía tu estado de juego en vivo a Discord Desktop y comparte tu tarjeta de KairoBox."), 
                Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 114, 124, 142)), 
                FontSize = 11.5, 
                TextWrapping = TextWrapping.Wrap, 
                Margin = new Thickness(0, 0, 0, 14) 
            });

            // Discord connection status card
            bool dRunning = DiscordRpc.IsDiscordRunning();
            // dRunning is read once when the dialog opens, so the status dot and text below do not
            // update if Discord starts or stops while the dialog is open.
            Border statusCard = new Border 
            { 
                CornerRadius = new CornerRadius(7),
                Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 8, 9, 12)), 
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 22, 25, 34)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };

            StackPanel statusStack = new StackPanel();
            
            // RPC Status Toggle
            DockPanel toggleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            Border rpcToggle = new Border { Height = 28, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            TextBlock rpcToggleTxt = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            rpcToggle.Child = rpcToggleTxt;

            // Reads discordRpcEnabled each time it runs, so calling it after any change to the
            // flag brings the text, background and border in line with the current value. It is
            // called once right away to set the initial look.
            Action paintRpcBtn = () =>
            {
                rpcToggleTxt.Text = discordRpcEnabled ? StoreL("RPC Aktivdir", "RPC Enabled", "RPC Aktif", "RPC Вкл.", "RPC Activo") : StoreL("RPC Söndürülüb", "RPC Disabled", "RPC Kapalı", "RPC Выкл.", "RPC Inactivo");
                rpcToggle.Background = new System.Windows.Media.SolidColorBrush(discordRpcEnabled ? Color.FromArgb(255, 16, 28, 22) : Color.FromArgb(255, 16, 19, 26));
                rpcToggle.BorderBrush = new System.Windows.Media.SolidColorBrush(discordRpcEnabled ? Color.FromArgb(255, 34, 197, 94) : Color.FromArgb(255, 42, 48, 64));
            };
            paintRpcBtn();

            // The order is flip, persist, repaint, then act. Turning it on sends a presence whose
            // detail line is built from the live allGames count, for example 42 games gives "42
            // Games • 60+ Consoles". Turning it off clears the presence. Neither async call is
            // awaited, so the click returns at once.
            rpcToggle.MouseLeftButtonUp += (s, e) =>
            {
                discordRpcEnabled = !discordRpcEnabled;
                SavePersonalizationSettings();
                paintRpcBtn();
                if (discordRpcEnabled)
                {
                    DiscordRpc.UpdatePresenceAsync(baseDir, "KairoBox Library", allGames.Count + " Games • 60+ Consoles", 0);
                }
                else
                {
                    DiscordRpc.ClearPresenceAsync();
                }
                ConsoleSfx.PlayTick(host);
            };
            // Docked right and added before statusLeft, so the status text takes the rest of the
            // row.
            DockPanel.SetDock(rpcToggle, Dock.Right);
            toggleRow.Children.Add(rpcToggle);

            StackPanel statusLeft = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            StackPanel statusRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            statusRow.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new System.Windows.Media.SolidColorBrush(dRunning ? Color.FromArgb(255, 34, 197, 94) : Color.FromArgb(255, 148, 163, 184)), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            statusRow.Children.Add(new TextBlock 
            { 
                FontFamily = segoeBrowser, 
                Text = dRunning ? StoreL("Discord Masaüstü Tapıldı (IPC Hazır)", "Discord Desktop Detected (IPC Ready)", "Discord Masaüstü Algılandı", "Discord Desktop найден", "Discord Desktop Detectado") : StoreL("Discord Masaüstü Açıq Deyil", "Discord Desktop Not Running", "Discord Masaüstü Kapalı", "Discord Desktop не запущен", "Discord Desktop no está abierto"), 
                FontSize = 13, 
                FontWeight = FontWeights.SemiBold, 
                Foreground = Brushes.White 
            });
            statusLeft.Children.Add(statusRow);
            
            statusLeft.Children.Add(new TextBlock 
            { 
                Text = StoreL("Named Pipe (discord-ipc-0..9) üzərindən sıfır CPU yükü ilə canlı status", "Zero-polling Named Pipe (discord-ipc-0..9) live activity sync", "Named Pipe üzerinden anlık durum senkronizasyonu", "Синхронизация активности через Named Pipe", "Sincronización en vivo vía Named Pipe"), 
                FontSize = 11, 
                Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 114, 124, 142)), 
                Margin = new Thickness(0, 2, 0, 0) 
            });
            toggleRow.Children.Add(statusLeft);

            statusStack.Children.Add(toggleRow);

            // App ID configuration row
            string appIdFile = System.IO.Path.Combine(baseDir, "saves", "discord_appid.txt");
            // Starts empty so that a missing file, an unreadable file or any exception in the read
            // leaves the text box blank instead of failing dialog creation.
            string currentAppId = "";
            // The content is trimmed, so stray whitespace or a trailing newline in the saved file
            // never reaches the text box.
            try { if (System.IO.File.Exists(appIdFile)) currentAppId = System.IO.File.ReadAllText(appIdFile, System.Text.Encoding.UTF8).Trim(); } catch { }

            DockPanel appIdRow = new DockPanel();
            // Save Button
            Border appIdSave = new Border 
            { 
                Height = 28, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(5), Margin = new Thickness(8, 0, 0, 0),
                Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 16, 19, 26)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 42, 48, 64)),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Yadda Saxla & Test Et", "Save & Test RPC", "Kaydet & Test Et", "Сохранить и тест", "Guardar y Probar"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
            };
            DockPanel.SetDock(appIdSave, Dock.Right);
            appIdRow.Children.Add(appIdSave);

            TextBox appIdBox = new TextBox 
            { 
                Height = 28, Text = currentAppId, 
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), 
                FontSize = 12, Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 5, 6, 8)), Foreground = Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 30, 35, 46)), BorderThickness = new Thickness(1), Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = StoreL("Discord Developer Portal Application ID (boş buraxılsa standart ID işlənir)", "Custom Discord Application ID (leave blank for default)", "Özel Discord Uygulama ID", "Свой Discord Application ID", "ID de aplicación Discord")
            };
            // An empty or whitespace-only entry deletes the saved file instead of writing an empty
            // one. Any other value is written trimmed. The saves folder is created first so
            // WriteAllText does not fail on a first run. Any exception ends the handler silently,
            // with no toast.
            appIdSave.MouseLeftButtonUp += (s, e) =>
            {
                try
                {
                    string val = (appIdBox.Text ?? "").Trim();
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(baseDir, "saves"));
                    if (string.IsNullOrEmpty(val)) { if (System.IO.File.Exists(appIdFile)) System.IO.File.Delete(appIdFile); }
                    else { System.IO.File.WriteAllText(appIdFile, val, System.Text.Encoding.UTF8); }
                    // The cache reset comes before the presence update, so the update runs after
                    // the file has been written or removed. The presence is sent here whether or
                    // not the toggle is on.
                    DiscordRpc.ResetCachedClientId();
                    DiscordRpc.UpdatePresenceAsync(baseDir, "KairoBox Library", allGames.Count + " Games • 60+ Consoles", 0);
                    // Unlike the card above, this checks IsDiscordRunning again at click time to
                    // pick which message the toast shows.
                    ShowPs5Toast("Discord RPC", DiscordRpc.IsDiscordRunning() ? StoreL("Status Discord-a göndərildi", "Presence sent to Discord", "Durum Discord'a gönderildi", "Статус отправлен в Discord", "Estado enviado a Discord") : StoreL("Discord açıq deyil, ID yadda saxlandı", "ID saved (start Discord Desktop to see status)", "ID kaydedildi", "ID сохранён", "ID guardado"), true);
                }
                catch { }
            };

            TextBlock appIdLbl = new TextBlock { Text = "Discord App ID:", FontSize = 11.5, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 138, 148, 168)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            // The label is docked left and the text box is added last, so the box fills the space
            // between the label and the right-docked save button.
            DockPanel.SetDock(appIdLbl, Dock.Left);
            appIdRow.Children.Add(appIdLbl);
            appIdRow.Children.Add(appIdBox);
            statusStack.Children.Add(appIdRow);

            statusCard.Child = statusStack;
            rootStack.Children.Add(statusCard);

            // Profile card
            string playerName = !string.IsNullOrWhiteSpace(userDisplayName) ? userDisplayName.Trim() : "KairoBox Gamer";
            // Built once when the dialog opens. The copy handler uses this captured string, so it
            // always matches what the card shows. Playtime is divided as a double and shown with
            // one decimal: 5400 seconds gives 1.5h, and 7260 seconds gives 2.0166…, shown as 2.0h.
            string profileSummary = string.Format("KairoBox Profile: {0} | LVL {1} ({2}) | {3} XP | Badges: {4}/{5} | Top Console: {6} | Playtime: {7:0.0}h",
                playerName, idSummary.Level, idSummary.RankName, idSummary.Xp, idSummary.UnlockedCount, idSummary.TotalAchievements, topConsole, totalSecs / 3600.0);

            Border profileCard = new Border 
            { 
                CornerRadius = new CornerRadius(7),
                Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 8, 9, 12)), 
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 22, 25, 34)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 12)
            };

            StackPanel cardStack = new StackPanel();
            DockPanel cardHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            StackPanel avatarRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // BuildAvatarBadge returns a UIElement. The spacing margin is applied only when the
            // result is a FrameworkElement, because UIElement has no Margin; otherwise the badge
            // is added without spacing.
            UIElement avatarElement = BuildAvatarBadge(44);
            FrameworkElement feAvatar = avatarElement as FrameworkElement;
            if (feAvatar != null) feAvatar.Margin = new Thickness(0, 0, 12, 0);
            avatarRow.Children.Add(avatarElement);
            
            StackPanel avatarInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            avatarInfo.Children.Add(new TextBlock { FontFamily = segoeBrowser, Text = playerName, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
            avatarInfo.Children.Add(new TextBlock { Text = string.Format("LVL {0} • {1} • {2} XP", idSummary.Level, idSummary.RankName, idSummary.Xp), FontSize = 11.5, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 168, 178, 198)), Margin = new Thickness(0, 2, 0, 0) });
            avatarRow.Children.Add(avatarInfo);
            cardHeader.Children.Add(avatarRow);
            cardStack.Children.Add(cardHeader);
            
            // Shows the same profileSummary text the copy button puts on the clipboard, wrapped to
            // fit the card width.
            cardStack.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 5, 6, 8)), BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 20, 23, 30)), BorderThickness = new Thickness(1), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 12), Child = new TextBlock { Text = profileSummary, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11, Foreground = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 178, 188, 206)), TextWrapping = TextWrapping.Wrap } });

            // Action buttons
            StackPanel actionRow = new StackPanel { Orientation = Orientation.Horizontal };
            Border copyBtn = new Border 
            { 
                Height = 30, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 16, 19, 26)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(NintendoRed),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Profil Mətnini Kopyala", "Copy Profile Text", "Profil Metnini Kopyala", "Копировать профиль", "Copiar Perfil"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
            };
            copyBtn.MouseLeftButtonUp += (s, e) =>
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The catch
                // swallows that, and because the toast comes after SetText in the same try, it is
                // skipped when the copy fails.
                try { System.Windows.Clipboard.SetText(profileSummary); ShowPs5Toast("Profile Copied", StoreL("Discord və ya söhbətə yapışdırmağa hazırdır", "Ready to paste in Discord!", "Discord'a yapıştırmaya hazır", "Готово к вставке", "Listo para pegar"), true); } catch { }
            };

            Border pngBtn = new Border 
            { 
                Height = 30, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(6),
                Background = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 16, 19, 26)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 42, 48, 64)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Wrapped Şəkil (.png) Yarat", "Export Wrapped Card (.png)", "Wrapped Kartı (.png) Oluştur", "Экспорт Wrapped (.png)", "Exportar Tarjeta (.png)"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
            };
            pngBtn.MouseLeftButtonUp += (s, e) =>
            {
                // Sorting a new list leaves the order of the shared allGames list untouched.
                List<GameEntry> topGames = new List<GameEntry>(allGames);
                // Comparing b to a sorts in descending order, so playtimes of 100, 500 and 20
                // seconds become 500, 100, 20, and the most-played game comes first. List.Sort is
                // not stable, so games with equal playtime may appear in any order.
                topGames.Sort((a, b) => b.PlaytimeSeconds.CompareTo(a.PlaytimeSeconds));
                // Gets the same identity values, total seconds and top console that the dialog
                // received, together with the sorted list.
                ExportWrappedShareCard(idSummary, totalSecs, topConsole, topGames);
            };

            actionRow.Children.Add(copyBtn);
            actionRow.Children.Add(pngBtn);
            cardStack.Children.Add(actionRow);

            profileCard.Child = cardStack;
            rootStack.Children.Add(profileCard);

            rootBorder.Child = rootStack;
            dlg.Content = rootBorder;
            // Escape gives a keyboard way to close, since the borderless window has no system
            // close button.
            dlg.KeyDown += (s, e) => { if (e.Key == Key.Escape) dlg.Close(); };
            // ShowDialog blocks the caller until the dialog closes, and the owner window stays
            // disabled while it is open.
            dlg.ShowDialog();
        }
    }
}
