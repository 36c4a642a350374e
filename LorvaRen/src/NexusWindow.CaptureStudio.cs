/*
 * Builds and shows a modal, borderless dialog that lists the PNG and AVI files in the
 * saves/captures folder under baseDir as cards, newest first, filtered by a case-insensitive match
 * on the file name. One rebuildGallery closure clears and refills the wrap panel. It runs once
 * before the dialog opens, again on each edit of the search box, and after each successful delete.
 * The replay combo box reads and writes the host CaptureEngine's ReplayDurationSeconds when host
 * and engine are both present. Card buttons open a file, copy a PNG to the clipboard, or delete
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        // ==========================
        // CAPTURE STUDIO
        // ==========================
        private void OpenCaptureStudioDialog()
        {
            // Creating the folder up front means the Open Folder button and the gallery scan have
            // a real directory to work on; CreateDirectory does nothing if it already exists.
            string capDir = Path.Combine(baseDir, "saves", "captures");
            Directory.CreateDirectory(capDir);

            // WPF requires WindowStyle.None when AllowsTransparency is true, and the transparent
            // background lets the rounded corners of the border below show through.
            Window dlg = new Window
            {
                Title = "KairoBox Capture Studio",
                Width = 840, Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true
            };
            ApplyOledDialogTheme(dlg);

            Border wrap = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(255, 8, 10, 16)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(120, SwitchFocus.R, SwitchFocus.G, SwitchFocus.B)),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(24, 20, 24, 20)
            };

            Grid g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The star row gives the scroll viewer the height that is left, so the gallery is
            // bounded and can scroll instead of growing the window.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            DockPanel dHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Button cDlgCls = new Button { Content = "✕", Width = 32, Height = 28, Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            cDlgCls.Click += (s, e) => dlg.Close();
            // The close button is docked right before the title is added, because a DockPanel by
            // default stretches its last child over the remaining space.
            DockPanel.SetDock(cDlgCls, Dock.Right);
            dHeader.Children.Add(cDlgCls);
            dHeader.Children.Add(new TextBlock { FontFamily = FontDisplay, Text = "KairoBox Capture Studio", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            Grid.SetRow(dHeader, 0);
            g.Children.Add(dHeader);

            DockPanel dActions = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            StackPanel spReplay = new StackPanel { Orientation = Orientation.Horizontal };
            spReplay.Children.Add(new TextBlock { Text = StoreL("Instant Replay: ", "Instant Replay: ", "Anlık Tekrar: ", "Повтор: ", "Repetición: "), Foreground = Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });

            ComboBox cbReplay = new ComboBox { Width = 96 };
            int[] durs = { 15, 30, 60 };
            foreach (int d in durs) cbReplay.Items.Add(d + " sec");
            int curDur = (host != null && host.CaptureEngine != null) ? host.CaptureEngine.ReplayDurationSeconds : 15;
            // If the engine reports 30, IndexOf gives 1 and "30 sec" is selected; a value such as
            // 45 gives -1, so "15 sec" is shown while the engine keeps 45 until the user picks an
            // entry.
            int curIdx = Array.IndexOf(durs, curDur);
            cbReplay.SelectedIndex = (curIdx >= 0) ? curIdx : 0;
            cbReplay.SelectionChanged += (s, e) =>
            {
                // Math.Max turns a SelectedIndex of -1 into 0. The toast still appears when there
                // is no host or engine to update.
                int sel = durs[Math.Max(0, cbReplay.SelectedIndex)];
                if (host != null && host.CaptureEngine != null) host.CaptureEngine.ReplayDurationSeconds = sel;
                ShowPs5Toast("Instant Replay Buffer", sel + " seconds", true);
            };
            spReplay.Children.Add(cbReplay);

            Button btnOpenExplorer = new Button { Content = StoreL("Qovluğu Aç", "Open Folder", "Klasörü Aç", "Открыть папку", "Abrir Carpeta"), Height = 26, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(8, 0, 0, 0) };
            // Explorer is started on the captures folder, and any launch error is ignored.
            btnOpenExplorer.Click += (s, e) => { try { Process.Start("explorer.exe", capDir); } catch { } };
            spReplay.Children.Add(btnOpenExplorer);

            DockPanel.SetDock(spReplay, Dock.Right);
            dActions.Children.Add(spReplay);

            // Search field
            TextBox tbSearch = new TextBox
            {
                Height = 26, Width = 260, HorizontalAlignment = HorizontalAlignment.Left
            };
            // As the last child the search box gets the remaining space, but its fixed width and
            // left alignment keep it narrow.
            dActions.Children.Add(tbSearch);

            Grid.SetRow(dActions, 1);
            g.Children.Add(dActions);

            WrapPanel gallery = new WrapPanel();

            // Build/rebuild gallery with filter
            Action rebuildGallery = null;
            // The delegate is declared as null first so that the delete handler inside it can call
            // rebuildGallery recursively.
            rebuildGallery = () =>
            {
                gallery.Children.Clear();
                string filter = (tbSearch.Text ?? "").Trim();

                List<FileInfo> allCaps = new List<FileInfo>();
                try
                {
                    // Only top-level files are scanned. Lower-casing the extension lets ".PNG"
                    // match. A filter of "clip" keeps "Clip_01.avi" but drops "shot.png".
                    foreach (string f in Directory.GetFiles(capDir))
                    {
                        string ext2 = Path.GetExtension(f).ToLowerInvariant();
                        if (ext2 == ".png" || ext2 == ".avi")
                        {
                            string fn = Path.GetFileName(f);
                            if (string.IsNullOrEmpty(filter) || fn.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                                allCaps.Add(new FileInfo(f));
                        }
                    }
                    // Comparing b with a sorts by last write time, newest first.
                    allCaps.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                }
                catch { }

                // The empty message covers both an empty folder and a search that matches nothing.
                if (allCaps.Count == 0)
                {
                    gallery.Children.Add(new TextBlock
                    {
                        Text = StoreL("Hələ screenshot və ya replay yoxdur.", "No screenshots or replays found yet.", "Henüz ekran görüntüsü yok.", "Скриншотов и записей пока нет.", "Sin capturas aún."),
                        FontSize = 13, Foreground = Brushes.Gray, Margin = new Thickness(4)
                    });
                    return;
                }

                foreach (FileInfo cap in allCaps)
                {
                    // Each card's button handlers capture this per-card copy, so they act on that
                    // card's own file.
                    FileInfo localCap = cap;
                    bool isPng = localCap.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase);

                    Border card = new Border
                    {
                        Width = 246, CornerRadius = new CornerRadius(12), Padding = new Thickness(10), Margin = new Thickness(0, 0, 12, 12),
                        Background = new SolidColorBrush(Color.FromArgb(255, 16, 20, 30)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)),
                        BorderThickness = new Thickness(1)
                    };

                    StackPanel sp = new StackPanel();
                    Border thumbOuter = new Border { Height = 128, CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = new SolidColorBrush(Color.FromArgb(255, 8, 12, 20)), Margin = new Thickness(0, 0, 0, 8) };

                    if (isPng)
                    {
                        try
                        {
                            BitmapImage bi = new BitmapImage();
                            // OnLoad reads the whole file during EndInit, so the image does not
                            // depend on the file staying open. DecodePixelWidth 320 decodes a
                            // small thumbnail instead of the full image. Both settings must be
                            // made between BeginInit and EndInit.
                            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.DecodePixelWidth = 320;
                            bi.UriSource = new Uri(localCap.FullName); bi.EndInit();
                            // If decoding fails, the thumbnail is left as the dark empty box.
                            thumbOuter.Child = new Image { Source = bi, Stretch = Stretch.UniformToFill };
                        }
                        catch { }
                    }
                    else
                    {
                        // AVI files get a text label in the thumbnail box instead of a decoded
                        // frame.
                        thumbOuter.Child = new TextBlock { FontFamily = FontDisplay, Text = "VIDEO / REPLAY (.AVI)", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(SwitchFocus), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    }
                    sp.Children.Add(thumbOuter);
                    sp.Children.Add(new TextBlock { Text = localCap.Name, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
                    // Integer division rounds down: 1,536 bytes gives 1 KB, and a 500-byte file
                    // gives 0, which Math.Max raises to 1. The time is local, shown as day.month
                    // hours:minutes.
                    sp.Children.Add(new TextBlock { Text = string.Format("{0} KB • {1:dd.MM HH:mm}", Math.Max(1, localCap.Length / 1024), localCap.LastWriteTime), FontSize = 10.5, Foreground = Brushes.Gray, Margin = new Thickness(0, 2, 0, 8) });

                    StackPanel spActs = new StackPanel { Orientation = Orientation.Horizontal };

                    Button btnOpenC = new Button { Content = isPng ? "View" : "Play", Width = 54, Height = 24, Margin = new Thickness(0, 0, 5, 0) };
                    // The file path is passed to Process.Start, and errors are swallowed, so a
                    // file with no handler simply does nothing.
                    btnOpenC.Click += (s, e) => { try { Process.Start(localCap.FullName); } catch { } };
                    spActs.Children.Add(btnOpenC);

                    if (isPng)
                    {
                        Button btnCopyC = new Button { Content = "Discord Copy", Width = 86, Height = 24, Margin = new Thickness(0, 0, 5, 0) };
                        btnCopyC.Click += (s, e) =>
                        {
                            try
                            {
                                // The full-size image is loaded only when the button is clicked
                                // and is placed on the clipboard as a bitmap, not as a file path.
                                BitmapImage bSrc = new BitmapImage(new Uri(localCap.FullName));
                                System.Windows.Clipboard.SetImage(bSrc);
                                ShowPs5Toast("Copied Image", "Ready to paste in Discord!", true);
                            }
                            catch { }
                        };
                        spActs.Children.Add(btnCopyC);
                    }

                    Button btnDelC = new Button { Content = "✕", Width = 28, Height = 24 };
                    btnDelC.Click += (s, e) =>
                    {
                        // If Delete throws, the rebuild is skipped and the card stays. File.Delete
                        // does not throw for a file that is already gone, so the rebuild then
                        // drops the stale card.
                        try { File.Delete(localCap.FullName); rebuildGallery(); } catch { }
                    };
                    spActs.Children.Add(btnDelC);

                    sp.Children.Add(spActs);
                    card.Child = sp;
                    gallery.Children.Add(card);
                }
            };

            // Each keystroke rescans the directory and reloads every thumbnail.
            tbSearch.TextChanged += (s, e) => rebuildGallery();
            // The gallery is filled before the dialog is shown, so it opens with content.
            rebuildGallery();

            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = gallery };
            Grid.SetRow(sv, 2);
            g.Children.Add(sv);

            wrap.Child = g;
            dlg.Content = wrap;
            // Escape closes the dialog, just as the header's close button does.
            dlg.KeyDown += (s, e) => { if (e.Key == Key.Escape) dlg.Close(); };
            // ShowDialog blocks this method until the dialog closes.
            dlg.ShowDialog();
        }
    }
}
