/*
 * Builds and shows a modal, borderless dialog, owned by the main window, that either exports the
 * data under baseDir into one .pbx archive or restores it from one.
 * LibraryHelper.ExportPlayBoxBackup and LibraryHelper.RestorePlayBoxBackup do the actual work.
 * Both paths report through one shared status line: the file count on success, or the returned
 * error text on failure. After a successful restore, the theme preference, stats and collections
 * are reloaded from disk before RedrawFromLoadedSettings repaints the window, so the redraw works
 * from the restored values.
 */
using System;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace LorvaRen
{
    public partial class NexusWindow : Window
    {
        /// <summary>Tam Yedəkləmə & Bərpa — bütün yaddaşlar, profil, sətirlər, kolleksiya, link, divar kağızı, ayarları .pbx edir.</summary>
        private void OpenBackupRestoreDialog()
        {
            // yellow fills the export button, and yellowGlow is the status line's colour until the
            // first result recolours it.
            Color yellow = Color.FromArgb(255, 24, 104, 228);
            Color yellowGlow = GetAccentGlowColor();
            FontFamily mdl2fam = new FontFamily("Segoe MDL2 Assets");

            // WindowStyle.None removes the system title bar, so the custom top bar below has to
            // provide dragging and closing. Owner with CenterOwner places the dialog over the main
            // window.
            Window dlg = new Window
            {
                Title = StoreL("KairoBox — Tam Yedəkləmə & Bərpa (.pbx)", "KairoBox — Backup & Restore (.pbx)", "KairoBox — Yedekleme & Geri Yükleme", "KairoBox — Резервное копирование", "KairoBox — Copia y Restauración"),
                Width = 540, Height = 300,
                WindowStyle = WindowStyle.None,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromArgb(255,9,12,20)),
                Foreground = Brushes.White,
                FontFamily = FontBody
            };

            Border root = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(255,44,58,84)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24)
            };

            StackPanel sp = new StackPanel();

            DockPanel topBar = new DockPanel { Margin = new Thickness(0,0,0,10) };
            // DragMove throws InvalidOperationException when the left button is no longer pressed,
            // so the empty catch lets a drag that ends early pass without error.
            topBar.MouseLeftButtonDown += (s,e) => { try { dlg.DragMove(); } catch {} };
            Border closeBtn = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
                Background = Brushes.Transparent, Cursor = Cursors.Hand,
                Child = new TextBlock { FontFamily = mdl2fam, Text = "\uE8BB", FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromArgb(255,180,194,218)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Marking the press handled keeps it from bubbling up to topBar, whose handler would
            // otherwise try to DragMove a window that is closing.
            closeBtn.MouseLeftButtonDown += (s,e) => { e.Handled = true; dlg.Close(); };
            // The close button is added before the title, so under the DockPanel's default
            // LastChildFill the title, as the last child, takes the space left of the button.
            DockPanel.SetDock(closeBtn, Dock.Right);
            topBar.Children.Add(closeBtn);
            topBar.Children.Add(new TextBlock
            {
                FontFamily = FontDisplay,
                Text = StoreL("Tam Yedəkləmə & Köçürmə (.pbx)", "Full Backup & Migration (.pbx)", "Tam Yedekleme & Taşıma (.pbx)", "Полная копия и перенос (.pbx)", "Copia Completa (.pbx)"),
                FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Brushes.White
            });
            sp.Children.Add(topBar);
            sp.Children.Add(new TextBlock
            {
                Text = StoreL("Bütün oyun yaddaşlarını (Saves, Slots), profilləri, kolleksiyaları, mənbə linklərini, divar kağızını və ayarları tək faylda ixrac edir və ya başqa PC-də 1 kliklə bərpa edir.", "Exports all game saves, state slots, stats, collections, sources, wallpaper & settings into one portable .pbx file, or restores them in 1 click.", "Tüm kayıtları, slotları, profilleri, kaynakları ve ayarları tek .pbx dosyasında yedekler veya geri yükler.", "Сохраняет все сохранения, слоты, коллекции, источники и настройки в один файл .pbx или восстанавливает в 1 клик.", "Exporta todas tus partidas, ranuras, colecciones y ajustes en un archivo .pbx o restaura en 1 clic."),
                Foreground = new SolidColorBrush(Color.FromArgb(255,152,170,198)),
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0,0,0,18), LineHeight = 18
            });

            // Stays empty until an export or restore finishes. Each outcome sets both colour and
            // text, and CharacterEllipsis keeps a long error message on one line.
            TextBlock lblMsg = new TextBlock
            {
                FontSize = 12, Foreground = new SolidColorBrush(yellowGlow),
                Margin = new Thickness(0,0,0,14),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            // Two equal star columns with a fixed 12-unit gap column between them; the buttons go
            // into columns 0 and 2.
            Grid btnGrid = new Grid();
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border btnExport = new Border
            {
                Height = 42, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(yellow),
                BorderBrush = new SolidColorBrush(Color.FromArgb(140,255,255,255)), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Yedək Yarat (.pbx)", "Export Backup (.pbx)", "Yedek Oluştur (.pbx)", "Создать копию (.pbx)", "Exportar Copia (.pbx)"), FontFamily = FontDisplay, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // A left press on the Border acts as the click; the save dialog below is modal to dlg,
            // not to the main window.
            btnExport.MouseLeftButtonDown += (s,e) =>
            {
                // The default name includes the local date, so backups made on different days get
                // different suggested names. The filter accepts .pbx and .zip alike.
                SaveFileDialog sfd = new SaveFileDialog { FileName = "KairoBox-Backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".pbx", Filter = "KairoBox Backup (*.pbx;*.zip)|*.pbx;*.zip" };
                // ShowDialog returns bool?, and only true proceeds. A cancel leaves the status
                // line showing its previous text.
                if (sfd.ShowDialog(dlg) == true)
                {
                    int n; string em;
                    // n receives the number of files written and em the error text; each branch
                    // reads only the out value that belongs to it.
                    if (LibraryHelper.ExportPlayBoxBackup(baseDir, sfd.FileName, out n, out em))
                    {
                        lblMsg.Foreground = new SolidColorBrush(Color.FromArgb(255,92,226,160));
                        lblMsg.Text = "✓ " + n + " " + StoreL("fayl yedəkləndi!", "files backed up!", "dosya yedeklendi!", "файлов сохранено!", "archivos respaldados!");
                    }
                    else
                    {
                        lblMsg.Foreground = new SolidColorBrush(Color.FromArgb(255,255,140,120));
                        lblMsg.Text = "⚠ " + em;
                    }
                }
            };

            Border btnImport = new Border
            {
                Height = 42, CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(255,22,29,44)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255,52,68,96)), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = StoreL("Yedəkdən Bərpa Et", "Restore Backup", "Yedekten Geri Yükle", "Восстановить", "Restaurar Copia"), FontFamily = FontDisplay, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            btnImport.MouseLeftButtonDown += (s,e) =>
            {
                // The same filter as export, so a .zip archive can be picked for restore as well.
                OpenFileDialog ofd = new OpenFileDialog { Filter = "KairoBox Backup (*.pbx;*.zip)|*.pbx;*.zip" };
                if (ofd.ShowDialog(dlg) == true)
                {
                    int n; string em;
                    // On success the window's in-memory state still holds the pre-restore values,
                    // which is why the calls below reload them before anything is redrawn.
                    if (LibraryHelper.RestorePlayBoxBackup(baseDir, ofd.FileName, out n, out em))
                    {
                        // The order matters: theme, stats and collections are loaded first so that
                        // RedrawFromLoadedSettings paints from the restored data. A reload left
                        // out here would leave that part of the window showing the old values.
                        LoadThemePreference();
                        this.gameStats = LibraryHelper.LoadStats(baseDir);
                        LoadCollections();
                        RedrawFromLoadedSettings();
                        lblMsg.Foreground = new SolidColorBrush(Color.FromArgb(255,92,226,160));
                        lblMsg.Text = "✓ " + n + " " + StoreL("fayl bərpa olundu!", "files restored!", "dosya geri yüklendi!", "файлов восстановлено!", "archivos restaurados!");
                    }
                    else
                    {
                        lblMsg.Foreground = new SolidColorBrush(Color.FromArgb(255,255,140,120));
                        lblMsg.Text = "⚠ " + em;
                    }
                }
            };

            // Column 1 is the fixed gap, so the buttons sit in the two star columns on either side
            // of it.
            Grid.SetColumn(btnExport, 0);
            Grid.SetColumn(btnImport, 2);
            btnGrid.Children.Add(btnExport);
            btnGrid.Children.Add(btnImport);

            sp.Children.Add(lblMsg);
            sp.Children.Add(btnGrid);

            // Escape closes the dialog the same way the close button does.
            dlg.KeyDown += (s,e) => { if (e.Key == Key.Escape) dlg.Close(); };
            root.Child = sp;
            dlg.Content = root;
            // Blocks until the dialog closes, and the main window takes no input in the meantime.
            dlg.ShowDialog();
        }

        /// <summary>
        /// Redraws the window from the settings, stats and collections just loaded (at start and
        /// after a restore): brushes and layout first, then the scan and the shelf.
        /// </summary>
        private void RedrawFromLoadedSettings()
        {
            ApplyThemeBrushes();
            ApplyCustomWallpaper();
            ApplyLibraryLayoutMode();
            RefreshProfileAvatarUI();
            // The scan runs before both rebuilds, so anything it updates is already in place when
            // the tabs and the shelf are rebuilt.
            ScanGamesAndLoadRealCovers();
            RebuildNavTabs();
            RebuildGameShelf();
        }
    }
}
